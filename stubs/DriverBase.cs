// Stand-in for the host SDK's driver base types: a memory region with its geometry and operations,
// and an option-byte setting that the host writes with its complement.
using System.Collections.Generic;
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.DriverBase.Driver
{
    public class MemoryRegionV4 : IMemoryRegion
    {
        public MemoryRegionV4(string name, long numberOfBlocks, long blockSize, long firstBlock, byte blankValue,
            long physicalSize, bool isVolatile, long memoryMapOffset, IDictionary<string, string> regionFeature)
        {
            Name = name;
            Size = numberOfBlocks * blockSize;
            BlankValue = blankValue;
            SliceSizeBytes = physicalSize;
            MemoryMapOffset = memoryMapOffset;
            RegionFeature = regionFeature;
        }

        public string Name { get; }
        public long Size { get; }
        public byte BlankValue { get; }
        public long SliceSizeBytes { get; }
        public long MemoryMapOffset { get; }
        public IDictionary<string, string> RegionFeature { get; }
        public List<IRepeatDataV3> BlankCheckOperation { get; } = new List<IRepeatDataV3>();
        public List<IOperation> Operations { get; } = new List<IOperation>();
    }

    public class ImageSpecialFeatureInv
    {
        public ImageSpecialFeatureInv(byte value, long address, int length)
        {
            Value = value;
            Address = address;
            Length = length;
        }

        public byte Value { get; set; }
        public long Address { get; }
        public int Length { get; }
    }
}
