/*
 * Blank-checks flash by streaming slices through a DMA compare against a 0x400-byte buffer of
 * 0xFF. BeginRange sets the start offset and aborts on read protection. It also sets up the access
 * port for the transfers. For each slice, BeginWrite starts the compare, and EndWrite waits for it
 * and advances the offset. When the shared parameters say the watchdog is on, it is reloaded at
 * range start, after each slice and at range end.
 */
using System;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoStm32F0
{
    using AlgoPhy;
    using AlgoSwd;

    [Serializable]
    public class AlgoStm32F0BlankCheck : IRepeatDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private readonly AlgoPhy.VhdlMB3_V03Api _api;
        private readonly SwdStm32F0Parameters _parms;
        private readonly long _pageSize;
        private bool enabled = true;
        /// <summary>
        /// Pattern returned by RepeatData; the constructor fills all 0x400 bytes with 0xFF,
        /// matching RepeatLength.
        /// </summary>
        private byte[] buffer;
        /// <summary>
        /// Byte offset of the next slice: BeginRange sets it and EndWrite advances it.
        /// </summary>
        private uint _startOffset;

        public AlgoStm32F0BlankCheck(VhdlMB3_V03Api api, SwdStm32F0Parameters parameters, long pageSize)
        {
            this._parms = parameters;
            this._api = api;
            this.enabled = true;
            this._pageSize = pageSize;
            this.buffer = new byte[0x400];

            int i = 0;
            foreach (var j in this.buffer)
            {
                this.buffer[i] = 0xFF;
                i++;
            }

        }

        public bool Optional => true;
        public bool Enabled { get => this.enabled; set => this.enabled = value; }
        public string Name => "BlankCheck";
        public bool ModifiesDevice => false;
        public long SliceSize => this._pageSize;
        /// <summary>
        /// Fixed at 0x400 to match the buffer; the setters of this and RepeatData discard the
        /// value.
        /// </summary>
        public long RepeatLength { get { return 0x400; } set {} }
        public byte[] RepeatData { get { return this.buffer; } set {} }

        public void BeginWrite(IMultiSlice slice)
        {
            // _startOffset comes from BeginRange and moves on after each slice. The DMA compare
            // covers slice.Length bytes starting at that offset.
            var ret = _parms.AlgoSwdDesignStm32F.SWD_StartVerifyBlockDma(_startOffset, (uint)slice.Length);
            if (ret.Fail)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.BlankCheckFailed,
                    ret.ResponseString);
            }
        }

        public void EndWrite(IMultiSlice slice)
        {

            var ret = _parms.AlgoSwdDesignStm32F.SWD_WaitBlockDma(_startOffset, (uint)slice.Length);
            if (ret.Fail)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.BlankCheckFailed,
                    ret.ResponseString);
            }
            // Advanced only after the wait succeeds; for example, offset 0x1800 with a 0x800-byte
            // slice becomes 0x2000.
            this._startOffset += (uint)slice.Length;

            // EnterDebugMode sets IWDGon when it finds the watchdog active; reloading after each
            // slice keeps the watchdog from expiring during a long check.
            if (_parms.IWDGon)
            {
                _parms.AlgoSwdDesignStm32F.SWD_WriteMemSet(IwdgAddressOffset.IWDG_BASE + IwdgRegisterOffset.IWDG_KR, Stm32FRegisterValues.IWDG_KR_KEY_RELOAD);
            }

        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            if (_parms.IWDGon)
            {
                _parms.AlgoSwdDesignStm32F.SWD_WriteMemSet(IwdgAddressOffset.IWDG_BASE + IwdgRegisterOffset.IWDG_KR, Stm32FRegisterValues.IWDG_KR_KEY_RELOAD);
            }

            // Example: with 0x800-byte slices, startSliceIndex 3 gives offset 0x1800.
            this._startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);

            // A true result from this FLASH_OBR comparison is taken as read protection and ends
            // the range before any DMA compare starts.
            var ret = _parms.AlgoSwdDesignStm32F.SWD_CompareMemSet(
                FlashAddressOffset.FLASH_OBR, Stm32FRegisterValues.FLASH_OBR_BLANK_VAL, Stm32FRegisterValues.FLASH_OBR_RDPRT1, 1);
            if (ret)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.ChipIsReadProtected,
                    string.Format(" chip is READ protected !!! "));
            }

            _parms.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _parms.ApCswInitValue |
                                                   SwdRegisterBits.SWD_AP_CSW_32BIT | SwdRegisterBits.SWD_AP_CSW_ADDRINC);
        }

        public void EndRange(Int32[] rangeCrc)
        {
            if (_parms.IWDGon)
            {
                _parms.AlgoSwdDesignStm32F.SWD_WriteMemSet(IwdgAddressOffset.IWDG_BASE + IwdgRegisterOffset.IWDG_KR, Stm32FRegisterValues.IWDG_KR_KEY_RELOAD);
            }
        }

        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }
        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        public void EndRange()
        {
        }
    }
}
