/*
 * Runs SWD operations on a target through a soft-core processor that is reached over
 * VhdlMB3_V03Api and shares mailbox words with the host at the fixed offsets in MbRegister. Every
 * operation writes its parameters first and the command code in MB_COMMAND_WORD last, then polls
 * MB_STATUS_WORD, where 0 means success. Block data passes through a staging area in the
 * processor's memory, packed four bytes per word with the lowest byte first. The DMA operations
 * are split: a start method returns at once and SWD_WaitBlockDma polls for the outcome later. Each
 * method that returns bool returns true on failure or mismatch.
 */
using System;
using System.Linq;
using AlgoBase;
using AlgoPhy;
using DataIO.Logger;
using SwdDesignStm32F0.Properties;

namespace SwdDesignStm32F0
{
    public class AlgoSwdDesignStm32F0 : IMicroBlaze
    {
        /// <summary>
        /// One logger for the whole class; it receives timeouts, mismatches and the optional debug
        /// traces.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Staging offset in processor memory used by SWD_ReadBlock and SWD_VerifyBlock; block
        /// writes stage at 12*1024 instead. Being static, it is shared by every instance.
        /// </summary>
        private static uint _mbBufferAddress = 0x00000100;

        /// <summary>
        /// Every register read and write in this class goes through this handle.
        /// </summary>
        private readonly VhdlMB3_V03Api _api;

        public AlgoSwdDesignStm32F0(VhdlMB3_V03Api api)
        {
            _api = api;
        }

        /// <summary>
        /// Returns the byte array held in the SdkSwdDesignStm32F0 resource, as IMicroBlaze
        /// requires.
        /// </summary>
        public byte[] GetByteCode()
        {
            return Resources.SdkSwdDesignStm32F0;
        }

        /// <summary>
        /// Waits in two phases. First it reads the command word up to 100 times until it reads 0,
        /// meaning the processor has taken the command. Then it reads the status word up to 10000
        /// times until it reads 0, 1 or 2. It returns the last value read, so callers see 0 only on
        /// success. A busy status that outlasts the loop also comes back nonzero.
        /// </summary>
        private uint WaitCommandExecution()
        {
            // Wait for current command execution to complete
            uint readValue = 1;
            for (int i = 0; i < 100; ++i)
            {
                readValue = _api.MBReadMemory(MbRegister.MB_COMMAND_WORD);
                if (readValue == 0)
                    break;
            }
            // If the command was never taken, the command value itself is returned. Callers cannot
            // tell it apart from a status code, but any nonzero value counts as failure.
            if (readValue != 0)
            {
                Logger.Info(" !!! WaitCommandExecution - MB did not reset the CMD:{0:X} !!! ", readValue);
                return readValue;
            }

            // Wait for new command execution to complete
            for (int i = 0; i < 10000; ++i)
            {
                readValue = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (readValue == 0 || readValue == 1 || readValue == 2) break;

                // The first 101 polls run back to back; after that each poll sleeps about 1 ms.
                if (i > 100)
                    System.Threading.Thread.Sleep(1);
            }

            return readValue;
        }

        public uint SwitchJtagToSwd()
        {
            // The literal 0x10 has the same value as MbCommands.SWD_INIT. The raw result of the
            // wait is returned, so 0 means success.
            _api.MBWriteMemory(0x00000010, MbRegister.MB_COMMAND_WORD);
            return WaitCommandExecution();
        }

