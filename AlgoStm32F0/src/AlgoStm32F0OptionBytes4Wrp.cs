using System;
using System.Collections.Generic;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using AlgoSwd;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

#pragma warning disable 649

namespace AlgoStm32F0
{
    /// <summary>
    /// Option-byte region of 0x10 bytes. Each setting takes two bytes, the value and its
    /// complement, so the offsets below run in steps of 2 from 0x0 to 0xE.
    /// </summary>
    public class AlgoStm32F0OptionBytes4Wrp : MemoryRegionV4, IRegionValidation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        protected static byte RdpLevel0 = 0xAA;
        protected static byte RdpLevel1 = 0x00;
        protected static byte RdpLevel2 = 0xCC;
        /// <summary>
        /// Static, so it is shared by every instance and by the nested operations, which read it
        /// for their slice and block sizes. The constructor sets it before the operations are
        /// created.
        /// </summary>
        protected static long OptionByteLength;
        /// <summary>
        /// A zero mask turns off the reserved-bit check in Validate.
        /// </summary>
        private byte _userOptionByteReservedBitMask;

        public AlgoStm32F0OptionBytes4Wrp(string name, long memoryMapOffset, VhdlMB3_V03Api api,
            SwdStm32F0Parameters parameters, IDictionary<string, string> regionFeature, byte userOptionByteReservedBitMask = 0)
            : base(name, 0x0010, 0x0001, 0x0000, 0xFF, 0x0010, false, memoryMapOffset, regionFeature)
        {
            _userOptionByteReservedBitMask = userOptionByteReservedBitMask;
            // Must be set before the blank-check operation is built, because that constructor
            // sizes its buffer from this value.
            OptionByteLength = 0x10;

            BlankCheckOperation.Add(new AlgoStm32F0BlankCheckOptionByte(api, parameters));
            Operations.Add(new AlgoStm32F0WriteOpt(api, parameters));
            Operations.Add(new AlgoStm32F0ReadOpt(api, parameters));
            Operations.Add(new AlgoStm32F0VerifyOpt(api, parameters));
            
            // RDP defaults to 0xAA, which is level 0 in the RdpLevel fields above. Each feature
            // spans 2 bytes: the value and its complement.
            ReadProtection = new ImageSpecialFeatureInv(RdpLevel0, memoryMapOffset + 0x00000000, 2);
            // User, data and WRP default to 0xFF, the erased value.
            UserOptionByte = new ImageSpecialFeatureInv((byte)0xFF, memoryMapOffset + 0x00000002, 2);
            UserData0 = new ImageSpecialFeatureInv((byte)0xFF, memoryMapOffset + 0x00000004, 2);
            UserData1 = new ImageSpecialFeatureInv((byte)0xFF, memoryMapOffset + 0x00000006, 2);

            WriteProtection0 = new ImageSpecialFeatureInv((byte)0xFF, memoryMapOffset + 0x00000008, 2);
            WriteProtection1 = new ImageSpecialFeatureInv((byte)0xFF, memoryMapOffset + 0x0000000A, 2);
            WriteProtection2 = new ImageSpecialFeatureInv((byte)0xFF, memoryMapOffset + 0x0000000C, 2);
            WriteProtection3 = new ImageSpecialFeatureInv((byte)0xFF, memoryMapOffset + 0x0000000E, 2);
        }


        [Configurable("RDP: Read Protection", ConfigurationAccess.Admin,
            "Read Protection Level - 0xAA: level 0, 0xXX: level 1 ( except 0xAA & 0xCC ), 0xCC: level 2",
            "STM", ConfigurationPresentation.DropDownList)]
        public ImageSpecialFeatureInv ReadProtection { get; set; }

        [Configurable("User Option Byte", ConfigurationAccess.Admin,
            "Configuration for watchdog event and Reset Event",
            "STM", ConfigurationPresentation.DropDownList)]
        public ImageSpecialFeatureInv UserOptionByte { get; set; }

        [Configurable("Data 0", ConfigurationAccess.Admin,
            "User Data Storage 0",
            "STM", ConfigurationPresentation.DropDownList)]
        public ImageSpecialFeatureInv UserData0 { get; set; }

        [Configurable("Data 1", ConfigurationAccess.Admin,
            "User Data Storage 1",
            "STM", ConfigurationPresentation.DropDownList)]
        public ImageSpecialFeatureInv UserData1 { get; set; }     

