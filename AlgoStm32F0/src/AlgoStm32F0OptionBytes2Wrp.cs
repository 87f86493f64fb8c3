using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using AlgoSwd;
using ViperExceptions;

namespace AlgoStm32F0
{
    public class AlgoStm32F0OptionBytes2Wrp : MemoryRegionV4, IRegionValidation
    {
        #region -  FEATURES  -
        protected static long OptionByteLength;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// The RDP codes follow the Read Protection help text: 0xAA is level 0, 0xCC is level 2,
        /// and any other value counts as level 1.
        /// </summary>
        protected static byte RdpLevel0 = 0xAA;
        protected static byte RdpLevel1 = 0x00;
        protected static byte RdpLevel2 = 0xCC;
        private byte _userOptionByteReservedBitMask;

        /// <summary>
        /// read protection
        /// </summary>
        [ConfigurableAttribute("RDP: Read Protection", 
                ConfigurationAccess.READ_WRITE, "Read Protection Level - 0xAA: level 0, 0xXX: level 1 ( except 0xAA & 0xCC ), 0xCC: level 2",
                "STM", ConfigurationPresentation.HEX)]
        public ImageSpecialFeatureInv ReadProtection { get; set; }

        /// <summary>
        ///    USER Option Byte - this 8-bit parameter is reserved by the microcontroller. 
        ///          In mask versions of the microcontroller, it is up to the hardware designer to allocate a 32-bit
        ///          data for software operation. The first 16-bits are for read only and second 16-bits are for write only.

        ///          30 = RAM_PARITY_CHECK: 0: RAM parity check disable, 1: RAM parity check enable
        ///          22 = IWDG_STDBY: 0: Freeze IWDG counter in Standby mode, 1: IWDG counter running during Stanby mode
        ///          21 = NRST_STDBY: 0: Generate reset when entering Standby mode, 1: Standby mode without RESET
        ///          20 = NRST_STOP: 0: Generate reset when entering Stop mode, 1: Stop mode without reset
        ///          19 = IWDG_SW: 0: IWDG started by hardware, 1: IWDG is started by software
        ///          18-16 = RESERVED - MUST BE KEPT AT 1'S. 
         
        ///             In SW1 mode, the user can manage the system via register and reset of the IWDG to generate periodically some user
        ///             code in the background and it is not allowed to work with SW2 mode.
         
        ///            Not according to the datasheet, setting bit 7 means set the IWDG in SW mode.
        /// </summary>
        [ConfigurableAttribute("User Option Byte", ConfigurationAccess.READ_WRITE,
                "Configuration for watchdog event and Reset Event", "STM", ConfigurationPresentation.HEX)]
        public ImageSpecialFeatureInv UserOptionByte { get; set; }

        /// <summary>
        ///    Data0
        ///    Data1 is user area of 2 bytes is complemented by hardware ( 0xFF 0xFF = 0x00 0x00)
        /// </summary>
        [ConfigurableAttribute("Data 0", ConfigurationAccess.READ_WRITE, "User Data Storage 0", "STM", ConfigurationPresentation.HEX)]
        public ImageSpecialFeatureInv UserData0 { get; set; }

        /// <summary>
        ///    Data1 
        /// </summary>
        [ConfigurableAttribute("Data 1", ConfigurationAccess.READ_WRITE,
                "User Data Storage 1", "STM", ConfigurationPresentation.HEX)]
        public ImageSpecialFeatureInv UserData1 { get; set; }

        /// <summary>
        ///    WRP0 - write protect byte 0 ( Flash sectors 0-7 )
        ///    0 = write protected
        ///    1 = write allowed
        /// </summary>
        [ConfigurableAttribute("WRP0: Write Protection [7:0] ", ConfigurationAccess.READ_WRITE,
                               "WRP0 - 0: Write protection enabled, 1: Write protection disabled", "STM", ConfigurationPresentation.HEX)]
        public ImageSpecialFeatureInv WriteProtection0 { get; set; }

