/*
 * Brings the target up: the supply goes on at the parameters' I/O voltage, then after a short wait
 * EX5 goes high to release reset; validation always passes.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoStm32F0
{
    /// <summary>
    /// Switches the target supply on at the part's I/O voltage and releases reset (EX5 high).
    /// </summary>
    [Serializable]
    public class AlgoStm32F0PowerUp : IRun
    {
        private readonly VhdlMB3_V03Api _api;
        private readonly SwdStm32F0Parameters _params;

        public AlgoStm32F0PowerUp(VhdlMB3_V03Api api, SwdStm32F0Parameters parameter)
        {
            _api = api;
            _params = parameter;
        }

        public void Run()
        {
            _api.PowerOn(_params.IoVoltage);
            // Reset is released only after the supply has been on for 10 ms.
            Thread.Sleep(10);
            _api.SetPin("EX5", true);
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public string Name { get { return "Power Up"; } }
        public bool ModifiesDevice { get { return false; } }
    }
}
