namespace AlgoStm32F0
{
    /// <summary>
    /// The indexes that Init gives the memory regions.
    /// </summary>
    public static class RegionMappings
    {
        public const int FlashRegion = 0;
        public const int OptionBytesRegion = 1;
    }
}
