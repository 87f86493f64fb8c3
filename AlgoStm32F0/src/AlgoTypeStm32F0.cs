/*
 * Lists the STM32F0 family groups, and each member's Description attribute gives its display name.
 * Each integer value is the digit after F0 in that name; for example, STM32F05x is 5.
 */
using System.ComponentModel;
using AlgoBase;
using AlgoFoundation;
using AlgoSwd;
using AlgoPhy;
using AlgoStm32F0.AlgoStm32F0x0;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using SwdDesignStm32F0;
using ViperExceptions;

namespace AlgoStm32F0
{
    public enum AlgoTypeStm32F0
    {
        [Description("STM32F03x")] STM32F03x = 3,
        [Description("STM32F04x")] STM32F04x = 4,
        [Description("STM32F05x")] STM32F05x = 5,
        [Description("STM32F07x")] STM32F07x = 7,
        [Description("STM32F09x")] STM32F09x = 9
    }
}
