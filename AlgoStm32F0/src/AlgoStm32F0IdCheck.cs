/*
 * Identifies the connected STM32F0 target before other operations run. Run loads the MicroBlaze
 * bytecode, completes a two-stage status handshake with it, restarts the SWD link and enters debug
 * mode. It then compares the MCU ID register and the flash-size register with the configured
 * values. Finally it copies the three unique-ID words into the shared AlgoStm32F0Data Ref. Any
 * failed step throws a ViperException, so later steps never run against an unexpected device.
 */
using System.Threading;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using ViperExceptions;
using MbRegister = SwdDesignStm32F0.AlgoSwdDesignStm32F0.MbRegister;

namespace AlgoStm32F0
{
    [Serializable]
    public class AlgoStm32F0IdCheck : IRun
    {
        private readonly VhdlMB3_V03Api _api;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private SwdStm32F0Parameters _params;
        private AlgoStm32F0Data _swdStm32F0Data;

        /// <summary>
        /// When true, the ID compare also covers the REV_ID field in the upper half-word; the
        /// constructor sets it to false.
        /// </summary>
        [Configurable("Check REV_ID - Enable:",
              ConfigurationAccess.ReadWrite,
              "check box if you want to check also the REV_ID")]
        public bool CheckRevId { get; set; }

        /// <summary>
        /// Read only when CheckRevId is true; Run shifts it into bits 16 to 31 of the expected ID.
        /// </summary>
        [Configurable("REV_ID",
                      ConfigurationAccess.ReadWrite,
                      "Set the REV_ID for verification",
                      ConfigurationPresentation.HexData)]
        [DependentConfigurable("Check REV_ID - Enable:", Condition.IsTrue, true)]
        public ushort McuRefId { get; set; }

        public AlgoStm32F0IdCheck(VhdlMB3_V03Api api,
                                    SwdStm32F0Parameters parameter,
                                    AlgoStm32F0Data swdStm32F0Data)
        {
            _api = api;
            _params = parameter;
            _swdStm32F0Data = swdStm32F0Data;
            CheckRevId = false;
            McuRefId = 0x0000;
        }

        /////////////////////////////////////// RUN FUNCTION  /////////////////////////////////////////
        public void Run()
        {
            // Must come before the handshake, whose polls throw "did not start up" unless the
            // loaded bytecode reports HS_CODE1.
            MicroBlazeHandler.LoadByteCode(_params.AlgoSwdDesignStm32F, _api);

            HandshakeWithMbCodeAtStartup();

            // Clears the command word, which still holds 0x0F from the handshake.
            _api.MBWriteMemory(0, MbRegister.MB_COMMAND_WORD);

            Thread.Sleep(10);

            //2: Restart the SWD-Connection
            if (_swdStm32F0Data.ConnectSwd())
            {
                // ConnectSwd and EnterDebugMode report failure by returning true, so a true result
                // aborts the run.
                throw new ViperException(ErrorCodes.ERROR_DEVICE_READERROR, " Error in ConnectSwd() ");
            }
            if (_swdStm32F0Data.EnterDebugMode())
            {
                throw new ViperException(ErrorCodes.ERROR_DEVICE_READERROR, " Error in EnterDebugMode() ");
            }

            // By default only the low 12 bits (DEV_ID) are compared. With CheckRevId, McuId 0x440
            // and McuRefId 0x1000, the expected value is 0x440 + (0x1000 << 16) = 0x10000440 under
            // mask 0xFFFF0FFF, which leaves bits 12 to 15 unchecked.
            uint mask = 0xFFF;
            uint mcuId = _params.McuId;
            string deviceErrorInfo = " MCUID: DEV_ID Error - Expected:";
            if (CheckRevId)
            {
                mask = 0xFFFF0FFF;
                mcuId += ((uint)McuRefId << 16);
                deviceErrorInfo = " MCUID: DEV_ID or REV_ID Error - Expected:";
            }

            // As used here, a true result means the masked register differs from mcuId; the
            // exception message reports the expected value, not the value read.
            var isWrongId =
                _params.AlgoSwdDesignStm32F.SWD_CompareMemSet(Stm32FRegisters.STM32_DBGMCU_BASE_MCU_ID, mcuId, mask, 1);

            if (isWrongId)
            {
                throw new ViperException(
                    ErrorCodes.ERROR_DEVICE_WRONG_ID, $"{deviceErrorInfo} 0x{mcuId:X8}");
            }

            // Only the low 16 bits of the flash-size register are compared against McuFlashSize.
            var isWrongFlashSize =
                _params.AlgoSwdDesignStm32F.SWD_CompareMemSet(Stm32FRegisters.STM_F0_FLASHSIZE_BASE, _params.McuFlashSize, 0xFFFF, 1);

            if (isWrongFlashSize)
            {
                throw new ViperException(
                    ErrorCodes.ERROR_DEVICE_WRONG_ID, $@" MCUID Error Expected 0x{_params.McuFlashSize:X8}");
            }

            // Read back
            uint uniqueIdWord = 0;
            // uniqueIdWord is reused. Each read overwrites it before it is stored into Ref.
            _params.AlgoSwdDesignStm32F.SWD_ReadMemSet(
                ref uniqueIdWord, Stm32FRegisters.STM32_F0_DEV_UNIQUE_IDR_1, "DEV_UNIQUE_IDR 1");
            // Each Ref field takes the word just read, before the next read overwrites
            // uniqueIdWord.
            _swdStm32F0Data.Ref.UniqueOne = uniqueIdWord;
            _params.AlgoSwdDesignStm32F.SWD_ReadMemSet(
                ref uniqueIdWord, Stm32FRegisters.STM32_F0_DEV_UNIQUE_IDR_2, "DEV_UNIQUE_IDR 2");
            _swdStm32F0Data.Ref.UniqueTwo = uniqueIdWord;
            _params.AlgoSwdDesignStm32F.SWD_ReadMemSet(
                ref uniqueIdWord, Stm32FRegisters.STM32_F0_DEV_UNIQUE_IDR_3, "DEV_UNIQUE_IDR 3");
            _swdStm32F0Data.Ref.UniqueThree = uniqueIdWord;
        }

