/*
 * Drives the driver's jobs through a Host over a VhdlMB3_V03Api and checks their results and error
 * codes. Each test builds a fresh driver, API and host in the private constructor and powers up.
 * It then runs an id check, a whole job from the driver's operation queue, a single region
 * operation, or a slice-by-slice range through the helpers. Failures are asserted as a
 * ViperException carrying the expected error code.
 */
using System;
using System.Linq;
using AlgoFoundation;
using AlgoPhy;
using AlgoStm32F0;
using AlgoStm32F0.AlgoStm32F0x0;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using Example;
using ViperExceptions;
using Xunit;

namespace Tests
{
    /// <summary> Each job through a driver as the host joins it, on the programmer-with-chip stand-in. </summary>
    public class JobTests
    {
        private static readonly uint[] UniqueId = { 0x11223344, 0x55667788, 0x99AABBCC };
        /// <summary>
        /// Option bytes that make the chip report ChipIsReadProtected on a flash blank check.
        /// </summary>
        private static readonly byte[] Protected = { 0xBB, 0x44, 0xFF, 0, 0xFF, 0, 0xFF, 0, 0xFF, 0, 0xFF, 0, 0xFF, 0, 0xFF, 0 };

        private readonly AlgoStm32F0.AlgoStm32F0 _driver;
        private readonly VhdlMB3_V03Api _api;
        private readonly Host _host;

        public JobTests()
            : this(false)
        {
        }

        /// <summary>
        /// A devId of 0 means the driver's own McuId. The API is attached to the driver before
        /// Init, and the Host is built from both.
        /// </summary>
        private JobTests(bool x0, ushort devId = 0, ushort revId = 0x1000, byte[] optionBytes = null)
        {
            _driver = x0 ? new AlgoStm32F0X0() : new AlgoStm32F0.AlgoStm32F0();
            _api = new VhdlMB3_V03Api(devId == 0 ? (ushort)_driver.McuId : devId, revId, _driver.McuFlashSize, UniqueId, optionBytes);
            _driver.FpgaApi = _api;
            _driver.Init();
            _host = new Host(_driver, _api);
        }

        private MemoryRegionV4 Flash => _driver.MemoryRegions[RegionMappings.FlashRegion];
        private MemoryRegionV4 Options => _driver.MemoryRegions[RegionMappings.OptionBytesRegion];
        private IRun IdCheck => _driver.PreRegionOperations[0];

        private JobTests PoweredUp()
        {
            _driver.PowerUp.Run();
            return this;
        }

        /// <summary>
        /// Sets the erase/blank-check mode plus program-verify, asks the driver for the job-file
        /// queue over the given regions and runs each operation through the host in order.
        /// </summary>
        private void Job(JobBceProcessEraseBlankCheck bce, params int[] regions)
        {
            _driver.JobBceProcessEnum = bce;
            _driver.JobProcessEnum = JobProcessProgramVerify.ProgramVerify;
            foreach (var operation in _driver.ConstructOperationQueue(ExecutionFlowType.JobFileProcessing, regions))
                _host.Run(operation);
        }

        private void Run(DriverOperationType type, int region)
        {
            _host.Run(new DriverOperation(type, null, new[] { region }));
        }

        /// <summary> The host's part of a flash operation, fed one page-sized slice at a time. </summary>
        private void BySlices(IConsumeDataV3 operation, byte[] data)
        {
            // Data length must be a multiple of SliceSize, or the range below runs past the end
            // and throws; 0x1000 bytes in 0x800-byte slices make two passes.
            operation.BeginRange(Flash, 0);
            for (var offset = 0; offset < data.Length; offset += (int)operation.SliceSize)
            {
                var slice = new MultiSlice { Data = data[offset..(offset + (int)operation.SliceSize)], Length = operation.SliceSize, NumberOfSlices = 1 };
                operation.BeginWrite(slice);
                _api.StartWriteDmaTransfer(slice.Data, (int)slice.Length);
                operation.EndWrite(slice);
            }
            operation.EndRange(new int[0]);
        }

        private static void Fails(ErrorCodes code, Action action)
        {
            // Assert.Throws matches the exact type, so a subclass of ViperException would not
            // pass.
            Assert.Equal(code, Assert.Throws<ViperException>(action).ErrorCode);
        }

