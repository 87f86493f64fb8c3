/*
 * Addresses and bit values that the flash operations read and write over SWD: the flash interface
 * registers, the MCU ID, flash size and unique ID words, and the watchdog key register.
 */
namespace AlgoStm32F0
{
    /// <summary>
    /// STM32F0 register addresses: flash interface, debug MCU ID, flash size, unique ID, IWDG.
    /// </summary>
    public static class Stm32FRegisters
    {
        /// <summary>
        /// The two FLASH_KEY values are written here in order, KEY1 then KEY2, to clear LOCK in
        /// FLASH_CR.
        /// </summary>
        public const uint FLASH_KEYR = 0x40022004;
        public const uint FLASH_OPTKEYR = 0x40022008;
        public const uint FLASH_SR = 0x4002200C;
        public const uint FLASH_CR = 0x40022010;
        public const uint FLASH_OBR = 0x4002201C;
        public const uint FLASH_WRPR = 0x40022020;
        public const uint STM32_DBGMCU_BASE_MCU_ID = 0x40015800;
        public const uint STM_F0_FLASHSIZE_BASE = 0x1FFFF7CC;
        public const uint STM32_F0_DEV_UNIQUE_IDR_1 = 0x1FFFF7AC;
        public const uint STM32_F0_DEV_UNIQUE_IDR_2 = 0x1FFFF7B0;
        public const uint STM32_F0_DEV_UNIQUE_IDR_3 = 0x1FFFF7B4;
        public const uint IWDG_KR = 0x40003000;
    }

    /// <summary>
    /// STM32F0 register values: flash keys, FLASH_CR and FLASH_SR bits, blank states, IWDG key.
    /// </summary>
    public static class Stm32FRegisterValues
    {
        public const uint FLASH_KEY1 = 0x45670123;
        public const uint FLASH_KEY2 = 0xCDEF89AB;
        /// <summary>
        /// PG must be set in FLASH_CR for the half-word writes that program the flash.
        /// </summary>
        public const uint FLASH_CR_PG = 0x1;
        public const uint FLASH_CR_MER = 0x4;
        public const uint FLASH_CR_OPTPG = 0x10;
        public const uint FLASH_CR_OPTER = 0x20;
        public const uint FLASH_CR_START = 0x40;
        public const uint FLASH_CR_LOCK = 0x80;
        public const uint FLASH_CR_OPTWRE = 0x200;
        public const uint FLASH_CR_UNLOCKED_MSK = FLASH_CR_OPTWRE;
        public const uint FLASH_CR_OBL_LAUNCH = 0x2000;
        /// <summary>
        /// EndWrite compares FLASH_SR under this mask with 0, so every bit in it must read clear
        /// after a slice.
        /// </summary>
        public const uint FLASH_SR_MSK = 0x15;
        public const uint FLASH_OBR_RDPRT1 = 0x2;
        public const uint FLASH_OBR_BLANK_VAL = 0xFFFFFF00;
        public const uint FLASH_WRPR_MSK = 0xFFFFFFFF;
        public const uint BLANKSTATE = 0xFFFFFFFF;
        /// <summary>
        /// Written to IWDG_KR after each slice when IWDGon is set.
        /// </summary>
        public const uint IWDG_KR_KEY_RELOAD = 0xAAAA;
    }
}