        [Configurable("WRP0: Write Protection [7:0] ", ConfigurationAccess.Admin,
            "WRP0 - 0: Write protection enabled, 1: Write protection disabled",
            "STM", ConfigurationPresentation.DropDownList)]
        public ImageSpecialFeatureInv WriteProtection0 { get; set; }

        [Configurable("WRP1: Write Protection [15:8] ", ConfigurationAccess.Admin,
            "WRP1 - 0: Write protection enabled, 1: Write protection disabled",
            "STM", ConfigurationPresentation.DropDownList)]
        public ImageSpecialFeatureInv WriteProtection1 { get; set; }

        [Configurable("WRP2: Write Protection [23:16] ", ConfigurationAccess.Admin,
            "WRP2 - 0: Write protection enabled, 1: Write protection disabled",
            "STM", ConfigurationPresentation.DropDownList)]
        public ImageSpecialFeatureInv WriteProtection2 { get; set; }

        [Configurable("WRP3: Write Protection [31:24] ", ConfigurationAccess.Admin,
            "WRP3 - 0: Write protection enabled, 1: Write protection disabled",
            "STM", ConfigurationPresentation.DropDownList)]
        public ImageSpecialFeatureInv WriteProtection3 { get; set; }

        /// <summary>
        /// Fails when any bit in the reserved mask is clear in the user option byte. For example,
        /// with mask 0xF8 and value 0x7F, 0x7F &amp; 0xF8 = 0x78, which is not 0xF8, so one error
        /// is added and false is returned. With mask 0xF8 and value 0xFF the check passes.
        /// </summary>
        public bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            Logger.Info(" Validate 4WRP - BeginWrite: ReadProtection: 0x{0:X2} ", ReadProtection);

            if (_userOptionByteReservedBitMask != 0)
            {
                // Only the low byte is checked. The complement byte is not tested here.
                var userOptBytes = (byte)UserOptionByte.Value;

                Logger.Info(" Validate 2WRP - User Option Byte: UserOptionByte: 0x{0:X2} ", UserOptionByte);
                if ((userOptBytes & _userOptionByteReservedBitMask) != _userOptionByteReservedBitMask)
                {
                    errors.Add(new DriverValidationError(1,
                        "Reserved bits in User Option Byte are not set to '1'. "));
                    return false;
                }
            }