        /// <summary>
        /// Writes the speed parameter, then polls the status word up to 10 times, with no delay,
        /// for HS_CODE1. Next it sends command 0x0F and polls the same way for HS_CODE2.
        /// </summary>
        private void HandshakeWithMbCodeAtStartup()
        {
            // Handshake with MB-Code at Startup
            _api.MBWriteMemory(0x20008, MbRegister.MB_SPEED_PARAM);

            uint mbStatus = _api.MBReadMemory(MbRegister.MB_DATA);

            for (int retry = 0; retry < 10; retry++)
            {
                mbStatus = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);

                if (mbStatus == MbRegister.HS_CODE1)
                {
                    break;
                }
            }
            // The loop also exits after its tenth read without a match, so the last status value
            // is checked again here.
            if (mbStatus != MbRegister.HS_CODE1)
            {
                throw new ViperException(ErrorCodes.ERROR_MICROBLAZE_BOOT, " MB - ByteCode did not start up. ");
            }

            _api.MBWriteMemory(0x0000000F, MbRegister.MB_COMMAND_WORD);

            for (int retry = 0; retry < 10; retry++)
            {
                mbStatus = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);

                if (mbStatus == MbRegister.HS_CODE2)
                {
                    break;
                }
            }
            if (mbStatus != MbRegister.HS_CODE2)
            {
                throw new ViperException(ErrorCodes.ERROR_MICROBLAZE_BOOT, " MB - ByteCode did not react to first initial handshake. ");
            }
        }     // HandshakeWithMbCodeAtStartup

        /// <summary> Validate the operation according to the machine configuration. </summary>
        /// <param name="errors">List of validation errors, if any.</param>
        /// <returns>True if no validation errors encountered.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // No configuration checks are done, so validation always succeeds.
            return true;
        }

        // Public API  IRun-Interface
        public bool Optional { get { return false; } }
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public string Name { get { return "ID Check"; } }
        /// <summary>
        /// Only reads registers from the target, unlike the erase operation.
        /// </summary>
        public bool ModifiesDevice { get { return false; } }
        public bool RunSerial { get { return false; } }

        /// <summary> Test the operation according to the machine configuration. </summary>
        /// <returns>True if no failure encountered.</returns>
        /// <remarks>This is a stub; implement if your algorithm supports production test.</remarks>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // Test always reports failure.
            return false;
        }

        /// <summary>
        /// This operation exchanges no data, so GetData, PutData, Get and Put all return null.
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        /// <summary>
        /// A new instance starts enabled.
        /// </summary>
        private bool _enabled = true;
    }
}
