/*
 * Names the four STM32F0x0 variants that AlgoStm32F0X0 switches on to choose its option-bytes
 * region.
 */
using System.ComponentModel;

namespace AlgoStm32F0.AlgoStm32F0x0
{
    public enum AlgoTypeStm32F0X0
    {
        [Description("STM32F030")] Stm32F030 = 48,
        [Description("STM32F030C")] Stm32F030C = 60,
        [Description("STM32F070")] Stm32F070 = 112,
        [Description("STM32F070B")] Stm32F070B = 123
    }
}
