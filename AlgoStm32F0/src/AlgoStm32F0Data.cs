/*
 * Holds the SWD bring-up steps and some small hex-formatting helpers for the STM32F0 driver. Init
 * must run first to store the FPGA API and the shared SwdStm32F0Parameters. ConnectSwd then
 * switches the link to SWD, checks the debug port ID and powers up debug. EnterDebugMode resets
 * the core into halt, reads the ID registers and checks for the independent watchdog. Both
 * bring-up methods return true on failure and false on success, and EnterDebugMode stores the
 * watchdog state in IWDGon, which the blank check reads.
 */
namespace AlgoStm32F0
{
    using System.Text;
    using AlgoPhy;
    using AlgoSwd;
    using DataIO.Logger;
    using DataIO.Viper.DriverInterface.Driver;
    using System.Threading;

    public class AlgoStm32F0Data
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Back-reference to the owning driver; the parameterless constructor leaves it null.
        /// </summary>
        public AlgoStm32F0 Ref;
        /// <summary>
        /// Both stay null until Init runs, and ConnectSwd and EnterDebugMode dereference them.
        /// </summary>
        private VhdlMB3_V03Api _api;
        private SwdStm32F0Parameters _params;

        public AlgoStm32F0Data()
        {
        }

        public AlgoStm32F0Data(AlgoStm32F0 classRef)
        {
            this.Ref = classRef;
        }

        public void Init(VhdlMB3_V03Api api, SwdStm32F0Parameters parameter)
        {
            this._api = api;
            this._params = parameter;
        }

        /// <summary>
        /// Returns true as soon as a check fails, either a DP IDCODE other than 0x0BB11477 or
        /// missing power-up acknowledge bits.
        /// </summary>
        public bool ConnectSwd()
        {
            uint dpIdRd = 0;

            this._params.AlgoSwdDesignStm32F.SwitchJtagToSwd();

            this._params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_DP_IDCODE_RD, ref dpIdRd, false);
            if (dpIdRd != 0x0bb11477)
            {
                Logger.Error(string.Format(" SWD init error: Expected CorteX M0 ID = 0x0BB11477"));
                return true;
            }

