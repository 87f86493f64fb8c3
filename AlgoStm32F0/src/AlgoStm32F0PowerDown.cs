/*
 * Takes the target down: EX5 goes low to hold it in reset, then the supply is switched off;
 * validation always passes.
 */
using System;
using System.Collections.ObjectModel;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoStm32F0
{
    /// <summary>
    /// Holds the target in reset (EX5 low) and switches its supply off.
    /// </summary>
    [Serializable]
    public class AlgoStm32F0PowerDown : IRun
    {
        private readonly VhdlMB3_V03Api _api;

        public AlgoStm32F0PowerDown(VhdlMB3_V03Api api)
        {
            _api = api;
        }

        public void Run()
        {
            // Reset is asserted first, so the part is already held in reset while its supply goes
            // off.
            _api.SetPin("EX5", false);
            _api.PowerOff();
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public string Name { get { return "Power Down"; } }
        public bool ModifiesDevice { get { return false; } }
    }
}
