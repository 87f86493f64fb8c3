/*
 * Checks the two STM32F0 drivers, AlgoStm32F0 and AlgoStm32F0X0. It covers the flash and
 * option-byte regions each driver builds in Init, the operation queues that
 * ConstructOperationQueue returns for each execution flow and job setting, and Validate before and
 * after an option-byte value is changed. Every test calls Init before anything else. Queue sets
 * both job enums on the driver before it builds a queue. Describe and Expect turn the actual and
 * expected queues into the same text, so one assertion compares order, types and region lists
 * together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoFoundation;
using AlgoStm32F0;
using AlgoStm32F0.AlgoStm32F0x0;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using Xunit;
using Op = DataIO.Viper.DriverInterface.Driver.DriverOperationType;

namespace Tests
{
    public class DriverTests
    {
        /// <summary>
        /// Row false is the base driver, with 64 pages of 0x800 bytes (131072 bytes of flash) and a
        /// 16-byte four-WRP option region. Row true is the F0x0 driver, with 32 pages of 1024 bytes
        /// (32768 bytes) and a 12-byte two-WRP option region.
        /// </summary>
        [Theory]
        [InlineData(false, 64 * 0x800, 0x800, typeof(AlgoStm32F0OptionBytes4Wrp), 16)]
        [InlineData(true, 32 * 1024, 1024, typeof(AlgoStm32F0OptionBytes2Wrp), 12)]
        public void InitGivesFlashAndOptionByteRegions(bool x0, long flashSize, long pageSize, Type optionType, long optionSize)
        {
            // Both branches are typed as the base driver, so the F0x0 driver is used through the
            // base type here and in Queue.
            var driver = x0 ? new AlgoStm32F0X0() : new AlgoStm32F0.AlgoStm32F0();
            driver.Init();

            Assert.Equal(2, driver.MemoryRegions.Count);
            var flash = driver.MemoryRegions[RegionMappings.FlashRegion];
            // The L suffix and the byte cast give the expected tuple the same element types as the
            // region's properties, so the two tuples compare value by value.
            Assert.Equal((flashSize, pageSize, 0x08000000L, (byte)0xFF), (flash.Size, flash.SliceSizeBytes, flash.MemoryMapOffset, flash.BlankValue));
            Assert.IsType<AlgoStm32F0BlankCheck>(Assert.Single(flash.BlankCheckOperation));
            // The order Write, Read, Verify is part of the check, and the types must match
            // exactly, so a subclass would fail.
            Assert.Equal(new[] { typeof(AlgoStm32F0Write), typeof(AlgoStm32F0Read), typeof(AlgoStm32F0Verify) },
                flash.Operations.Select(o => o.GetType()));

            var options = driver.MemoryRegions[RegionMappings.OptionBytesRegion];
            // IsType demands this exact class, not a class derived from it.
            Assert.IsType(optionType, options);
            Assert.Equal((optionSize, 0x1FFFF800L), (options.Size, options.MemoryMapOffset));
        }

        /// <summary>
        /// Renders each entry as its numeric type, a colon and its comma-joined region ids, with
        /// entries separated by spaces. For example, Run with no regions followed by RegionWrite on
        /// region 0 gives "0: 3:0". Because numbers are used, aliases such as PreRegionalOp and Run
        /// print alike, and null and empty RegionIds both print as nothing after the colon.
        /// </summary>
        private static string Describe(IEnumerable<DriverOperation> queue)
        {
            return string.Join(" ", queue.Select(o => (int)o.Type + ":" + string.Join(",", o.RegionIds ?? new int[0])));
        }

        /// <summary>
        /// Must stay in the same format as Describe, or equal queues would stop comparing equal.
        /// </summary>
        private static string Expect(params (Op Type, int[] Regions)[] ops)
        {
            return string.Join(" ", ops.Select(o => (int)o.Type + ":" + string.Join(",", o.Regions ?? new int[0])));
        }

        private static Queue<DriverOperation> Queue(AlgoStm32F0.AlgoStm32F0 driver, ExecutionFlowType flow, Enum bce, Enum job, int[] regions)
        {
            // Both enums stay on the driver after the call, and each call overwrites them, so
            // later calls in a test are not affected by earlier settings.
            driver.JobBceProcessEnum = bce;
            driver.JobProcessEnum = job;
            return ((IDriverOperationQueue)driver).ConstructOperationQueue(flow, regions);
        }

        [Fact]
        public void Stm32F078QueuesEachFlowBySettings()
        {
            var driver = new AlgoStm32F0.AlgoStm32F0();
            driver.Init();

            // Erase carries no regions, and the blank check covers only region 0, while write and
            // verify repeat for each enabled region in order.
            var queue = Queue(driver, ExecutionFlowType.JobFileProcessing, JobBceProcessEraseBlankCheck.EraseBlankCheck,
                JobProcessGmReadProgVerify.GlobalRpvOperation, new[] { 0, 1 });
            Assert.Equal(Expect((Op.Run, null), (Op.Erase, null), (Op.RegionBlankCheck, new[] { 0 }), (Op.RegionWrite, new[] { 0 }),
                (Op.RegionVerify, new[] { 0 }), (Op.RegionWrite, new[] { 1 }), (Op.RegionVerify, new[] { 1 })), Describe(queue));
            // Dequeue removes entries, so these two checks read the first and second entries in
            // turn.
            Assert.IsType<AlgoStm32F0IdCheck>(queue.Dequeue().Operation);
            // The erase entry must hold the driver's own EraseOperation instance, compared by
            // reference.
            Assert.Same(driver.EraseOperation, queue.Dequeue().Operation);

            queue = Queue(driver, ExecutionFlowType.JobFileProcessing, JobBceProcessEraseBlankCheck.BlankCheckOnly,
                JobProcessSrProgCheckVerify.SingleRegionProgramCheckVerify, new[] { 0 });
            // With blank check only and the single-region check-verify job, no erase and no write
            // are queued, only the verify.
            Assert.Equal(Expect((Op.Run, null), (Op.RegionBlankCheck, new[] { 0 }), (Op.RegionVerify, new[] { 0 })), Describe(queue));

            queue = Queue(driver, ExecutionFlowType.JobFileProcessing, JobBceProcessEraseBlankCheck.EraseOnly,
                JobProcessGmReadProgVerify.GlobalRpvOperation, null);
            // A null region list is accepted in this flow, and with erase only no region
            // operations follow.
            Assert.Equal(Expect((Op.Run, null), (Op.Erase, null)), Describe(queue));

            queue = Queue(driver, ExecutionFlowType.IndividualRegionEraseBlankCheck, null, null, new[] { 1, 0 });
            // This flow ignores the null job enums and queues one entry that keeps the region ids
            // in the order given.
            Assert.Equal(Expect((Op.Run, null), (Op.RegionEraseBlankCheck, new[] { 1, 0 })), Describe(queue));

            var error = Assert.Throws<ViperException>(() =>
                Queue(driver, ExecutionFlowType.IndividualRegionEraseBlankCheck, null, null, new int[0]));
            // An empty region list in the per-region flow fails with Fatal. A null list in the
            // full flow below gives a different code.
            Assert.Equal(ErrorCodes.Fatal, error.ErrorCode);
        }

        [Fact]
        public void Stm32F030QueuesEachFlowBySettings()
        {
            var driver = new AlgoStm32F0X0();
            driver.Init();

            // JobSequenceOperation has the same value as JobFileProcessing. Here the blank check
            // on region 0 runs both before and after the erase.
            var queue = Queue(driver, ExecutionFlowType.JobSequenceOperation, JobBceProcessEraseBlankCheck.BlankCheckEraseBlankCheck,
                JobProcessProgramVerify.ProgramVerify, new[] { 0, 1 });
            Assert.Equal(Expect((Op.Run, null), (Op.RegionBlankCheck, new[] { 0 }), (Op.Erase, null), (Op.RegionBlankCheck, new[] { 0 }),
                (Op.RegionWrite, new[] { 0 }), (Op.RegionVerify, new[] { 0 }), (Op.RegionWrite, new[] { 1 }), (Op.RegionVerify, new[] { 1 })),
                Describe(queue));

            queue = Queue(driver, ExecutionFlowType.JobSequenceOperation, JobBceProcessEraseBlankCheck.BlankCheckOnly,
                JobProcessVerify.VerifyOnly, new[] { 1 });
            // The blank check still targets region 0 even though only region 1 is enabled, while
            // the verify targets region 1.
            Assert.Equal(Expect((Op.Run, null), (Op.RegionBlankCheck, new[] { 0 }), (Op.RegionVerify, new[] { 1 })), Describe(queue));

            queue = Queue(driver, ExecutionFlowType.FullFlow, null, null, new[] { 0, 1 });
            // The full flow queues a single sequence entry that carries both regions.
            Assert.Equal(Expect((Op.Run, null), (Op.RegionSequenceOperation, new[] { 0, 1 })), Describe(queue));

            var error = Assert.Throws<ViperException>(() => Queue(driver, ExecutionFlowType.FullFlow, null, null, null));
            Assert.Equal(ErrorCodes.AlgoFoundationDriverType, error.ErrorCode);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ValidatePassesAfterInitAndRefusesAClearedReservedUserBit(bool x0)
        {
            var driver = x0 ? new AlgoStm32F0X0() : new AlgoStm32F0.AlgoStm32F0();
            driver.Init();
            var errors = new Collection<DriverValidationError>();

            Assert.True(driver.Validate(ref errors));
            Assert.Empty(errors);

            var feature = new Dictionary<string, string> { { "IsDataAlgoBound", "true" } };
            if (x0)
                (driver.Wrp2OptionBytes = new AlgoStm32F0OptionBytes2Wrp("Option Bytes", 0x1FFFF800, null, driver.Stm32F0Parameters, feature, 0x80)).UserOptionByte.Value = 0x7F;
            else
                (driver.Wrp4OptionBytes = new AlgoStm32F0OptionBytes4Wrp("Option Bytes", 0x1FFFF800, null, driver.Stm32F0Parameters, feature, 0x80)).UserOptionByte.Value = 0x7F;
            // The errors collection was empty after the first call, so Single means this call
            // added exactly one error.
            Assert.False(driver.Validate(ref errors));
            Assert.Single(errors);
        }
    }
}