            this._params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_DP_CTRLSTAT_WR, SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSPWRUPREQ |
                SwdRegisterBits.SWD_DP_CTRLSTAT_CDBGPWRUPREQ | SwdRegisterBits.SWD_DP_CTRLSTAT_ORUNDETECT);

            if (this._params.AlgoSwdDesignStm32F.SWD_Compare32(SwdCommand.SWD_DP_CTRLSTAT_RD, SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK,
                SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK))
            {
                Logger.Error(string.Format(" SWD init error: Expected 0x{0:X8} ", SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK));
                return true;
            }

            // do a MEM-AP ID_Read, must wait for completion before continuing
            this._params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, this._params.ApSelectInitVal | 0xF0);
            // To clear the flags, data is not needed, nor checked
            this._params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_IDR_RD, ref dpIdRd, false);
            // AP reads are posted in the SWD protocol, so the IDR value arrives through RDBUFF;
            // this completes the access before DP SELECT is changed again.
            this._params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_DP_RDBUFF_RD, ref dpIdRd, false);

            // set APSEL and the AP bank back to the ones used for memory access
            this._params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, this._params.ApSelectInitVal | 0x00);


            this._params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, this._params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);

            // Now we can read the Cortex's CPUID register to test memory access.
            this._params.AlgoSwdDesignStm32F.SWD_ReadMemSet(ref dpIdRd, this._params.NvicBaseAddress + SwdAddressOffset.CPUID_ADDR_OFFSET, "", false);

            return false;
        }

        /// <summary>
        /// With vector catch on core reset and DEBUGEN|HALT set, SYSRESETREQ restarts the core and
        /// it stops at once. EX5 is held low while this happens and released after 10 ms. Returns
        /// true if DHCSR does not show S_HALT afterwards.
        /// </summary>
        public bool EnterDebugMode()
        {
            uint data0 = 0;

            // Force a light reset of the target without exiting debug mode
            this._api.SetPin("EX5", false);
            Thread.Sleep(1);

            // Cleared on every attempt so a watchdog state from an earlier session is not kept;
            // only the watchdog check at the end sets it again.
            this._params.IWDGon = false;
            this._params.AlgoSwdDesignStm32F.SWD_WriteMemSet(
                this._params.NvicBaseAddress + SwdAddressOffset.DEMCR_ADDR_OFFSET, SwdRegisterBits.DEMCR_VC_CORERESET);

            this._params.AlgoSwdDesignStm32F.SWD_WriteMemSet(
                this._params.NvicBaseAddress + SwdAddressOffset.DHCSR_ADDR_OFFSET, SwdRegisterBits.DHCSR_C_DEBUGEN | SwdRegisterBits.DHCSR_C_HALT);

            this._params.AlgoSwdDesignStm32F.SWD_WriteMemSet(
                this._params.NvicBaseAddress + SwdAddressOffset.AIRCR_ADDR_OFFSET, SwdRegisterBits.AIRCR_SYSRESETREQ);

            Thread.Sleep(10);
            this._api.SetPin("EX5", true);
            Thread.Sleep(1);

            // Check if in debug HALT mode
            if (this._params.AlgoSwdDesignStm32F.SWD_CompareMemSet(
                    this._params.NvicBaseAddress + SwdAddressOffset.DHCSR_ADDR_OFFSET, SwdRegisterBits.DHCSR_S_HALT, SwdRegisterBits.DHCSR_S_HALT, 0))
            {
                Logger.Error(string.Format(" chip is not in HALT status: Expected 0x{0:X8}",
                                                    SwdRegisterBits.DHCSR_S_HALT));
                return true;
            }

            this._params.AlgoSwdDesignStm32F.SWD_WriteCore(this._params.NvicBaseAddress, SwdRegisterBits.CORTEXMX_WR_XPSR, SwdRegisterBits.XPSR_THUMB_BIT);

            this._params.AlgoSwdDesignStm32F.SWD_CompareCore(this._params.NvicBaseAddress, SwdRegisterBits.CORTEXMX_WR_XPSR, SwdRegisterBits.XPSR_THUMB_BIT,
                SwdRegisterBits.XPSR_THUMB_BIT, 0);

            //
            // Stop debug mode
            //
            this._params.AlgoSwdDesignStm32F.SWD_WriteMemSet(
                this._params.NvicBaseAddress + SwdAddressOffset.DEMCR_ADDR_OFFSET, 0);

            this._params.AlgoSwdDesignStm32F.SWD_WriteMemSet(0x40021024U, 0x01000000U);

            // If we got here, we can read the Device ID & Revision ID
            this._params.AlgoSwdDesignStm32F.SWD_ReadMemSet(ref data0, Stm32FRegisters.STM32_DBGMCU_BASE_MCU_ID, "DBGMCU_IDCODE_ADDR", false);
            this._params.AlgoSwdDesignStm32F.SWD_ReadMemSet(ref data0, FlashAddressOffset.DEV_FLASH_SIZE_IDR, "DEV_FLASH_SIZE_IDR", false);
            this._params.AlgoSwdDesignStm32F.SWD_ReadMemSet(ref data0, FlashAddressOffset.DEV_UNIQUE_IDR1, "DEV_UNIQUE_IDR 1", false);
            this._params.AlgoSwdDesignStm32F.SWD_ReadMemSet(ref data0, FlashAddressOffset.DEV_UNIQUE_IDR2, "DEV_UNIQUE_IDR 2", false);
            this._params.AlgoSwdDesignStm32F.SWD_ReadMemSet(ref data0, FlashAddressOffset.DEV_UNIQUE_IDR3, "DEV_UNIQUE_IDR 3", false);

            // Handle the IWDG
            if (this._params.AlgoSwdDesignStm32F.SWD_CompareMemSet(FlashAddressOffset.FLASH_OBR,
                    FlashBitMask.FLASH_OBR_IWDG_SW_BITMSK, FlashBitMask.FLASH_OBR_IWDG_SW_BITMSK, 1))
            {
                // Enable IWDG
                this._params.AlgoSwdDesignStm32F.SWD_WriteMemSet(IwdgAddressOffset.IWDG_BASE + IwdgRegisterOffset.IWDG_KR, 0x5555U);

                // Division of 256 slow for write strategy
                this._params.AlgoSwdDesignStm32F.SWD_WriteMemSet(IwdgAddressOffset.IWDG_BASE + IwdgRegisterOffset.IWDG_PR, 0x07);
                Thread.Sleep(10);
                this._params.AlgoSwdDesignStm32F.SWD_WriteMemSet(IwdgAddressOffset.IWDG_BASE + IwdgRegisterOffset.IWDG_KR, Stm32FRegisterValues.IWDG_KR_KEY_RELOAD);
                Logger.Info(string.Format(" IWDG is on... "));

                // Makes the blank check, through the shared parameters, reload the watchdog during
                // its ranges and slices.
                this._params.IWDGon = true;
            }

            return false;
        }

        /// <summary>
        /// Writes each byte as a space and two hex digits: {0x0A, 0xFF} gives " 0A FF", and an
        /// empty array gives an empty string.
        /// </summary>
        public string ConvertByteToString(byte[] buffer)
        {
            var stringBuilder = new StringBuilder();

            foreach (var ch in buffer)
            {
                stringBuilder.Append(string.Format(" {0:X2}", ch));
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Example: 0x1234 gives 0x34 here and 0x12 from SecondByte; any higher bytes are dropped.
        /// </summary>
        public byte LowByte(long value)
        {
            return (byte)(value & 0xFF);
        }

        public byte SecondByte(long value)
        {
            return (byte)((value >> 8) & 0xFF);
        }

        /// <summary>
        /// Lays out each word least significant byte first, so one = 0x12345678 fills buffer[0..3]
        /// with 78 56 34 12; two and three follow, 12 bytes in all.
        /// </summary>
        public string FormatUniqueId(uint one, uint two, uint three)
        {
            byte[] buffer = new byte[12];

            for (var i = 0; i < 4; i++)
            {
                buffer[i] = (byte)((one >> (i * 8)) & 0xFF);
                buffer[i + 4] = (byte)((two >> (i * 8)) & 0xFF);
                buffer[i + 8] = (byte)((three >> (i * 8)) & 0xFF);
            }

            return ConvertByteToString(buffer);
        }

        /// <summary>
        /// Unlike ConvertByteToString, puts the space after each byte; a null buffer logs only
        /// startText.
        /// </summary>
        public void WriteBufferToLogFile(string startText, byte[] buffer)
        {
            var stringBuilder = new StringBuilder();

            stringBuilder.Append(startText);

            if (buffer != null)
            {
                foreach (var value in buffer)
                {
                    stringBuilder.Append(string.Format("{0:X2} ", value));
                }
            }
            Logger.Info(stringBuilder.ToString());
        }
    }
}