        /// <summary>
        ///     WRP1 - write protection bytes 1  - see WRP0 description
        /// </summary>
        [ConfigurableAttribute("WRP1: Write Protection [15:8] ", ConfigurationAccess.READ_WRITE,
                               "WRP1 - 0: Write protection enabled, 1: Write protection disabled", "STM", ConfigurationPresentation.HEX)]
        public ImageSpecialFeatureInv WriteProtection1 { get; set; }
        #endregion
        #region - CONSTRUCTORS -
        /// <summary>
        /// Region of 12 bytes that maps six option bytes, each stored with its complement. The
        /// reserved-bit mask defaults to 0, and with 0 the user option byte is not checked.
        /// </summary>
        public AlgoStm32F0OptionBytes2Wrp(string name
            , long memoryMapOffset
            , VhdlMB3_V03Api api
            , SwdStm32F0Parameters parameters
            , System.Collections.Generic.IDictionary<string, string> regionFeature
            , byte userOptionByteReservedBitMask = 0x0
            )
            : base(name
            , 12
            , 1
            , 0
            , 0xff    // virtual memory is configure with 0xFF - to avoid failures when writing sparse images.
            , 12      // physicalSize
            , false   // non volatile
            , memoryMapOffset
            , regionFeature)
        {
            _userOptionByteReservedBitMask = userOptionByteReservedBitMask;
            // OptionByteLength is static, so it is shared by every instance and by the nested
            // operation classes. Each constructor sets it to 12 before the operations are built.
            OptionByteLength = 12;

            // The blank-check operation reads OptionByteLength when it is built, so this call must
            // stay after the length is assigned.
            BlankCheckOperation.Add(new AlgoStm32F0BlankCheckOptionByte(api, parameters));
            Operations.Add(new AlgoStm32F0WriteOpt(api, parameters));
            Operations.Add(new AlgoStm32F0ReadOpt(api, parameters));
            Operations.Add(new AlgoStm32F0VerifyOpt(api, parameters));

            // Each field takes 2 bytes at a fixed offset (0, 2, 4, ... 10), which matches the
            // value and complement pairs. Read protection defaults to level 0, and every other
            // field defaults to 0xFF, the erased value.
            ReadProtection = new ImageSpecialFeatureInv(RdpLevel0, memoryMapOffset, 2);
            UserOptionByte = new ImageSpecialFeatureInv((byte)0xff, memoryMapOffset + 2, 2);
            UserData0 = new ImageSpecialFeatureInv((byte)0xff, memoryMapOffset + 4, 2);
            UserData1 = new ImageSpecialFeatureInv((byte)0xff, memoryMapOffset + 6, 2);
            WriteProtection0 = new ImageSpecialFeatureInv((byte)0xff, memoryMapOffset + 8, 2);
            WriteProtection1 = new ImageSpecialFeatureInv((byte)0xff, memoryMapOffset + 10, 2);
        }
        #endregion
        #region - VALIDATION -

        public bool Validate(ref Collection<DriverValidationError> errors)
        {
            Logger.Info( " Do Validate AlgoStm32F0OptionBytes2Wrp: ReadProtection: 0x{0:X2} ",ReadProtection);
            // A mask of 0 turns the reserved-bit check off. When the mask is set, every bit in it
            // must also be set in the user option byte, e.g. mask 0x07 with value 0xFB passes and
            // with value 0xF8 fails.
            if (_userOptionByteReservedBitMask > 0)
            {
                var uob = (byte)UserOptionByte.Value;
                Logger.Info(" Validate 2WRP - User Option Byte: UserOptionByte: 0x{0:X2} ", UserOptionByte);
                if ((uob & _userOptionByteReservedBitMask) != _userOptionByteReservedBitMask)
                {
                    errors.Add(new DriverValidationError(1, "Reserved bits in User Option Byte are not set to '1'. "));
                    // Validation stops at the first error, so only one error is added to the
                    // collection.
                    return false;
                }
            }
            return true;
        }
        public bool Test(ref Collection<DriverValidationError> errors)
        {
            return false;
        }
        #endregion

        [Serializable]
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
            /// <summary>
            /// The slice size matches the whole option area, so one slice carries all 12 bytes.
            /// Later code indexes bytes 0 to 11 directly.
            /// </summary>
            public long SliceSize
            {
                get { return OptionByteLength; }
            }
            public void BeginWrite(IMultiSlice slice)
            {

            }