        private static byte[] Pages(int count, int pageSize)
        {
            // Byte i is i plus 0x21 times its page number, truncated: with pageSize 0x800, i=0x801
            // gives 0x822, stored as 0x22.
            return Enumerable.Range(0, count * pageSize).Select(i => (byte)(i / pageSize * 0x21 + i)).ToArray();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void IdCheckReadsTheUniqueIdThatDeviceInfoShows(bool x0)
        {
            var job = new JobTests(x0).PoweredUp();

            job.IdCheck.Run();

            Assert.Equal(UniqueId, new[] { job._driver.UniqueOne, job._driver.UniqueTwo, job._driver.UniqueThree });
            // Each word appears byte by byte from the low end, so 0x11223344 shows as 44 33 22 11.
            Assert.Equal("{\"Version\":1,\"Details\":{\"UniqueID\":\" 44 33 22 11 88 77 66 55 CC BB AA 99\"}}",
                job._driver.CollectDeviceInfo());
        }

        [Fact]
        public void IdCheckRefusesAnotherChipOrOneThatDoesNotAnswer()
        {
            Fails(ErrorCodes.ERROR_DEVICE_WRONG_ID, () => new JobTests(false, devId: 0x444).PoweredUp().IdCheck.Run());

            var otherRevision = new JobTests(false, revId: 0x2000).PoweredUp();
            // This first run passes; enabling the revision check with reference 0x1000 against
            // revision 0x2000 then fails.
            otherRevision.IdCheck.Run();
            ((AlgoStm32F0IdCheck)otherRevision.IdCheck).CheckRevId = true;
            ((AlgoStm32F0IdCheck)otherRevision.IdCheck).McuRefId = 0x1000;
            Fails(ErrorCodes.ERROR_DEVICE_WRONG_ID, otherRevision.IdCheck.Run);

            // Without PoweredUp the chip does not answer, giving a read error rather than a wrong
            // id.
            Fails(ErrorCodes.ERROR_DEVICE_READERROR, new JobTests(false).IdCheck.Run);
        }

        [Fact]
        public void EraseLeavesAProgrammedChipBlank()
        {
            PoweredUp();
            _host.Image = Pages(3, 0x800);
            // The job also programs the image, so a blank check after it fails.
            Job(JobBceProcessEraseBlankCheck.EraseOnly, RegionMappings.FlashRegion);
            Fails(ErrorCodes.BlankCheckFailed, () => Run(DriverOperationType.RegionBlankCheck, RegionMappings.FlashRegion));

            // With no region list, this job must still leave every flash byte at 0xFF.
            Job(JobBceProcessEraseBlankCheck.EraseBlankCheck);

            Assert.All(_host.Read(Flash), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void EraseUnprotectsAReadProtectedChip()
        {
            var job = new JobTests(false, optionBytes: (byte[])Protected.Clone()).PoweredUp();
            job.IdCheck.Run();
            Fails(ErrorCodes.ChipIsReadProtected, () => job.Run(DriverOperationType.RegionBlankCheck, RegionMappings.FlashRegion));

            // The erase alone clears protection: options read 0xAA, 0x55 and fourteen 0xFF, and
            // the blank check then passes.
            job._driver.EraseOperation.Run();

            Assert.Equal(new byte[] { 0xAA, 0x55 }.Concat(Enumerable.Repeat((byte)0xFF, 14)), job._host.Read(job.Options));
            job.Run(DriverOperationType.RegionBlankCheck, RegionMappings.FlashRegion);
        }

        [Fact]
        public void FlashProgramVerifiesAndReadsBackTheImage()
        {
            PoweredUp();
            _host.Image = Pages(5, 0x800);

            Job(JobBceProcessEraseBlankCheck.EraseBlankCheck, RegionMappings.FlashRegion);

            Assert.Equal(_host.RegionData(Flash), _host.Read(Flash));
            // From offset 0x400 the old image held 0x00 and this one 0x21, so verify fails.
            _host.Image = Pages(5, 0x400);
            Fails(ErrorCodes.VERIFY_FAILED, () => Run(DriverOperationType.RegionVerify, RegionMappings.FlashRegion));
        }

        [Fact]
        public void EachSliceOfARangeWorksOnItsOwnPage()
        {
            PoweredUp();
            Job(JobBceProcessEraseBlankCheck.EraseOnly);
            // First page erased, second patterned, so each slice's page can be told apart.
            var image = Enumerable.Repeat((byte)0xFF, 0x800).Concat(Pages(1, 0x800)).ToArray();

            BySlices(Flash.Operations.OfType<AlgoStm32F0Write>().Single(), image);
            BySlices(Flash.Operations.OfType<AlgoStm32F0Verify>().Single(), image);
            var read = Flash.Operations.OfType<AlgoStm32F0Read>().Single();
            var pages = new[] { new byte[0x800], new byte[0x800] };
            read.BeginRange(Flash, 0);
            foreach (var page in pages)
                read.Read(new MultiSlice { Data = page, Length = page.Length, NumberOfSlices = 1 });
            Assert.Equal(image, pages[0].Concat(pages[1]));

            // Blank-checking both pages fails because the second was programmed.
            Fails(ErrorCodes.BlankCheckFailed, () => BySlices(Flash.BlankCheckOperation.Single(), Enumerable.Repeat((byte)0xFF, 0x1000).ToArray()));
        }

        [Theory]
        [InlineData(false, ErrorCodes.OptionByteVerifyError)]
        [InlineData(true, ErrorCodes.VERIFY_FAILED)]
        public void OptionBytesProgramVerifyAndReadBack(bool x0, ErrorCodes verifyError)
        {
            var job = new JobTests(x0).PoweredUp();
            // Option settings found by reflection, leaving out the one at 0x1FFFF800; the X0 part
            // has five, the other seven.
            var settings = job.Options.GetType().GetProperties().Where(p => p.PropertyType == typeof(ImageSpecialFeatureInv))
                .Select(p => (ImageSpecialFeatureInv)p.GetValue(job.Options)).Where(f => f.Address != 0x1FFFF800).ToList();
            Assert.Equal(x0 ? 5 : 7, settings.Count);
            for (var i = 0; i < settings.Count; i++)
                settings[i].Value = (byte)(0x10 * i + 3);

            job.Job(JobBceProcessEraseBlankCheck.EraseBlankCheck, RegionMappings.OptionBytesRegion);

            var read = job._host.Read(job.Options);
            Assert.Equal(job._host.RegionData(job.Options), read);
            // The first setting, 0x10*0+3 = 0x03, reads back at offset 2 with its complement 0xFC
            // at offset 3.
            Assert.Equal(new byte[] { 0xAA, 0x55, 0x03, 0xFC }, read.Take(4));
            settings[1].Value = 0x77;
            // Changing a setting after programming fails verify, with a code that depends on the
            // part.
            Fails(verifyError, () => job.Run(DriverOperationType.RegionVerify, RegionMappings.OptionBytesRegion));
        }
    }
}
