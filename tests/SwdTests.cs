/*
 * Checks the return conventions of the SWD library against a VhdlMB3_V03Api. Each test gets a
 * fresh API and SWD object, with byte code loaded into the soft processor and power on at 3.3 V
 * before it calls the SWD methods directly.
 */
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using AlgoSwd;
using SwdDesignStm32F0;
using Xunit;

namespace Tests
{
    /// <summary> The SWD library's results, on the programmer-with-chip stand-in. </summary>
    public class SwdTests
    {
        private readonly VhdlMB3_V03Api _api = new VhdlMB3_V03Api(0x448, 0x1000, 128, new uint[] { 1, 2, 3 });
        private readonly AlgoSwdDesignStm32F0 _swd;

        public SwdTests()
        {
            _swd = new AlgoSwdDesignStm32F0(_api);
            MicroBlazeHandler.LoadByteCode(_swd, _api);
            _api.PowerOn(VoltageLevels.V33);
        }

        [Fact]
        public void CompareCoreComparesTheCoreRegister()
        {
            _swd.SWD_WriteCore(0xE000E000, SwdRegisterBits.CORTEXMX_WR_XPSR, SwdRegisterBits.XPSR_THUMB_BIT);

            // False here means the register matched the expected value under the mask.
            Assert.False(_swd.SWD_CompareCore(0xE000E000, SwdRegisterBits.CORTEXMX_WR_XPSR, SwdRegisterBits.XPSR_THUMB_BIT,
                SwdRegisterBits.XPSR_THUMB_BIT));
        }

        [Fact]
        public void ReadBlockFailsByStatusNotByData()
        {
            // Sets 32-bit access with address increment, then the start address, before the
            // 16-byte block read.
            _swd.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, SwdRegisterBits.SWD_AP_CSW_32BIT | SwdRegisterBits.SWD_AP_CSW_ADDRINC);
            _swd.SWD_Write32(SwdCommand.SWD_AP_TAR_WR, 0x1FFFF800);
            var buffer = new byte[16];

            Assert.False(_swd.SWD_ReadBlock(SwdCommand.SWD_AP_DRW_RD, buffer, 0, 16));
            _api.PowerOff();
            // True means failure: the same read reports it only after power is removed, judged by
            // status rather than data.
            Assert.True(_swd.SWD_ReadBlock(SwdCommand.SWD_AP_DRW_RD, buffer, 0, 16));
        }

        [Fact]
        public void VerifyBlockFailsWhenTheCompareDoesNotFinish()
        {
            // A soft processor without byte code takes no command, and its status stays busy.
            _api.LoadByteCode(new byte[0]);
            // With the status word set by hand and no byte code, the verify result reports Fail.
            _api.MBWriteMemory(3, AlgoSwdDesignStm32F0.MbRegister.MB_STATUS_WORD);

            Assert.True(_swd.SWD_VerifyBlock(SwdCommand.SWD_AP_DRW_RD, new byte[16], 0, 16).Fail);
        }
    }
}