            public void EndWrite(IMultiSlice slice)
            {
                var output = new StringBuilder();
                for (int i = 0; i < OptionByteLength; i++)
                    output.Append(string.Format("{0:X2} ", slice.Data[i]));
                uint readData = 0;
                // Setting the transfer address and doing one dummy read primes the debug port, so
                // the block compare that follows starts at the first option byte.
                _params.AlgoSwdDesignStm32F.SWD_Write32(
                    SwdCommand.SWD_AP_TAR_WR, _params.OptionBytesStartAddress);
                _params.AlgoSwdDesignStm32F.SWD_Read32(
                    SwdCommand.SWD_AP_DRW_RD, ref readData, false);
                // Compares the wanted 12 bytes with what the chip already holds. If they match,
                // the erase and program steps are skipped entirely, which saves an erase cycle on
                // devices that are already set.
                MbApiResponse response = _params.AlgoSwdDesignStm32F.SWD_VerifyBlock(
                    SwdCommand.SWD_AP_DRW_RD, slice.Data, 0x0, (uint)OptionByteLength);
                // Transfers are put back to 32 bits without address increment before any register
                // write. The memory-set calls below depend on this mode whatever the compare
                // result was.
                _params.AlgoSwdDesignStm32F.SWD_Write32(
                    SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);
                if (!response.Fail)
                {
                    Console.WriteLine("   DUT{0} - Option Bytes are already a match - skip programming", _params.DutId);
                    return;
                }
                // The two key writes must be made in this order to the option key register. The
                // check after them throws unless the write-enable bit reads as unlocked in the
                // control register.
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_OPTKEYR, Stm32FRegisterValues.FLASH_KEY1);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_OPTKEYR, Stm32FRegisterValues.FLASH_KEY2);
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(
                        Stm32FRegisters.FLASH_CR, Stm32FRegisterValues.FLASH_CR_OPTWRE,
                        Stm32FRegisterValues.FLASH_CR_UNLOCKED_MSK, 0))
                {
                    throw new ViperException(ErrorCodes.VERIFY_MEMORY_VIPER_EXCEPTION, "Failed to unlock the Options Byte Register.");
                }
                // Erase Option Bytes
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR,
                                                            Stm32FRegisterValues.FLASH_CR_OPTWRE | Stm32FRegisterValues.FLASH_CR_OPTER);

                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR,
                                                            Stm32FRegisterValues.FLASH_CR_OPTWRE |
                                                            Stm32FRegisterValues.FLASH_CR_OPTER |
                                                            Stm32FRegisterValues.FLASH_CR_START);
                // Wait for erase of Option Bytes to complete
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(Stm32FRegisters.FLASH_SR,
                                                                  0x0,
                                                                  Stm32FRegisterValues.FLASH_SR_MSK, 10000))
                {
                    throw new ViperException(ErrorCodes.VERIFY_MEMORY_VIPER_EXCEPTION, " Exceeded Erase Option Bytes timeout ... ");
                }

                // Packs bytes 4 to 7 of the slice little-endian into one word, e.g. bytes 11 22 33
                // 44 give 0x44332211. The two 16-bit writes that follow both take this word, and
                // the address picks which half-word reaches the flash.
                uint dataData01 = (uint)(slice.Data[4] | (slice.Data[5] << 8) + (slice.Data[6] << 16) + (slice.Data[7] << 24));
                // Before each group, the control register is set back to write-enable alone and
                // then programming is enabled. This drops the erase bit left from the erase step
                // and starts each group from the same state.
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR,
                                                            Stm32FRegisterValues.FLASH_CR_OPTWRE);
                // Write Option Bytes
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR,
                                                            Stm32FRegisterValues.FLASH_CR_OPTWRE |
                                                            Stm32FRegisterValues.FLASH_CR_OPTPG);
                //PROGRAM OPTION BYTE 0
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR,
                                                        _params.ApCswInitValue |
                                                        SwdRegisterBits.SWD_AP_CSW_16BIT);
                // The access port is switched to 16-bit transfers just before, because option
                // bytes are programmed one half-word at a time. Offset 4 holds Data0 and its
                // complement, and offset 6 holds Data1 and its complement.
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(_params.OptionBytesStartAddress + (4), dataData01);
                Thread.Sleep(10);
                // The second half-word gets the same packed word, and the 16-bit access at offset
                // 6 takes its other half. The 10 ms pause here is longer than the 1 ms used for
                // the later groups, for the parts named beside it.
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(_params.OptionBytesStartAddress + (6), dataData01);
                Thread.Sleep(10); // STM32F15 & STM32F19 require 10ms or longer between the two 16-bit writes
                // Transfers go back to 32 bits so the status and data checks below read whole
                // words.
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR,
                                                        _params.ApCswInitValue |
                                                        SwdRegisterBits.SWD_AP_CSW_32BIT);
                // A timeout of 0 means the status is checked once with no waiting. Any busy or
                // error bit left set counts as a failed program.
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(Stm32FRegisters.FLASH_SR,
                                                                  0x0,
                                                                  Stm32FRegisterValues.FLASH_SR_MSK,
                                                                  0))
                {
                    throw new ViperException(ErrorCodes.PROGRAM_MEMORY_FAILED,
                                             string.Format(
                                                 "  Option Byte status check failed - Data0 & Data1 "));
                }
                // Reads back the whole 32-bit word at offset 4 and compares it with the packed
                // value under the blank-state mask. This checks the hardware complement bytes as
                // well as the data.
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(_params.OptionBytesStartAddress + (4),
                                                                  dataData01,
                                                                  Stm32FRegisterValues.BLANKSTATE,
                                                                  0))
                {
                    throw new ViperException(ErrorCodes.VERIFY_MEMORY_VIPER_EXCEPTION,
                                             "Verify Failed on Data0 & Data1.");
                }
                //END PROGRAM OPTION BYTE 0            

                uint dataWrp01 = (uint)(slice.Data[8] | (slice.Data[9] << 8) + (slice.Data[10] << 16) + (slice.Data[11] << 24));
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR,
                                                            Stm32FRegisterValues.FLASH_CR_OPTWRE);
                // Write Option Bytes
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR,
                                                            Stm32FRegisterValues.FLASH_CR_OPTWRE |
                                                            Stm32FRegisterValues.FLASH_CR_OPTPG);
                //PROGRAM OPTION BYTE 0
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR,
                                                        _params.ApCswInitValue |
                                                        SwdRegisterBits.SWD_AP_CSW_16BIT);
                // Offset 8 carries WRP0 and its complement, and offset 10 carries WRP1 and its
                // complement. The same word-packing rule as for Data0 and Data1 applies, using
                // slice bytes 8 to 11.
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(_params.OptionBytesStartAddress + (8), dataWrp01);
                Thread.Sleep(1);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(_params.OptionBytesStartAddress + (10), dataWrp01);
                Thread.Sleep(1);
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR,
                                                        _params.ApCswInitValue |
                                                        SwdRegisterBits.SWD_AP_CSW_32BIT);
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(Stm32FRegisters.FLASH_SR,
                                                                  0x0,
                                                                  Stm32FRegisterValues.FLASH_SR_MSK,
                                                                  0))
                {
                    throw new ViperException(ErrorCodes.PROGRAM_MEMORY_FAILED,
                                             string.Format(
                                                 "  Option Byte status check failed - WRP0 & WRP1 "));
                }
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(_params.OptionBytesStartAddress + (8),
                                                                  dataWrp01,
                                                                  Stm32FRegisterValues.BLANKSTATE,
                                                                  0))
                {
                    throw new ViperException(ErrorCodes.VERIFY_MEMORY_VIPER_EXCEPTION,
                                             "Verify Failed on WRP0 & WRP1.");
                }
                //END PROGRAM OPTION BYTE 0 

                uint dataRdp = (uint)(slice.Data[0] | (slice.Data[1] << 8) + (slice.Data[2] << 16) + (slice.Data[3] << 24));
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR,
                                                            Stm32FRegisterValues.FLASH_CR_OPTWRE);
                // Write Option Bytes
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR,
                                                            Stm32FRegisterValues.FLASH_CR_OPTWRE |
                                                            Stm32FRegisterValues.FLASH_CR_OPTPG);
                //PROGRAM OPTION BYTE 0
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR,
                                                        _params.ApCswInitValue |
                                                        SwdRegisterBits.SWD_AP_CSW_16BIT);
                // Offset 0 is the RDP byte and its complement, and offset 2 is USER and its
                // complement, both taken from slice bytes 0 to 3.
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(_params.OptionBytesStartAddress + (0), dataRdp);
                Thread.Sleep(1);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(_params.OptionBytesStartAddress + (2), dataRdp);
                Thread.Sleep(1);
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR,
                                                        _params.ApCswInitValue |
                                                        SwdRegisterBits.SWD_AP_CSW_32BIT);
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(Stm32FRegisters.FLASH_SR,
                                                                  0x0,
                                                                  Stm32FRegisterValues.FLASH_SR_MSK,
                                                                  0))
                {
                    throw new ViperException(ErrorCodes.PROGRAM_MEMORY_FAILED,
                                             string.Format(
                                                 "  Option Byte status check failed - RDP & USER "));
                }
                // Reads back and compares the RDP and USER word. A mismatch throws after the RDP
                // value has already been written.
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(_params.OptionBytesStartAddress + (0),
                                                                  dataRdp,
                                                                  Stm32FRegisterValues.BLANKSTATE,
                                                                  0))
                {
                    throw new ViperException(ErrorCodes.VERIFY_MEMORY_VIPER_EXCEPTION,
                                             "Verify Failed on RDP & USER.");
                }
                //END PROGRAM OPTION BYTE 0 
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {


            }

            public void EndRange(int[] rangeCrc)
            {

            }

            public void EndRange()
            {
            }

            public bool Validate(Collection<DriverValidationError> errors)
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

            public virtual bool Test(Collection<DriverValidationError> errors)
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
        #region [algoVerifyOptV2]

        [Serializable]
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

            public void EndWrite(IMultiSlice slice)
            {
                var output = new StringBuilder();
                for (int i = 0; i < SliceSize; i++)
                    output.Append(string.Format("{0:X2} ", slice.Data[i]));
                uint readData = 0;
                _params.AlgoSwdDesignStm32F.SWD_Write32(
                    SwdCommand.SWD_AP_TAR_WR, _params.OptionBytesStartAddress);
                _params.AlgoSwdDesignStm32F.SWD_Read32(
                    SwdCommand.SWD_AP_DRW_RD, ref readData, false);
                var length = (uint)OptionByteLength;
                // Compares the whole 12-byte area against the slice. On a mismatch, an exception
                // is thrown with the compare call's response text.
                MbApiResponse response = _params.AlgoSwdDesignStm32F.SWD_VerifyBlock(
                    SwdCommand.SWD_AP_DRW_RD, slice.Data, 0x0, length);
                if (response.Fail)
                    throw new ViperException(ErrorCodes.VERIFY_FAILED, response.ResponseString);

                _params.AlgoSwdDesignStm32F.SWD_Write32(
                    SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);
                // When the chip's independent watchdog is running, the reload key is written after
                // each operation so the watchdog does not reset the device during the session.
                if (_params.IWDGon)
                {
                    _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.IWDG_KR, Stm32FRegisterValues.IWDG_KR_KEY_RELOAD);
                }

            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                // Before reading or verifying, a control register is checked against mask 0x2. If
                // that bit shows protection, the operation throws instead of reading data the chip
                // would not return.
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(
                        Stm32FRegisters.FLASH_OBR, Stm32FRegisterValues.FLASH_OBR_BLANK_VAL,
                        Stm32FRegisterValues.FLASH_OBR_RDPRT1, 0))
                {
                    throw new ViperException(ErrorCodes.READ_PROTECTED,
                                             string.Format(" chip is READ protected !!! "));
                }
                // Address auto-increment is turned on here so the block transfer walks through the
                // option area. The end steps turn it off again by writing plain 32-bit mode.
                _params.AlgoSwdDesignStm32F.SWD_Write32(
                    SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT | SwdRegisterBits.SWD_AP_CSW_ADDRINC);

            }

            public void EndRange(int[] rangeCrc)
            {
                _params.AlgoSwdDesignStm32F.SWD_Write32(
                    SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);
                if (_params.IWDGon)
                {
                    _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.IWDG_KR, Stm32FRegisterValues.IWDG_KR_KEY_RELOAD);
                }
            }

            public void EndRange()
            {
            }

            public bool Validate(Collection<DriverValidationError> errors)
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

            public virtual bool Test(Collection<DriverValidationError> errors)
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
        #endregion
        #region [algoReadOpt]

        [Serializable]
        public class AlgoStm32F0ReadOpt : IProduceDataV3
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            private SwdStm32F0Parameters _params;
            private VhdlMB3_V03Api _api;

            public void EndRange()
            {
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

            public void Read(IMultiSlice dataSlice)
            {
                Logger.Info("   DUT{0} - Read Option Bytes Operation - Size:0x{1:X}, Offset:0x{2:X} - BufferSize:0x{3:X} ",
                    _params.DutId, dataSlice.NumberOfSlices, dataSlice.SliceOffset, dataSlice.Data.Length);

                Logger.Info("   DUT{0}  ****   SWD Read **** - Length:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X} ",
                    _params.DutId, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);
                uint readValue = 0;
                _params.AlgoSwdDesignStm32F.SWD_Write32(
                    SwdCommand.SWD_AP_TAR_WR, _params.OptionBytesStartAddress);
                _params.AlgoSwdDesignStm32F.SWD_Read32(
                    SwdCommand.SWD_AP_DRW_RD, ref readValue, false);
                // Reads exactly 12 bytes into the slice buffer from offset 0. The buffer must hold
                // at least that many bytes.
                uint dataLength = (uint)OptionByteLength; //0xC;
                Logger.Info("   DUT{0}  ****   SWD Read - Block: Address: 0x{1:X8} - BlockLength: 0x{2:X4} **** - Read @ 0x{1:X} ",
                                     _params.DutId, _params.OptionBytesStartAddress, dataLength);
                _params.AlgoSwdDesignStm32F.SWD_ReadBlock(
                    SwdCommand.SWD_AP_DRW_RD, dataSlice.Data, 0x0, dataLength);
                // Transfer mode is set back to 32 bits without increment, so register writes after
                // the read hit a single address.
                _params.AlgoSwdDesignStm32F.SWD_Write32(
                    SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);
                if (_params.IWDGon)
                {
                    _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.IWDG_KR, Stm32FRegisterValues.IWDG_KR_KEY_RELOAD);
                }
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                Logger.Info("   DUT{0}  ****   SWD Read - 2WRP - Begin Range ****", _params.DutId);
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet(
                         Stm32FRegisters.FLASH_OBR, Stm32FRegisterValues.FLASH_OBR_BLANK_VAL,
                         Stm32FRegisterValues.FLASH_OBR_RDPRT1, 0))
                {
                    // Before throwing, the code reads the first option word twice, after one dummy
                    // read, so the error message can show the value the chip returns while
                    // protected.
                    uint readValue = 0;
                    _params.AlgoSwdDesignStm32F.SWD_Write32(
                        SwdCommand.SWD_AP_TAR_WR, _params.OptionBytesStartAddress);
                    _params.AlgoSwdDesignStm32F.SWD_Read32(
                        SwdCommand.SWD_AP_DRW_RD, ref readValue, false);
                    _params.AlgoSwdDesignStm32F.SWD_Read32(
                        SwdCommand.SWD_AP_DRW_RD, ref readValue, false);
                    throw new ViperException(ErrorCodes.READ_PROTECTED,
                            string.Format(" chip is READ protected - 0x{0:X} !!! ", readValue));

                }
                _params.AlgoSwdDesignStm32F.SWD_Write32(
                    SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT | SwdRegisterBits.SWD_AP_CSW_ADDRINC);

            }

            public void EndRange(int[] rangeCrc)
            {
                Logger.Info("   DUT{0}  ****   SWD Read - 2WRP - End Range ****", _params.DutId);
                if (_params.IWDGon)
                {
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

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public virtual bool Test(Collection<DriverValidationError> errors)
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

        #endregion

        #region [algoOptBlankCheck]

        [Serializable]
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
                // Expected blank image for the whole 12-byte area: byte 0 is 0xAA and byte 1 is
                // 0x55, then each later pair is 0xFF followed by 0x00. Each option byte sits next
                // to its complement, so the pattern is read as value, complement. The buffer is
                // sized from OptionByteLength, so the constructor of this region must have set it
                // to 12 before this object is built.
                _buffer = new byte[OptionByteLength];
                _buffer[0] = 0xAA;
                _buffer[1] = 0x55;
                // The loop advances two bytes per pass (the header step plus the inner increment),
                // writing 0xFF then 0x00. It relies on the remaining length being even; with 12
                // bytes it fills indices 2 through 11 in five passes.
                for (byte i = 2; i < _buffer.Length; i++)
                {
                    _buffer[i] = 0xff;
                    i++;
                    _buffer[i] = 0;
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
            /// The repeat length and data are fixed by the option layout, and the setters ignore
            /// any value assigned to them.
            /// </summary>
            public long RepeatLength
            {
                get { return OptionByteLength; }
                set { }
            }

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
            }

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public virtual bool Test(Collection<DriverValidationError> errors)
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

        #endregion
    }
}
