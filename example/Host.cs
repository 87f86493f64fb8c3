// The host's part of a job: what the programmer host does with the operations that a driver builds.
using System;
using System.Linq;
using AlgoPhy;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace Example
{
    /// <summary>
    /// One slice that spans the whole buffer; SliceOffset is left at 0.
    /// </summary>
    public class MultiSlice : IMultiSlice
    {
        public byte[] Data { get; set; }
        public long Length { get; set; }
        public long NumberOfSlices { get; set; }
        public long SliceOffset { get; set; }
    }

    /// <summary>
    /// Carries out the driver's queued operations against the programmer API and builds the data
    /// that each write, verify or blank check consumes.
    /// </summary>
    public class Host
    {
        private readonly AlgoStm32F0.AlgoStm32F0 _driver;
        private readonly VhdlMB3_V03Api _api;

        public Host(AlgoStm32F0.AlgoStm32F0 driver, VhdlMB3_V03Api api)
        {
            _driver = driver;
            _api = api;
        }

        /// <summary> The flash image; it is padded with the blank value to the region's size. </summary>
        public byte[] Image { get; set; } = new byte[0];

        public void Run(DriverOperation operation)
        {
            // A null RegionIds gives an empty list, so region operations then do nothing; ids
            // index the driver's MemoryRegions.
            var regions = (operation.RegionIds ?? new int[0]).Select(id => _driver.MemoryRegions[id]).ToList();
            switch (operation.Type)
            {
                case DriverOperationType.Run:
                case DriverOperationType.Erase:
                    operation.Operation.Run();
                    break;
                case DriverOperationType.RegionBlankCheck:
                    regions.ForEach(BlankCheck);
                    break;
                case DriverOperationType.RegionWrite:
                    // Program uses the region's first consumer that modifies the device, and
                    // verify uses the first one that does not.
                    regions.ForEach(r => Consume(r, r.Operations.OfType<IConsumeDataV3>().First(o => o.ModifiesDevice), RegionData(r)));
                    break;
                case DriverOperationType.RegionVerify:
                    regions.ForEach(r => Consume(r, r.Operations.OfType<IConsumeDataV3>().First(o => !o.ModifiesDevice), RegionData(r)));
                    break;
                case DriverOperationType.RegionEraseBlankCheck:
                    // The erase runs once, before every listed region is blank-checked.
                    _driver.EraseOperation.Run();
                    regions.ForEach(BlankCheck);
                    break;
                case DriverOperationType.RegionSequenceOperation:
                    foreach (var region in regions)
                    {
                        // Each region is programmed and then verified before the next region
                        // starts, by recursing with a one-region operation.
                        Run(new DriverOperation(DriverOperationType.RegionWrite, null, new[] { _driver.MemoryRegions.IndexOf(region) }));
                        Run(new DriverOperation(DriverOperationType.RegionVerify, null, new[] { _driver.MemoryRegions.IndexOf(region) }));
                    }
                    break;
            }
        }

        /// <summary>
        /// Reads a whole region as one slice from offset 0 and returns the buffer that the read
        /// filled.
        /// </summary>
        public byte[] Read(MemoryRegionV4 region)
        {
            var operation = region.Operations.OfType<IProduceDataV3>().First();
            var slice = Slice(new byte[region.Size], operation.SliceSize);
            operation.BeginRange(region, 0);
            operation.Read(slice);
            operation.EndRange(new int[0]);
            return slice.Data;
        }

        /// <summary> The data the host writes or verifies: the image padded with the blank value, or,
        /// for a region whose data the driver holds, each option value and its complement. </summary>
        public byte[] RegionData(MemoryRegionV4 region)
        {
            var data = Enumerable.Repeat(region.BlankValue, (int)region.Size).ToArray();
            // For a driver-bound region, each ImageSpecialFeatureInv property puts its value at
            // its address minus the region's map offset and its complement in the next byte; for
            // example, value 0xA5 gives bytes 0xA5, 0x5A.
            if (region.RegionFeature.TryGetValue("IsDataAlgoBound", out var bound) && bound == "true")
            {
                foreach (var property in region.GetType().GetProperties().Where(p => p.PropertyType == typeof(ImageSpecialFeatureInv)))
                {
                    var feature = (ImageSpecialFeatureInv)property.GetValue(region);
                    data[feature.Address - region.MemoryMapOffset] = feature.Value;
                    data[feature.Address - region.MemoryMapOffset + 1] = (byte)~feature.Value;
                }
            }
            else
            {
                // A longer image is cut to the region size; a shorter one leaves the blank fill
                // after it.
                Array.Copy(Image, data, Math.Min(Image.Length, data.Length));
            }
            return data;
        }

        private void BlankCheck(MemoryRegionV4 region)
        {
            var operation = region.BlankCheckOperation.First();
            // Byte i of the pattern is RepeatData[i % RepeatLength]; with a length of 4, bytes 4
            // to 7 repeat bytes 0 to 3.
            var pattern = Enumerable.Range(0, (int)region.Size).Select(i => operation.RepeatData[i % operation.RepeatLength]).ToArray();
            Consume(region, operation, pattern);
        }

        /// <summary>
        /// BeginWrite must start the target DMA before the data is fed, because the API drops a
        /// transfer when no write or verify DMA is waiting.
        /// </summary>
        private void Consume(MemoryRegionV4 region, IConsumeDataV3 operation, byte[] data)
        {
            var slice = Slice(data, operation.SliceSize);
            operation.BeginRange(region, 0);
            operation.BeginWrite(slice);
            _api.StartWriteDmaTransfer(data, data.Length);
            // EndWrite waits for the DMA and raises its failure, so a mismatch or program error
            // surfaces here.
            operation.EndWrite(slice);
            operation.EndRange(new int[0]);
        }

        private static MultiSlice Slice(byte[] data, long sliceSize)
        {
            // This is integer division: a 65536-byte buffer with 2048-byte slices counts 32, and a
            // remainder is not counted.
            return new MultiSlice { Data = data, Length = data.Length, NumberOfSlices = data.Length / sliceSize };
        }
    }
}