        /// <summary>
        /// Sends the clock count in PARAM_A and the microsecond delay in PARAM_B, and returns the
        /// raw status (0 on success).
        /// </summary>
        public uint SWD_Delay(uint clocks, uint usDelay)
        {
            _api.MBWriteMemory(clocks, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(usDelay, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(MbCommands.SWD_DELAY, MbRegister.MB_COMMAND_WORD);
            return WaitCommandExecution();
        }

        /// <summary>
        /// MB_DATA is read whatever the status, so pReadData32 is overwritten even when the call
        /// fails. The return value is true when the status is nonzero.
        /// </summary>
        public bool SWD_Read32(uint reqPacket, ref uint pReadData32, bool debug = false)
        {
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(MbCommands.SWD_READ, MbRegister.MB_COMMAND_WORD);

            var result = WaitCommandExecution();
            pReadData32 = _api.MBReadMemory(MbRegister.MB_DATA);

            if(debug)
                Logger.Info("SWD_Read32 - Status:{0:X} - Send CMD:0x{1:X8} - Return Value:{2:X8} ", result, reqPacket, pReadData32);


            return result != 0;
        }

        /// <summary>
        /// The wait result is ignored here; only the masked comparison decides. Example: read
        /// 0x12345678, mask 0x0000FF00, expected 0x00005600 gives 0x5600 on both sides, so the
        /// result is false (match).
        /// </summary>
        public bool SWD_Compare32(uint reqPacket, uint pCompareData32, uint pCompareMask32)
        {
            uint pReadData32 = 0;
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(MbCommands.SWD_READ, MbRegister.MB_COMMAND_WORD);
            
            // Wait for SWD-DP to process the request
            WaitCommandExecution();

            // Get result and extract
            pReadData32 = _api.MBReadMemory(MbRegister.MB_DATA);

           return ((pReadData32 & pCompareMask32) != (pCompareData32 & pCompareMask32));
        }

        /// <summary>
        /// Sends the request in PARAM_A and the data word in PARAM_B. Returns true if the status is
        /// not 0.
        /// </summary>
        public bool SWD_Write32(uint reqPacket, uint dataPacket)
        {
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(dataPacket, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(MbCommands.SWD_WRITE, MbRegister.MB_COMMAND_WORD);

            // Wait for SWD-DP to process the request
            return (WaitCommandExecution() != 0);
        }

        /// <summary>
        /// Has its own wait loop: up to 100 status polls with 1 ms sleeps, stopping only on 0. The
        /// command word is not checked. After the loop it copies the staging area into buffer no
        /// matter what the status is. Bytes are copied in whole words, so buffer needs room for
        /// length rounded up to a multiple of 4 from offset on. For example, length 6 writes 8
        /// bytes.
        /// </summary>
        public bool SWD_ReadBlock(uint reqPacket, byte[] buffer, uint offset, uint length)
        {
            uint readValue = 1;
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(_mbBufferAddress, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MbCommands.SWD_READ_BLK, MbRegister.MB_COMMAND_WORD);

            // Wait for block read to complete
            for (int i = 0; i < 100; ++i)
            {
                readValue = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (readValue == 0) break;
                System.Threading.Thread.Sleep(1);
            }
            // The status is kept here because readValue is reused for the data words below.
            uint status = readValue;

            // Need to read the result from uP 4 bytes at a time, handle little endian coming back as a word
            for (uint i = 0; i < length; i += 4)
            {
                // Each word is split with its lowest byte first. For example, 0x44332211 is stored
                // as 11 22 33 44.
                readValue = _api.MBReadMemory(_mbBufferAddress + i);
                buffer[offset + i] = (byte) (readValue);
                buffer[offset + i + 1] = (byte) (readValue >> 8);
                buffer[offset + i + 2] = (byte) (readValue >> 16);
                buffer[offset + i + 3] = (byte) (readValue >> 24);
            }

            // The status of the block read decides the result, not the data that was read.
            return status != 0;
        }

        /// <summary>
        /// Fail is set when the status reports 1 within the polling window, or is still busy after
        /// it.
        /// </summary>
        public MbApiResponse SWD_VerifyBlock(uint reqPacket, byte[] buffer, uint offset, uint length)
        {
            // Stages the expected data in processor memory and then issues SWD_COMPARE_BLK. The
            // processor does the compare and reports the first mismatch. As with reads, buffer is
            // consumed in whole words, so it must hold length rounded up to 4 bytes.
            MbApiResponse result = new MbApiResponse();

            uint readValue = 1;
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(_mbBufferAddress, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);

            // Need to write block data to uP 4 bytes at a time
            uint j = 0;
            // j moves on one byte at a time, so after four steps _mbBufferAddress + j - 4 is the
            // start of the word just built. For example, the first word goes to 0x100 with j equal
            // to 4.
            while (j < length)
            {
                readValue = buffer[offset + j];
                ++j;
                readValue += (uint)buffer[offset + j] << 8;
                ++j;
                readValue += (uint)buffer[offset + j] << 16;
                ++j;
                readValue += (uint)buffer[offset + j] << 24;
                ++j;
                 _api.MBWriteMemory(readValue, _mbBufferAddress + j - 4);
            }

            // The command goes out only after the whole staging area is filled, because issuing it
            // starts the compare.
            _api.MBWriteMemory(MbCommands.SWD_COMPARE_BLK, MbRegister.MB_COMMAND_WORD);

            // Wait for block compare to complete
            for (int i = 0; i < 100; ++i)
            {
                readValue = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (readValue == 0) break;

                // Status 1 is read as a mismatch. PARAM_C, D and E then hold the actual value, the
                // expected value and the address.
                if (readValue == 1)
                {
                    // Compare failed to match
                    uint pReadData32 = _api.MBReadMemory(MbRegister.MB_PARAM_C);
                    uint pCompareData32 = _api.MBReadMemory(MbRegister.MB_PARAM_D);
                    uint address = _api.MBReadMemory(MbRegister.MB_PARAM_E);

                    result.ResponseString = $"Verify Fail - Expected:0x{pCompareData32:X8}, Actual:0x{pReadData32:X8}, Address:0x{address:X8}";
                    result.Fail = true;
                    break;
                }
                System.Threading.Thread.Sleep(1);
            }

            // A status still above 1 after the polling window means the compare did not finish.
            if (readValue > 1)
            {
                result.ResponseString = $"Verify TimeOut Fail - Value:0x{readValue:X}";
                result.Fail = true;
            }

            return result;
        }

        /// <summary>
        /// Only the address, length and command are written; there is no wait. Fail is always false
        /// here, and the real outcome has to be collected with SWD_WaitBlockDma.
        /// </summary>
        public MbApiResponse SWD_StartVerifyBlockDma(uint startAddress, uint length)
        {
            MbApiResponse result = new MbApiResponse()
            {
                Fail = false,
                ResponseString = "Verify operation in progress"
            };

            _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MbCommands.SWD_Verify_DMA, MbRegister.MB_COMMAND_WORD);

            // Immediate return - operation continues in background
            return result;
        }

        /// <summary>
        /// The CSW value goes in PARAM_A and the delay in PARAM_B. Like the verify start, it
        /// returns at once with Fail false.
        /// </summary>
        public MbApiResponse SWD_StartWriteBlockDma(uint startAddress, uint length,  uint cswValue, uint delayValue)
        {
            MbApiResponse result = new MbApiResponse()
            {
                Fail = false,
                ResponseString = "Write operation in progress"
            };

            _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(cswValue, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(delayValue, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(MbCommands.SWD_Write_DMA, MbRegister.MB_COMMAND_WORD);

            // Immediate return - operation continues in background
            return result;
        }

        /// <summary>
        /// Starts with Fail set to true, and only status 0 clears it. Polls up to 1000 times with
        /// 10 ms sleeps, about 10 s in all. Status 1 means a mismatch, reported from PARAM_C to
        /// PARAM_F.
        /// </summary>
        public MbApiResponse SWD_WaitBlockDma(uint startAddress, uint length)
        {
            uint readValue = 0;
            MbApiResponse result = new MbApiResponse() { Fail = true, ResponseString = "DMA Operation in Progress" };

            // Wait for block write to complete
            for (int i = 0; i < 1000; ++i)
            {
                readValue = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (readValue == 0)
                {
                    result.ResponseString = "pass";
                    result.Fail = false;
                    break;
                }
                if (readValue == 1)
                {
                    // Compare failed to match
                    uint pReadData32 = _api.MBReadMemory(MbRegister.MB_PARAM_C);
                    uint pCompareData32 = _api.MBReadMemory(MbRegister.MB_PARAM_D);
                    uint address = _api.MBReadMemory(MbRegister.MB_PARAM_E);
                    uint mask = _api.MBReadMemory(MbRegister.MB_PARAM_F);

                    result.ResponseString = $"DMA Operation Fail - Expected:0x{pCompareData32:X8}, Actual:0x{pReadData32:X8}, Address:0x{address:X8}, Mask:0x{mask:X8}";
                    result.Fail = true;
                    break;
                }
                System.Threading.Thread.Sleep(10);
            }

            // If the loop ran out with the status still above 1, the same four detail registers
            // are read and the result is reported as a timeout.
            if (readValue > 1)
            {
                // Compare failed to match
                uint pReadData32 = _api.MBReadMemory(MbRegister.MB_PARAM_C);
                uint pCompareData32 = _api.MBReadMemory(MbRegister.MB_PARAM_D);
                uint address = _api.MBReadMemory(MbRegister.MB_PARAM_E);
                uint mask = _api.MBReadMemory(MbRegister.MB_PARAM_F);

                result.ResponseString = $"Verify TimeOut Fail - Expected:0x{pCompareData32:X8}, Actual:0x{pReadData32:X8}, Address:0x{address:X8}, Mask:0x{mask:X}";
                result.Fail = true;
            }

            return result;
        }

        /// <summary>
        /// Configures the read and issues SWD_Read_DMA. It then starts the host-side transfer into
        /// data and polls status up to 2000 times with 1 ms sleeps, logging every poll. Status 1
        /// means a read failure; a status above 1 after the loop means a timeout.
        /// </summary>
        public MbApiResponse SWD_ReadBlockDma(uint startAddress, int length,byte[] data)
        {

            uint readValue = 0;
            Logger.Info("SWD_ReadBlockDma - Start Address:{0:X} - Length :0x{1:X} ", startAddress, length);
            MbApiResponse result = new MbApiResponse() { Fail = false, ResponseString = "Read operation in progress" };
            _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS);
            // length is an int here and is cast to uint for the register, so a negative value
            // becomes a large count.
            _api.MBWriteMemory((uint)length, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MbCommands.SWD_Read_DMA, MbRegister.MB_COMMAND_WORD);
            

           // The command is written before the host transfer is started, and status polling begins
           // only after this call returns.
           _api.StartReadDmaTransfer(data,length);

   
            
            for (int i = 0; i < 2000; ++i)
            {
                readValue = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                Logger.Info("SWD_ReadBlockDma - Status Value: {0:X} ", readValue);
                if (readValue == 0)
                {
                    result.ResponseString = "pass";
                    result.Fail = false;
                    break;
                }
                if (readValue == 1)
                {
                    result.ResponseString = "Read Fail";
                    result.Fail = true;
                    break;
                }
                System.Threading.Thread.Sleep(1);
            }

            if (readValue > 1)
            {
                result.ResponseString = $"Read TimeOut Fail - Value:0x{readValue:X}";

                result.Fail = true;
            }
         
            Logger.Info("SWD_ReadBlockDma - Start Address:{0:X} - Length :0x{1:X} - Return from  ", startAddress, length);

            return result;
        }

        /// <summary>
        /// Same as SWD_WriteBlock, except that the command written is SWD_WRITE_BLK_DBL.
        /// </summary>
        public bool SWD_WriteBlockDouble(uint reqPacket, byte[] buffer, uint offset, uint length, uint progDelay)
        {
            return SWD_WriteBlockMethod(reqPacket, buffer, offset, length, progDelay, true);
        }

        public bool SWD_WriteBlock(uint reqPacket, byte[] buffer, uint offset, uint length, uint progDelay)
        {
            return SWD_WriteBlockMethod(reqPacket, buffer, offset, length, progDelay, false);
        }

        /// <summary>
        /// Sends the request in PARAM_A and the programming delay in PARAM_B, and stages the data
        /// at offset 12*1024 (0x3000). Data is written in whole words, so buffer must hold length
        /// rounded up to 4 bytes. After issuing the command it polls up to 1000 times with 10 ms
        /// sleeps. It returns true unless the status reached 0.
        /// </summary>
        private bool SWD_WriteBlockMethod(uint reqPacket, byte[] buffer, uint offset, uint length, uint progDelay, bool writeDouble)
        {
            uint readValue = 1;
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(progDelay, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(12*1024, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);

            // Need to write block data to uP 4 bytes at a time
            for (uint i = 0; i < length; i += 4)
            {
                readValue = buffer[offset + i];
                readValue += (uint) buffer[offset + i + 1] << 8;
                readValue += (uint) buffer[offset + i + 2] << 16;
                readValue += (uint) buffer[offset + i + 3] << 24;
                _api.MBWriteMemory(readValue, 12*1024 + i);
            }

            // writeDouble picks the command code. Everything else in the sequence is the same for
            // both variants.
            _api.MBWriteMemory(writeDouble ? MbCommands.SWD_WRITE_BLK_DBL : MbCommands.SWD_WRITE_BLK, MbRegister.MB_COMMAND_WORD);

            // Wait for block write to complete
            for (int i = 0; i < 1000; ++i)
            {
                readValue = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (readValue == 0) break;
                System.Threading.Thread.Sleep(10);
            }

            return readValue != 0;
        }

        /// <summary>
        /// Sends the address in PARAM_A, waits, and then reads MB_DATA even if the wait failed.
        /// debugLog is passed on to the register read. Returns true when the status is nonzero.
        /// </summary>
        public bool SWD_ReadMemSet(ref uint pReadData32, uint address, string str = "", bool debugLog = false)
        {
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(MbCommands.SWD_READ_MEMSET, MbRegister.MB_COMMAND_WORD);

            var result = WaitCommandExecution();
            pReadData32 = _api.MBReadMemory(MbRegister.MB_DATA, debugLog);

            return result != 0;
        }

        /// <summary>
        /// Sends the address in PARAM_A and the data in PARAM_B. Returns true if the status is not
        /// 0.
        /// </summary>
        public bool SWD_WriteMemSet(uint address, uint data)
        {
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(data, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(MbCommands.SWD_WRITE_MEMSET, MbRegister.MB_COMMAND_WORD);

            return (WaitCommandExecution() != 0);
        }

        /// <summary>
        /// The processor receives the expected value, mask and retry count in PARAM_B to PARAM_D. A
        /// nonzero status is logged and returns true before any comparison. Otherwise the result is
        /// the masked compare of MB_DATA against expected.
        /// </summary>
        public bool SWD_CompareMemSet(uint address, uint expected, uint mask, uint maxRetries = 0)
        {
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(expected, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(mask, MbRegister.MB_PARAM_C);
            _api.MBWriteMemory(maxRetries, MbRegister.MB_PARAM_D);
            _api.MBWriteMemory(MbCommands.SWD_COMPARE_MEMSET, MbRegister.MB_COMMAND_WORD);

            var result = WaitCommandExecution();

            var pReadData32 = _api.MBReadMemory(MbRegister.MB_DATA);

            if (result != 0)
            {
                Logger.Info(" Status:{0:X} - Compare MemSet - FAILED - Return Value:{1:X8} - Expected:0x{2:X8} - Mask:0x{3:X8}",
                    result, pReadData32, expected, mask);
                return true;
            }

            return (expected & mask) != (pReadData32 & mask);
        }

        /// <summary>
        /// Sends the address, core register and data in PARAM_A to PARAM_C. Polls up to 100 times
        /// with 1 ms sleeps, and returns true unless the status reached 0.
        /// </summary>
        public bool SWD_WriteCore(uint address, uint coreReg, uint data)
        {
            uint readValue = 1;
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(coreReg, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(data, MbRegister.MB_PARAM_C);
            _api.MBWriteMemory(MbCommands.SWD_WRITE_CORE, MbRegister.MB_COMMAND_WORD);

            // Wait for core write to complete
            for (int i = 0; i < 100; ++i)
            {
                readValue = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (readValue == 0) break;
                System.Threading.Thread.Sleep(1);
            }

            return readValue != 0;
        }

        /// <summary>
        /// The status loop only waits; the result comes solely from the masked compare of MB_DATA
        /// with expected. A timed-out command is therefore reported as a mismatch only if the stale
        /// MB_DATA differs.
        /// </summary>
        public bool SWD_CompareCore(uint address, uint coreReg, uint expected, uint mask, uint maxRetries = 0)
        {
            uint readValue = 1;
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(coreReg, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(expected, MbRegister.MB_PARAM_C);
            _api.MBWriteMemory(mask, MbRegister.MB_PARAM_D);
            _api.MBWriteMemory(maxRetries, MbRegister.MB_PARAM_E);
            _api.MBWriteMemory(MbCommands.SWD_COMPARE_CORE, MbRegister.MB_COMMAND_WORD);

            for (int i = 0; i < 100; ++i)
            {
                readValue = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (readValue == 0) break;
                System.Threading.Thread.Sleep(1);
            }

            var pReadData32 = _api.MBReadMemory(MbRegister.MB_DATA);

            return (expected & mask) != (pReadData32 & mask);
        }

        /// <summary>
        /// Byte offsets of the shared mailbox words, spaced 4 apart, from the status word at 0 to
        /// PARAM_F at 0x2C.
        /// </summary>
        public class MbRegister
        {
            public const uint MB_STATUS_WORD = 0x0000;
            public const uint MB_COMMAND_WORD = 0x0004;
            public const uint MB_DATA_LENGTH = 0x0008;
            public const uint MB_ADDRESS = 0x000C;
            public const uint MB_DATA = 0x0010;
            public const uint MB_SPEED_PARAM = 0x0014;
            public const uint MB_PARAM_A = 0x0018;
            public const uint MB_PARAM_B = 0x001C;
            public const uint MB_PARAM_C = 0x0020;
            public const uint MB_PARAM_D = 0x0024;
            public const uint MB_PARAM_E = 0x0028;
            public const uint MB_PARAM_F = 0x002C;
            public const uint HS_CODE1 = 0x120055AA;
            public const uint HS_CODE2 = 0x6700AA55;
        }

        /// <summary>
        /// Command codes written into MB_COMMAND_WORD to select the operation the processor runs.
        /// </summary>
        private class MbCommands
        {
            public const uint SWD_WRITE = 0x001;
            public const uint SWD_READ = 0x002;
            public const uint SWD_COMPARE = 0x003;
            public const uint SWD_WRITE_BLK = 0x004;
            public const uint SWD_READ_BLK = 0x005;
            public const uint SWD_COMPARE_BLK = 0x006;
            public const uint SWD_WRITE_MEMSET = 0x007;
            public const uint SWD_READ_MEMSET = 0x008;
            public const uint SWD_COMPARE_MEMSET = 0x009;
            public const uint SWD_WRITE_CORE = 0x00A;
            public const uint SWD_READ_CORE = 0x00B;
            public const uint SWD_COMPARE_CORE = 0x00C;
            public const uint SWD_WRITE_BLK_DBL = 0x00D;
            public const uint SWD_DELAY = 0x00E;
            public const uint SWD_INIT = 0x010;
            public const uint SWD_Verify_DMA = 0x20;
            public const uint SWD_Write_DMA = 0x21;
            public const uint SWD_Read_DMA = 0x22;
        }
    }
}
