using System;

using DataIO.Viper.DriverInterface.Driver;

namespace AlgoStm32F0
{
    using AlgoPhy;

    /// <summary>
    /// What the flash program, read and verify have in common. The range is set up as the blank
    /// check sets it up: watchdog reload, start offset, refusal of a read-protected chip, 32-bit AP
    /// with address increment. Each slice moves the offset on past it.
    /// </summary>
    [Serializable]
    public abstract class AlgoStm32F0FlashOperation
    {
        protected readonly SwdStm32F0Parameters _parms;
        private readonly AlgoStm32F0BlankCheck _range;
        protected uint _startOffset;

        protected AlgoStm32F0FlashOperation(VhdlMB3_V03Api api, SwdStm32F0Parameters parameters, long pageSize)
        {
            this._parms = parameters;
            this._range = new AlgoStm32F0BlankCheck(api, parameters, pageSize);
        }

        public long SliceSize => this._range.SliceSize;

        public virtual void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            this._range.BeginRange(region, startSliceIndex);
            this._startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
        }

        public virtual void EndRange(Int32[] rangeCrc)
        {
            this._range.EndRange(rangeCrc);
        }

        protected void ReloadWatchdog()
        {
            if (_parms.IWDGon)
            {
                _parms.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.IWDG_KR, Stm32FRegisterValues.IWDG_KR_KEY_RELOAD);
            }
        }

        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }
    }
}