            return true;
        }

        public bool Test(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            throw new NotSupportedException();
        }


        //  Bit     Name Function
        //    0      nRST_STOP 0: generate a reset instead of entering Stop mode 1: allow to enter Stop mode 
        //    1      nRST_STDBY    0: generate a reset instead of entering Standby mode 1: allow to enter Standby mode 
        //    2      nWDG_SW 0: hardware independent watchdog 1: software independent watchdog 
        //    7:3       Reserved Reserved
        [System.Serializable]
        public class AlgoStm32F0WriteOpt : IConsumeDataV3
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            private SwdStm32F0Parameters _params;
            private VhdlMB3_V03Api _api;
            private bool _enabled = true;

            public AlgoStm32F0WriteOpt(VhdlMB3_V03Api api, SwdStm32F0Parameters parameters)
            {
                _params = parameters;
                _api = api;
            }

            public long SliceSize
            {
                get { return OptionByteLength; }
            }

            public void BeginWrite(IMultiSlice slice)
            {
                
            }

            /// <summary>
            /// Programs the 16 option bytes in four 32-bit groups, each written as two halfwords:
            /// Data0/Data1, WRP0/WRP1, WRP2/WRP3, then RDP/USER last. Read protection therefore
            /// changes only after every other field has been written and verified. Any status or
            /// verify mismatch throws OptionByteWriteError, which leaves the page erased or partly
            /// programmed.
            /// </summary>
            public void EndWrite(IMultiSlice slice)
            {
                var output = new System.Text.StringBuilder();
                uint opt;
                // Builds a hex dump of the slice for diagnostics. It reads slice.Data[0..15], so
                // the slice must hold at least OptionByteLength bytes.
                for (var i = 0; i < OptionByteLength; i++)
                {
                    output.Append(string.Format("{0:X2} ", slice.Data[i]));
                }
                uint apTar = 0;

                // Points the AP address at the option bytes. On an SWD access port a DRW read
                // returns the result of the previous access, so the first read primes the pipeline
                // and its value is discarded.
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_TAR_WR, _params.OptionBytesStartAddress);
                _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_DRW_RD, ref apTar, false);
                // Compares the whole 16-byte area with the requested image before anything is
                // erased. An exact match avoids an erase-and-program cycle.
                var response = _params.AlgoSwdDesignStm32F.SWD_VerifyBlock(SwdCommand.SWD_AP_DRW_RD, slice.Data, 0, (uint)OptionByteLength);
                // Restores 32-bit transfers before the early return, so the access port is left in
                // the same mode on both paths.
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, (_params.ApCswInitValue|SwdRegisterBits.SWD_AP_CSW_32BIT));             //set as 32 bit transfer
                if (!response.Fail)
                {
                    Console.WriteLine("   DUT{0} - Option Bytes are already a match - skip programming", _params.DutId);
                    return;
                }

                // unlock the option byte register
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_OPTKEYR, Stm32FRegisterValues.FLASH_KEY1);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_OPTKEYR, Stm32FRegisterValues.FLASH_KEY2);

                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(Stm32FRegisters.FLASH_CR, Stm32FRegisterValues.FLASH_CR_OPTWRE, Stm32FRegisterValues.FLASH_CR_UNLOCKED_MSK, 0))
                {
                    throw new ViperException(ErrorCodes.OptionByteWriteError,
                        "Failed to unlock the Options Byte Register.");
                }
                

                // erase the option byte page
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR, Stm32FRegisterValues.FLASH_CR_OPTWRE | Stm32FRegisterValues.FLASH_CR_OPTER);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR, Stm32FRegisterValues.FLASH_CR_OPTWRE | Stm32FRegisterValues.FLASH_CR_OPTER | Stm32FRegisterValues.FLASH_CR_START);
                // Waits up to a 10000 timeout for the status bits under FLASH_SR_MSK to clear.
                // Erase is the only step here with a nonzero wait; the program steps below check
                // status immediately.
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(Stm32FRegisters.FLASH_SR, 0x00, Stm32FRegisterValues.FLASH_SR_MSK, 10000))
                {
                    throw new ViperException(ErrorCodes.OptionByteWriteError, 
                        " Exceeded Erase Option Bytes timeout ... ");
                }

                

                // Packs four slice bytes little-endian into one word. For example, bytes AA 55 FF
                // 00 give 0x00FF55AA.
                opt = (uint) (slice.Data[4] | (slice.Data[5] << 8) | (slice.Data[6] << 16) | (slice.Data[7] << 24));
                // OPTWRE is written alone first, then OPTPG is added, so each group starts from a
                // known control state.
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR, Stm32FRegisterValues.FLASH_CR_OPTWRE);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR, Stm32FRegisterValues.FLASH_CR_OPTWRE | Stm32FRegisterValues.FLASH_CR_OPTPG);
                // Halfword transfers are used while the option bytes are programmed. The mode is
                // switched back to 32-bit before the status and read-back checks.
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, (_params.ApCswInitValue|SwdRegisterBits.SWD_AP_CSW_16BIT));
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(_params.OptionBytesStartAddress +4, opt); // configure Data0
                // Short delays give each halfword program time to finish before the next access.
                System.Threading.Thread.Sleep(10);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(_params.OptionBytesStartAddress + 6, opt); // configure Data1
                System.Threading.Thread.Sleep(10);
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, (_params.ApCswInitValue|SwdRegisterBits.SWD_AP_CSW_32BIT));
                // A true compare result means the FLASH_SR bits under the mask are not clear,
                // which is treated as a programming error.
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(Stm32FRegisters.FLASH_SR, 0x00, Stm32FRegisterValues.FLASH_SR_MSK, 0))
                {
                    throw new ViperException(ErrorCodes.OptionByteWriteError, string.Format("  Option Byte status check failed - Data0 & Data1 "));
                }
                // Reads back the 32-bit word at offset 4 and compares it with opt under the
                // BLANKSTATE mask.
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(_params.OptionBytesStartAddress + 4, opt, Stm32FRegisterValues.BLANKSTATE, 0))
                {
                    throw new ViperException(ErrorCodes.OptionByteWriteError, "Verify Failed on Data0 & Data1.");
                }

                // Bytes 8..11 hold WRP0 and WRP1 with their complements.
                opt = (uint) (slice.Data[8] | (slice.Data[9] << 8) | (slice.Data[10] << 16) | (slice.Data[11] << 24));
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR, Stm32FRegisterValues.FLASH_CR_OPTWRE);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR, Stm32FRegisterValues.FLASH_CR_OPTWRE | Stm32FRegisterValues.FLASH_CR_OPTPG);
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, (_params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_16BIT));
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(_params.OptionBytesStartAddress + 8,opt); // configure WRP0
                System.Threading.Thread.Sleep(1);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(_params.OptionBytesStartAddress + 10, opt); // configure WRP1
                System.Threading.Thread.Sleep(1);
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, (_params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT));

                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(Stm32FRegisters.FLASH_SR, 0x00, Stm32FRegisterValues.FLASH_SR_MSK, 0))
                {
                    throw new ViperException(ErrorCodes.OptionByteWriteError, string.Format("  Option Byte status check failed - WRP0 & WRP1 "));
                }
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(_params.OptionBytesStartAddress + 8, opt, Stm32FRegisterValues.BLANKSTATE, 0))
                {
                    throw new ViperException(ErrorCodes.OptionByteWriteError, "Verify Failed on WRP0 & WRP1.");
                }

                // Bytes 12..15 hold WRP2 and WRP3 with their complements.
                opt = (uint) (slice.Data[12] | (slice.Data[13] << 8) | (slice.Data[14] << 16) | (slice.Data[15] << 24));
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR, Stm32FRegisterValues.FLASH_CR_OPTWRE);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR, Stm32FRegisterValues.FLASH_CR_OPTWRE | Stm32FRegisterValues.FLASH_CR_OPTPG);
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, (_params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_16BIT));
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(_params.OptionBytesStartAddress + 12, opt); // configure WRP2
                System.Threading.Thread.Sleep(1);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(_params.OptionBytesStartAddress + 14, opt); // configure WRP3
                System.Threading.Thread.Sleep(1);
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, (_params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT));

                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(Stm32FRegisters.FLASH_SR, 0x00, Stm32FRegisterValues.FLASH_SR_MSK, 0))
                {
                    throw new ViperException(ErrorCodes.OptionByteWriteError, string.Format("  Option Byte status check failed - WRP2 & WRP3 "));
                }
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(_params.OptionBytesStartAddress + 12, opt, Stm32FRegisterValues.BLANKSTATE, 0))
                {
                    throw new ViperException(ErrorCodes.OptionByteWriteError, "Verify Failed on WRP2 & WRP3.");
                }


                // Bytes 0..3 hold RDP and USER. This group goes last so that read protection takes
                // effect only after the rest of the area has been programmed.
                opt = (uint) (slice.Data[0] | (slice.Data[1] << 8) | (slice.Data[2] << 16) | (slice.Data[3] << 24));
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR, Stm32FRegisterValues.FLASH_CR_OPTWRE);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR, Stm32FRegisterValues.FLASH_CR_OPTWRE | Stm32FRegisterValues.FLASH_CR_OPTPG);
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, (_params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_16BIT));
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(_params.OptionBytesStartAddress, opt); // configure RDP
                System.Threading.Thread.Sleep(1);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(_params.OptionBytesStartAddress + 2, opt); // configure USER
                System.Threading.Thread.Sleep(1);
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, (_params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT));

                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(Stm32FRegisters.FLASH_SR, 0x00, Stm32FRegisterValues.FLASH_SR_MSK, 0))
                {
                    throw new ViperException(ErrorCodes.OptionByteWriteError,
                        string.Format("  Option Byte status check failed - RDP & USER "));
                }
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(_params.OptionBytesStartAddress, opt, Stm32FRegisterValues.BLANKSTATE, 0))
                {
                    throw new ViperException(ErrorCodes.OptionByteWriteError, "Verify Failed on RDP & USER.");
                }
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
            }

            public void EndRange(int[] rangeCrc)
            {
            }

            public void EndRange()
            {
                throw new NotSupportedException();
            }

            public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
            {
                return false;
            }

            public bool Optional
            {
                get { return true; }
            }

            public bool Enabled
            {
                get { return _enabled; }
                set { _enabled = value; }
            }

            public string Name
            {
                get { return "Program OptionByte"; }
            }

            public bool ModifiesDevice
            {
                get { return true; }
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
        }


        [System.Serializable]
        public class AlgoStm32F0VerifyOpt : IConsumeDataV3
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            private SwdStm32F0Parameters _params;
            private VhdlMB3_V03Api _api;
            private bool _enabled = true;

            public AlgoStm32F0VerifyOpt(VhdlMB3_V03Api api, SwdStm32F0Parameters parameters)
            {
                _params = parameters;
                _api = api;
            }

            public long SliceSize
            {
                get { return OptionByteLength; }
            }

            public void BeginWrite(IMultiSlice slice)
            {
            }

            /// <summary>
            /// Reads back the 16 bytes and compares them with the slice. A mismatch throws
            /// OptionByteVerifyError with the response text.
            /// </summary>
            public void EndWrite(IMultiSlice slice)
            {
                //
                // Read-Back Test
                //

                //set the AP TAR register to the location of the Option Bytes
                uint apTar = 0;

                // Same pipeline priming as in programming: the first DRW read after the TAR write
                // is discarded.
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_TAR_WR, _params.OptionBytesStartAddress);
                _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_DRW_RD, ref apTar, false);
                uint blockLen = (uint) OptionByteLength;
                var response = _params.AlgoSwdDesignStm32F.SWD_VerifyBlock(SwdCommand.SWD_AP_DRW_RD, slice.Data, 0, blockLen);

                // The CSW is reset to plain 32-bit, which removes the auto-increment set in
                // BeginRange, before the result is checked.
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, (_params.ApCswInitValue|SwdRegisterBits.SWD_AP_CSW_32BIT));             //set as 32 bit transfer

                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.OptionByteVerifyError, response.ResponseString);
                }
            }

            /// <summary>
            /// Refuses to verify when the RDPRT bit (0x2) in FLASH_OBR is set. A true compare
            /// result is treated as protected.
            /// </summary>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                // Is it Locked (FLASH_OBR, RDPRT bit)
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(Stm32FRegisters.FLASH_OBR, Stm32FRegisterValues.FLASH_OBR_BLANK_VAL, Stm32FRegisterValues.FLASH_OBR_RDPRT1, 0))
                {
                    throw new ViperException(ErrorCodes.ChipReadProtected, string.Format(" chip is READ protected !!! "));
                }

                // Auto-increment is enabled so that the block transfer walks through consecutive
                // words.
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, (_params.ApCswInitValue|SwdRegisterBits.SWD_AP_CSW_32BIT | SwdRegisterBits.SWD_AP_CSW_ADDRINC));
            }

            public void EndRange(int[] rangeCrc)
            {
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, (_params.ApCswInitValue|SwdRegisterBits.SWD_AP_CSW_32BIT));
                // Writing 0xAAAA to IWDG_KR reloads the watchdog, so a running hardware watchdog
                // does not reset the target during a long session.
                if (_params.IWDGon)
                {
                    // reload the independent watchdog (IWDG_KR)
                    _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.IWDG_KR, Stm32FRegisterValues.IWDG_KR_KEY_RELOAD);
                }
            }

            public void EndRange()
            {
                throw new NotSupportedException();
            }

            public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
            {
                return false;
            }

            public bool Optional
            {
                get { return true; }
            }

            public bool Enabled
            {
                get { return _enabled; }
                set { _enabled = value; }
            }

            public string Name
            {
                get { return "Verify OptionByte"; }
            }

            public bool ModifiesDevice
            {
                get { return false; }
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
        }


        [System.Serializable]
        public class AlgoStm32F0ReadOpt : IProduceDataV3
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            private SwdStm32F0Parameters _params;
            private VhdlMB3_V03Api _api;

            public void EndRange()
            {
                throw new NotSupportedException();
            }

            public long SliceSize
            {
                get { return OptionByteLength; }
            }

            private bool _enabled = true;

            public AlgoStm32F0ReadOpt(VhdlMB3_V03Api api, SwdStm32F0Parameters parameters)
            {
                _api = api;
                _params = parameters;
            }

            /// <summary>
            /// Reads the 16 option bytes into the slice starting at index 0. Auto-increment is set
            /// in BeginRange and cleared afterwards.
            /// </summary>
            public void Read(IMultiSlice dataSlice)
            {
                //set the AP TAR register to the location of the Option Bytes
                uint apTar = 0;
                // The first DRW read only primes the posted-read pipeline; its value is discarded.
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_TAR_WR, _params.OptionBytesStartAddress);
                _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_DRW_RD, ref apTar, false);
                uint blockLen = (uint) OptionByteLength;
                _params.AlgoSwdDesignStm32F.SWD_ReadBlock(SwdCommand.SWD_AP_DRW_RD, dataSlice.Data, 0, blockLen);

                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, (_params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT));
            }

            /// <summary>
            /// When the RDPRT bit is set, the first option word is still read and included in the
            /// exception text. The second read returns the actual data because the first read only
            /// primes the pipeline.
            /// </summary>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                // Is it Locked (FLASH_OBR, RDPRT bit)
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(Stm32FRegisters.FLASH_OBR, Stm32FRegisterValues.FLASH_OBR_BLANK_VAL, Stm32FRegisterValues.FLASH_OBR_RDPRT1, 0))
                {
                    uint apTar = 0;
                    _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_TAR_WR, _params.OptionBytesStartAddress);
                    _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_DRW_RD, ref apTar, false);
                    _params.AlgoSwdDesignStm32F.SWD_Read32(SwdCommand.SWD_AP_DRW_RD, ref apTar, false);
                    throw new ViperException(ErrorCodes.ChipReadProtected,
                        string.Format(" chip is READ protected - 0x{0:X} !!! ", apTar));
                }

                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, (_params.ApCswInitValue|SwdRegisterBits.SWD_AP_CSW_32BIT | SwdRegisterBits.SWD_AP_CSW_ADDRINC));
            }

            /// <summary>
            /// Unlike verify, the CSW is not reset here, because Read already restores 32-bit mode.
            /// </summary>
            public void EndRange(int[] rangeCrc)
            {
                if (_params.IWDGon)
                {
                    // reload the independent watchdog (IWDG_KR)
                    _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.IWDG_KR, Stm32FRegisterValues.IWDG_KR_KEY_RELOAD);
                }
            }

            public bool Optional
            {
                get { return true; }
            }

            public bool Enabled
            {
                get { return _enabled; }
                set { _enabled = value; }
            }

            public string Name
            {
                get { return "Read OptionByte"; }
            }

            public bool ModifiesDevice
            {
                get { return false; }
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
        }

        //  Blank option bytes: RDP level 0 (0xAA/0x55), every other byte 0xFF with its complement 0x00
        [System.Serializable]
        public class AlgoStm32F0BlankCheckOptionByte : IRepeatDataV3
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            private SwdStm32F0Parameters _parms;
            private VhdlMB3_V03Api _api;
            private bool _enabled;
            private readonly byte[] _buffer;

            public AlgoStm32F0BlankCheckOptionByte(VhdlMB3_V03Api api, SwdStm32F0Parameters parameters)
            {
                _parms = parameters;
                _api = api;
                _enabled = true;
                // Sized from the static OptionByteLength, which must already be set by the region
                // constructor.
                _buffer = new byte[OptionByteLength];

                _buffer[0] = 0xAA;
                _buffer[1] = 0x55;
                // The loop index advances twice per pass, filling each pair as 0xFF then 0x00 from
                // index 2 up to the end. For 16 bytes the result is AA 55 followed by seven FF 00
                // pairs.
                for (byte i = 2; i < _buffer.Length; ++i)
                {
                    _buffer[i] = 0xFF;
                    ++i;
                    _buffer[i] = 0x00;

                }
            }

            public bool Optional
            {
                get { return true; }
            }

            public bool Enabled
            {
                get { return _enabled; }
                set { _enabled = value; }
            }

            public string Name
            {
                get { return "BlankCheck OptionByte"; }
            }

            public bool ModifiesDevice
            {
                get { return false; }
            }

            public long SliceSize
            {
                get { return OptionByteLength; }
            }

            /// <summary>
            /// The setter ignores its value; the length always follows OptionByteLength.
            /// </summary>
            public long RepeatLength
            {
                get { return OptionByteLength; }
                set { }
            }

            /// <summary>
            /// The setter ignores its value, so the expected blank image cannot be replaced from
            /// outside.
            /// </summary>
            public byte[] RepeatData
            {
                get { return _buffer; }
                set { }
            }

            public void BeginWrite(IMultiSlice slice)
            {
            }

            public void EndWrite(IMultiSlice slice)
            {
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
            }

            public void EndRange(int[] rangeCrc)
            {
            }

            public void EndRange()
            {
                throw new NotSupportedException();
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
        }
    }
}
