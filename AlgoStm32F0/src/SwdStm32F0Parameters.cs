using AlgoFoundation;
using SwdDesignStm32F0;

namespace AlgoStm32F0
{
    /// <summary>
    /// The part's SWD settings that Init fills in and every operation reads.
    /// </summary>
    public class SwdStm32F0Parameters
    {
        public int DutId { get; set; }
        public VoltageLevels IoVoltage { get; set; }
        public uint ApSelectInitVal { get; set; }
        public uint ApCswInitValue { get; set; }
        public uint NvicBaseAddress { get; set; }
        public uint DwtBaseAddress { get; set; }
        public uint FlashStartAddress { get; set; }
        public uint McuId { get; set; }
        public uint McuFlashSize { get; set; }
        public AlgoSwdDesignStm32F0 AlgoSwdDesignStm32F { get; set; }
        public uint ProgDelay { get; set; }
        public uint OptionBytesStartAddress { get; set; }
        /// <summary>
        /// Set by EnterDebugMode when the hardware watchdog runs; the operations then reload it.
        /// </summary>
        public bool IWDGon { get; set; }
    }
}
