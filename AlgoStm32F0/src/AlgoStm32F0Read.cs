using System;

using DataIO.Viper.DriverInterface.Driver;

namespace AlgoStm32F0
{
    using AlgoPhy;

    /// <summary>
    /// Flash read: the soft processor reads the slice by DMA and the host-side transfer copies it
    /// into the slice data.
    /// </summary>
    [Serializable]
    public class AlgoStm32F0Read : AlgoStm32F0FlashOperation, IProduceDataV3
    {
        public AlgoStm32F0Read(VhdlMB3_V03Api api, SwdStm32F0Parameters parameters, long pageSize)
            : base(api, parameters, pageSize)
        {
        }

        public string Name => "Read";
        public bool ModifiesDevice => false;

        public void Read(IMultiSlice slice)
        {
            var ret = _parms.AlgoSwdDesignStm32F.SWD_ReadBlockDma(_startOffset, (int)slice.Length, slice.Data);
            if (ret.Fail)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.ERROR_DEVICE_READERROR, ret.ResponseString);
            }
            _startOffset += (uint)slice.Length;
        }
    }
}
