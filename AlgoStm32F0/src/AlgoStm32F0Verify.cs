using System;

using DataIO.Viper.DriverInterface.Driver;

namespace AlgoStm32F0
{
    using AlgoPhy;

    /// <summary>
    /// Verify performed on the target: the content of each slice is compared with the image that
    /// the host feeds to the DMA compare started in BeginWrite.
    /// </summary>
    [Serializable]
    public class AlgoStm32F0Verify : AlgoStm32F0FlashOperation, IConsumeDataV3
    {
        public AlgoStm32F0Verify(VhdlMB3_V03Api api, SwdStm32F0Parameters parameters, long pageSize)
            : base(api, parameters, pageSize)
        {
        }

        public string Name => "Verify";
        public bool ModifiesDevice => false;

        public void BeginWrite(IMultiSlice slice)
        {
            var ret = _parms.AlgoSwdDesignStm32F.SWD_StartVerifyBlockDma(_startOffset, (uint)slice.Length);
            if (ret.Fail)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.VERIFY_FAILED, ret.ResponseString);
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            var ret = _parms.AlgoSwdDesignStm32F.SWD_WaitBlockDma(_startOffset, (uint)slice.Length);
            if (ret.Fail)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.VERIFY_FAILED, ret.ResponseString);
            }
            _startOffset += (uint)slice.Length;

            ReloadWatchdog();
        }
    }
}
