/*
 * Programs the flash over SWD one slice at a time. BeginRange adds a flash unlock, PG and a 16-bit
 * access port to the shared range setup. For each slice, BeginWrite starts the target-side DMA
 * write, the host feeds the data, and EndWrite waits, checks FLASH_SR and moves the offset on.
 * EndRange restores 32-bit access and clears FLASH_CR before the shared teardown.
 */
using System;

using DataIO.Viper.DriverInterface.Driver;

namespace AlgoStm32F0
{
    using AlgoPhy;
    using AlgoSwd;

    /// <summary>
    /// Flash programming: the flash is unlocked and set to PG, and the host feeds the image to the
    /// DMA write started in BeginWrite, which programs it in half-words.
    /// </summary>
    [Serializable]
    public class AlgoStm32F0Write : AlgoStm32F0FlashOperation, IConsumeDataV3
    {
        public AlgoStm32F0Write(VhdlMB3_V03Api api, SwdStm32F0Parameters parameters, long pageSize)
            : base(api, parameters, pageSize)
        {
        }

        public string Name => "Program";
        public bool ModifiesDevice => true;

        /// <summary>
        /// 16-bit access with address increment, so each data transfer advances the target address
        /// by two bytes.
        /// </summary>
        private uint Csw16Bit => _parms.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_16BIT | SwdRegisterBits.SWD_AP_CSW_ADDRINC;

        public override void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // The shared setup runs first; it leaves the access port at 32 bits, which the 16-bit
            // switch below must then override.
            base.BeginRange(region, startSliceIndex);

            // Unlock the flash as the erase does: key pair into FLASH_KEYR, then LOCK must read clear.
            _parms.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_KEYR, Stm32FRegisterValues.FLASH_KEY1);
            _parms.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_KEYR, Stm32FRegisterValues.FLASH_KEY2);
            // A true result from this compare of LOCK against 0 is treated as a failed unlock.
            if (_parms.AlgoSwdDesignStm32F.SWD_CompareMemSet(Stm32FRegisters.FLASH_CR, 0, Stm32FRegisterValues.FLASH_CR_LOCK, 0))
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.ERROR_OPERATION_INTERNALCONTROLLER_ERROR,
                    " Failed to unlock the flash... ");
            }

            _parms.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR, Stm32FRegisterValues.FLASH_CR_PG);
            // The flash is programmed in half-words.
            _parms.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, Csw16Bit);
        }

        public void BeginWrite(IMultiSlice slice)
        {
            var ret = _parms.AlgoSwdDesignStm32F.SWD_StartWriteBlockDma(_startOffset, (uint)slice.Length, Csw16Bit, _parms.ProgDelay);
            if (ret.Fail)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.PROGRAM_MEMORY_FAILED, ret.ResponseString);
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            var ret = _parms.AlgoSwdDesignStm32F.SWD_WaitBlockDma(_startOffset, (uint)slice.Length);
            if (ret.Fail)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.PROGRAM_MEMORY_FAILED, ret.ResponseString);
            }

            // After the DMA, the FLASH_SR bits in FLASH_SR_MSK must read clear within the limit of
            // 10000, or the slice fails as a timeout.
            if (_parms.AlgoSwdDesignStm32F.SWD_CompareMemSet(Stm32FRegisters.FLASH_SR, 0, Stm32FRegisterValues.FLASH_SR_MSK, 10000))
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.PROGRAM_MEMORY_FAILED,
                    " Exceeded Program Main Array timeout ... ");
            }
            // The offset moves only after both checks pass; for example, a 2048-byte slice at
            // offset 0 puts the next one at 2048.
            _startOffset += (uint)slice.Length;

            ReloadWatchdog();
        }

        public override void EndRange(Int32[] rangeCrc)
        {
            _parms.AlgoSwdDesignStm32F.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _parms.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);
            _parms.AlgoSwdDesignStm32F.SWD_WriteMemSet(Stm32FRegisters.FLASH_CR, 0);
            base.EndRange(rangeCrc);
        }
    }
}
