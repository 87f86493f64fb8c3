using System.Threading;
using AlgoSwd;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using ViperExceptions;

namespace AlgoStm32F0
{
    [Serializable]
    public class AlgoStm32F0Erase : IRun
    {
        private readonly VhdlMB3_V03Api _api;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private SwdStm32F0Parameters _params;
        private AlgoStm32F0Data _swdStm32F0Data;

        public AlgoStm32F0Erase(VhdlMB3_V03Api api,
                                    SwdStm32F0Parameters parameter,
                                    AlgoStm32F0Data swdStm32F0Data)
        {
            _api = api;
            _params = parameter;
            _swdStm32F0Data = swdStm32F0Data;
        }

        /*
          Run() method has some USING STM32F0-specific characteristics:
            1. limited subset of SWD commands => No SWD_ReadMemMask() available
               No AP Memory Access Window => no optimization possible
            2. Step 1: conditional "Unlocking - FLASH_CR_LOCK" 
                       (without checking Flash Status Register)
            3. Step 2 when Option Bytes are selected: Unlock Option Byte Programming 
                       (NO "SetOptionByteReadProtection(False) as in STM32F'!)
            4. Step 3: Erase is done by use of "Clear-Then-Set" method since FLASH_CR_MER 
                       has the same address as FLASH_CR_OPTER
            5. In case of (OB): enabling STM32F-FLASH_CR config:
                 a. FLASH_CR_OPTWRE (only) BEFORE setting the OB-Address
                 b. FLASH_CR_OPTWRE and FLASH_CR_OPTPG bits AFTER when Writing OB-Contents
            5. Catch OB - BAD CONFIG (Level 2):  When device is locked due to bad Option Bytes it will reject
                 all connection attempts through SWD pins, so switch to using RESET.
        */
        public void Run()
        {
            // SWD_CompareMemSet is treated as returning true on mismatch, since every other call
            // here throws on true. A true result means the masked FLASH_OBR is not the blank
            // value, so read protection is active.
            var isReadProtected = _params.AlgoSwdDesignStm32F.SWD_CompareMemSet
                                            (Stm32FRegisters.FLASH_OBR,
                                             Stm32FRegisterValues.FLASH_OBR_BLANK_VAL,
                                             Stm32FRegisterValues.FLASH_OBR_RDPRT1,
                                             0);

            // A true result means at least one masked write-protection bit differs from the blank
            // state.
            var isWriteProtected = _params.AlgoSwdDesignStm32F.SWD_CompareMemSet
                                            (Stm32FRegisters.FLASH_WRPR,
                                             Stm32FRegisterValues.BLANKSTATE,
                                             Stm32FRegisterValues.FLASH_WRPR_MSK,
                                             0);

            // The option-byte path runs if either protection is active. It ends with a reset and a
            // fresh SWD connection.
            if (isReadProtected || isWriteProtected)
            {
                // Register accesses below use 32-bit AP transfers. The option-byte write further
                // down switches to 16-bit and back.
                _params.AlgoSwdDesignStm32F.SWD_Write32((SwdCommand.SWD_AP_CSW_WR),
                               (_params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT));

                // Each key pair must be written in this order, back to back. FLASH_KEYR unlocks
                // FLASH_CR, and FLASH_OPTKEYR then enables option-byte write.
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_KEYR, Stm32FRegisterValues.FLASH_KEY1);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_KEYR, Stm32FRegisterValues.FLASH_KEY2);

                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_OPTKEYR, Stm32FRegisterValues.FLASH_KEY1);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_OPTKEYR, Stm32FRegisterValues.FLASH_KEY2);

                // 2: Unlocked since is OPTWRE bit enabled
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet
                        (Stm32FRegisters.FLASH_CR, Stm32FRegisterValues.FLASH_CR_OPTWRE,
                            Stm32FRegisterValues.FLASH_CR_UNLOCKED_MSK, 0))
                {
                    // The check must run after both key sequences. Any write to FLASH_CR before
                    // this point would hit a locked register.
                    throw new ViperException(ErrorCodes.ERROR_OPERATION_INTERNALCONTROLLER_ERROR, 
                        " Option Erase: Failed to unlock the flash... ");
                }
                
                // 3:
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR, 
                        Stm32FRegisterValues.FLASH_CR_OPTWRE | Stm32FRegisterValues.FLASH_CR_OPTER);
                
                // 4:
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR, 
                        Stm32FRegisterValues.FLASH_CR_OPTWRE | Stm32FRegisterValues.FLASH_CR_OPTER 
                        | Stm32FRegisterValues.FLASH_CR_START);
                
                // Short pause before polling so the erase started above has begun before FLASH_SR
                // is sampled.
                Thread.Sleep(10);

                // 5:
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet
                        (Stm32FRegisters.FLASH_SR, 0, Stm32FRegisterValues.FLASH_SR_MSK, 10000))
                {
                    // The last argument is 10000 for busy waits after an erase or program. The
                    // single-shot register checks use 0.
                    throw new ViperException(ErrorCodes.ERROR_OPERATION_INTERNALCONTROLLER_ERROR, " Exceeded Erase Option Bytes timeout ... ");
                }

                // Extra settling time after the option-byte erase, before programming starts.
                Thread.Sleep(100);

                // 7: Programming Option Bytes (also used when disabling Read Protection) 
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR, 
                                Stm32FRegisterValues.FLASH_CR_OPTWRE);

                // OPTWRE is set alone first, then OPTPG is added, following step 5a/5b in the
                // header.
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR, 
                                Stm32FRegisterValues.FLASH_CR_OPTWRE | Stm32FRegisterValues.FLASH_CR_OPTPG);

                // Option bytes are programmed as half-words, so the AP access size must be 16-bit
                // for this one write.
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, 
                                (_params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_16BIT));   // drop "_32BIT" 

                // Writing desired option byte: OB-Name / Cfg-Value
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(_params.OptionBytesStartAddress, 
                                                            0x55AA55AA);

                // Wait for the half-word programming to complete before restoring 32-bit access
                // and checking the status.
                Thread.Sleep(100);

                // This is restored before polling FLASH_SR, because every later access expects
                // 32-bit transfers.
                _params.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, 
                                (_params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT));

                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet
                        (Stm32FRegisters.FLASH_SR, 0, Stm32FRegisterValues.FLASH_SR_MSK, 10000))
                {
                    // This error fires only if the status bits fail to clear within the wait.
                    throw new ViperException(ErrorCodes.ERROR_OPERATION_INTERNALCONTROLLER_ERROR,
                                " Failed to write: UNPROTECTED - Level 0 into Option Bytes ");
                }

                // Clears OPTPG/OPTWRE so the option-byte load below is the only bit set in
                // FLASH_CR.
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR, 0);

                // Launching option byte loading
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR, 
                                Stm32FRegisterValues.FLASH_CR_OBL_LAUNCH);

                // The option-byte load and the pin reset restart the chip and drop the debug
                // connection. Step 5 of the header describes the reason.
                _api.SetPin("EX5", false); 	    // Use RESET to restart the device

                // Gives the chip time to come out of reset before SWD is reconnected.
                Thread.Sleep(10);

                // Restart SWD 
                if (_swdStm32F0Data.ConnectSwd())
                {
                    // ConnectSwd and EnterDebugMode report failure by returning true.
                    throw new ViperException(ErrorCodes.ERROR_DEVICE_READERROR, " Error in ConnectSwd() ");
                }
                if (_swdStm32F0Data.EnterDebugMode())
                {
                    throw new ViperException(ErrorCodes.ERROR_DEVICE_READERROR, " Error in EnterDebugMode() ");
                }
            }

            // Mass erase runs only when read protection was found inactive. If it was active, only
            // the option-byte path runs in this call.
            if (!isReadProtected)
            {
                // FLASH_CR is locked again after the restart, so it must be unlocked here too.
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_KEYR, Stm32FRegisterValues.FLASH_KEY1);
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_KEYR, Stm32FRegisterValues.FLASH_KEY2);

                // Checking Flash Control Register - 0
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet
                        (Stm32FRegisters.FLASH_CR, 0,
                         Stm32FRegisterValues.FLASH_CR_LOCK, 0))
                {
                    throw new ViperException(ErrorCodes.ERROR_OPERATION_INTERNALCONTROLLER_ERROR, " Failed to unlock the flash... ");
                }

                // step 3: Erasing All F0 Device Main Flash Memory Pages 
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR, 
                                                            Stm32FRegisterValues.FLASH_CR_MER);

                // MER is written alone first and START is added in a second write
                // ("Clear-Then-Set"). This keeps MER set before START, because MER shares its
                // address with OPTER.
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR, 
                            Stm32FRegisterValues.FLASH_CR_MER | Stm32FRegisterValues.FLASH_CR_START);
                

                // Short pause so BSY is set before polling begins.
                Thread.Sleep(10);

                // step 4: Monitoring the BSYbit using the StatusRegister with a Timeout
                if (_params.AlgoSwdDesignStm32F.SWD_CompareMemSet
                        (Stm32FRegisters.FLASH_SR, 0,
                         Stm32FRegisterValues.FLASH_SR_MSK, 10000))
                {
                    throw new ViperException(ErrorCodes.ERROR_OPERATION_INTERNALCONTROLLER_ERROR, " Exceeded Erase Main Array timeout ... ");
                }

                // Clears MER so the flash controller is left idle. No lock is set here.
                _params.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR, 0); // Flash Operations Completed
            }
        }

        //-------------------------------------------------------public API     

        /// <summary> Validate the operation according to the machine configuration. </summary>
        /// <param name="errors">List of validation errors, if any.</param>
        /// <returns>True if no validation errors encountered.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Always reports valid. No configuration is checked.
            return true;
        }

        public bool Optional { get { return false; } }
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public string Name { get { return "Chip Erase"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }

        /// <summary> Test the operation according to the machine configuration. </summary>
        /// <returns>True if no failure encountered.</returns>
        /// <remarks>This is a stub; implement if your algorithm supports production test.</remarks>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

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

        private bool _enabled = true;

    }
}
