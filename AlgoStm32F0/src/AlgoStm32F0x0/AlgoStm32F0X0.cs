/*
 * Describes one STM32F0x0 part to the programming driver framework and builds the operations the
 * framework runs on it. The constructor sets fixed device data, pin filters, versioning and
 * footnote text. Init then creates one SwdStm32F0Parameters object and passes it, with the same
 * FPGA API, to the flash region's blank check, write, read and verify, to power up and down, to
 * the ID check, to the erase and to the option-bytes region. Validate and ConstructOperationQueue
 * use objects that Init creates, so Init must run first. ConstructOperationQueue orders the ID
 * check, the blank-check and erase steps, and the program and verify steps for each enabled
 * region.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using SwdDesignStm32F0;
using ViperExceptions;

namespace AlgoStm32F0.AlgoStm32F0x0
{
    /// <summary>
    /// Name, MemoryRegions, PreRegionOperations, FpgaApi and the other members assigned here are
    /// inherited.
    /// </summary>
    public class AlgoStm32F0X0 : AlgoStm32F0
    {
        /// <summary>
        /// Sets only fixed device values. Regions and operations are not created until Init.
        /// </summary>
        public AlgoStm32F0X0()
        {
            Name = "STM32F0x0 support";
            DriverFeature = "STM32F0x0 support";
            Keywords = "STM32F0x0 Algo";

            IoVoltageLevels = VoltageLevels.V3_3;
            DeviceId = 0x9814;
            MemorySize = "32kByte";
            DeviceMenuName = "STM32F030C6T6";
            PartNamesString = "STM32F030C6T6,STM32F030C6T7";
            DevicePackage = "LQFP48";
            AdapterListString = "140102";
            AlgoTypeStm32F0X0 = AlgoTypeStm32F0X0.Stm32F030;
            // The flash size is NumUserPages times PageSize: 32 × 1024 = 32768 bytes. This matches
            // MemorySize and McuFlashSize.
            PageSize = 1024;
            NumUserPages = 32;
            McuId = 0x0444;
            McuFlashSize = 32;

            //Use the CRC value and v4 API
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);


            //The PinResourceFilter - Used to determine pin assignment in TPG ('Pin Filters')
            //Pins set to "EXN" High and Low are reserved
            //Pins set to "EXN&SKIP" will be skipped over and never assigned to tpg sites (return rtn.Skip)
            PinResourceFilter = new[] {"EX1&SKIP", "EX5", "EX6&SKIP", "EX9&SKIP", "EX17&SKIP"};

            AlgoVersioning = new AlgoVersioning("MB_3_V03");

            // Receives this instance. Init later calls its Init method and hands the same object
            // to the ID check and the erase.
            AlgoStm32F0Data = new AlgoStm32F0Data(this);

            // With this mode, ConstructOperationQueue queues an erase and then one flash blank
            // check after the ID check.
            JobBceProcessEnum = JobBceProcessEraseBlankCheck.EraseBlankCheck;

            FootNotes =
                @"Option Byte Description:
User and Read protection byte - 0x1FFF F800
    - Bits 7:0 RDP Read protection byte
        0xAA = Level 0 (ST production configuration)
        0xXX = (except 0xAA and 0xCC): Level 1
        0xCC = Level 2

    - Bits 15:8 nRPF: Read protection option byte complement

    - Bits 23:16 USER: User options byte
    Bit23: Reserved - must be kept as '1'
    Bit22: RAM_PARITY_CHECK
        0: RAM parity check enabled
        1: RAM parity check disabled
    Bit21: VDDA_MONITOR
        0: VDDA power supply supervisor disabled
        1: VDDA power supply supervisor enabled
    Bit20: nBOOT1
        Together with the BOOT0 signal, it selects the defined boot mode.
    Bit19: Reserved - must be kept as '1'
    Bit18: nRST_STDBY
        0: Reset generate when entering Standby mode.
        1: No Reset generated
    Bit17: nRST_STOP
        0: Reset generated when entering Stop mode
        1: No Reset generated
    Bit16: WDG_SW
        0: Hardware watchdog
        1: Software watchdog

    - Bits 31:24 nUSER: User option byte complement

User data option byte - 0x1FFF F804
    - Bits 7:0 Data0: User data byte 0 value 
    - Bits 15:8 nData0: User data byte 0 complement
    - Bits 23:16 Data1: User data byte 0 value 
    - Bits 31:24 nData1: User data byte 0 complement

Write protect option byte - 0x1FFF F808
    - Bits 7:0 Data0: User data byte 0 value 
    - Bits 15:8 nData0: User data byte 0 complement 
    - Bits 23:16 Data1: User data byte 0 value 
    - Bits 31:24 nData1: User data byte 0 complement";
            if (AlgoTypeStm32F0X0 == AlgoTypeStm32F0X0.Stm32F070B || AlgoTypeStm32F0X0 == AlgoTypeStm32F0X0.Stm32F030C)
                FootNotes +=
                    @"

Write protect option byte - 0x1FFF F80C
    - Bits 7:0 Data2: User data byte 0 value 
    - Bits 15:8 nData2: User data byte 0 complement 
    - Bits 23:16 Data3: User data byte 0 value 
    - Bits 31:24 nData3: User data byte 0 complement
";
            // This text is appended for every type, after any extra write-protect text.
            FootNotes +=
                "\r\n\r\nOptional:MCU REV_ID can be check as well. Enable the check and enter the expected Revision.\r\n";
        }

        /// <summary>
        /// Init and Validate switch on this value to pick the option-bytes region with two or four
        /// write-protect bytes. The constructor sets it to Stm32F030.
        /// </summary>
        public AlgoTypeStm32F0X0 AlgoTypeStm32F0X0 { get; set; }

        #region Init

        /// <summary>
        /// If FpgaApi is not a VhdlMB3_V03Api, the as cast yields null rather than throwing, and
        /// that null is passed to every object built here. The single Stm32F0Parameters instance is
        /// shared by all of these objects.
        /// </summary>
        public override void Init()
        {
            //Converts the comma delimited ids into a list
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);

            //Converts the comma delimited portnames into a list
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            //type cast
            FpgaApiMb3V03 = FpgaApi as VhdlMB3_V03Api;

            //Instantiate Stm32F0Parameters with StPg specific/unique settings
            Stm32F0Parameters = new SwdStm32F0Parameters
            {
                DutId = DutId,
                IoVoltage = IoVoltageLevels,
                ApSelectInitVal = 0,
                ApCswInitValue = 0x03000040,
                NvicBaseAddress = 0xE000E000,
                DwtBaseAddress = 0xE0001000,
                FlashStartAddress = 0x08000000,
                McuId = McuId,
                McuFlashSize = McuFlashSize,
                AlgoSwdDesignStm32F = new AlgoSwdDesignStm32F0(FpgaApiMb3V03),
                ProgDelay = 60,
                OptionBytesStartAddress = 0x1FFFF800
            };


            //Update versions in DriverSetting database
            AlgoStm32F0Data.Init(FpgaApiMb3V03, Stm32F0Parameters);


            //MaxSubRangeSize - The area covered by one flash erase operation

            IDictionary<string, string> flashKVPairs = new Dictionary<string, string> {{"MaxSubRangeSize", "131072"}};

            // Covers NumUserPages pages of PageSize bytes, starting at the flash start address
            // stored in the parameters. Each flash operation below receives the same PageSize, so
            // all of them work in the same page units. The MaxSubRangeSize of 131072 bytes is four
            // times this 32768-byte region.
            Flash = new MemoryRegionV4("Flash", NumUserPages, PageSize, 0, 0xFF, PageSize, false,
                Stm32F0Parameters.FlashStartAddress, flashKVPairs);
            //region
            MemoryRegions.Add(Flash);
            //blank check
            Flash.BlankCheckOperation.Add(new AlgoStm32F0BlankCheck(FpgaApiMb3V03, Stm32F0Parameters, PageSize));
            //program
            Flash.Operations.Add(new AlgoStm32F0Write(FpgaApiMb3V03, Stm32F0Parameters, PageSize));
            //read
            Flash.Operations.Add(new AlgoStm32F0Read(FpgaApiMb3V03, Stm32F0Parameters, PageSize));
            //verify
            Flash.Operations.Add(new AlgoStm32F0Verify(FpgaApiMb3V03, Stm32F0Parameters, PageSize));

            //powerup/powerdown
            PowerUp = new AlgoStm32F0PowerUp(FpgaApiMb3V03, Stm32F0Parameters);
            PowerDown = new AlgoStm32F0PowerDown(FpgaApiMb3V03);

            //Erase
            PreRegionOperations.Add(new AlgoStm32F0IdCheck(FpgaApiMb3V03, Stm32F0Parameters, AlgoStm32F0Data));
            // The ID check is the only pre-region operation added here, and
            // ConstructOperationQueue queues PreRegionOperations[0]. Both the ID check and the
            // erase use the AlgoStm32F0Data object that was initialised above.
            EraseOperation = new AlgoStm32F0Erase(FpgaApiMb3V03, Stm32F0Parameters, AlgoStm32F0Data);


            //Make any options bytes portion visible
            IDictionary<string, string> kvPairs = new Dictionary<string, string> {{"IsDataAlgoBound", "true"}};

            // Exactly one option-bytes field is set, based on the type: the two-byte write-protect
            // version for Stm32F030 and Stm32F070, and the four-byte version for Stm32F030C and
            // Stm32F070B. Any other value adds no option-bytes region.
            switch (AlgoTypeStm32F0X0)
            {
                case AlgoTypeStm32F0X0.Stm32F030:
                case AlgoTypeStm32F0X0.Stm32F070:
                    Wrp2OptionBytes = new AlgoStm32F0OptionBytes2Wrp("Option Bytes",
                        Stm32F0Parameters.OptionBytesStartAddress, FpgaApiMb3V03, Stm32F0Parameters, kvPairs);
                    MemoryRegions.Add(Wrp2OptionBytes);
                    break;
                case AlgoTypeStm32F0X0.Stm32F030C:
                case AlgoTypeStm32F0X0.Stm32F070B:
                    Wrp4OptionBytes = new AlgoStm32F0OptionBytes4Wrp("Option Bytes",
                        Stm32F0Parameters.OptionBytesStartAddress, FpgaApiMb3V03, Stm32F0Parameters, kvPairs);
                    MemoryRegions.Add(Wrp4OptionBytes);
                    break;
            }
        }

        #endregion

        #region Validate

        /// <summary>
        /// Reads the option-bytes field that Init assigned for the current type, so Init must have
        /// run with the same AlgoTypeStm32F0X0 value. For a type outside the four cases, only the
        /// result of the operation-list checks is returned.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            bool valRun = ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2,
                PostRegionOperations, PostRegionOperationsSet2);

            switch (AlgoTypeStm32F0X0)
            {
                case AlgoTypeStm32F0X0.Stm32F030:
                case AlgoTypeStm32F0X0.Stm32F070:
                    // The option bytes are always checked, and their errors collected; both checks
                    // must pass.
                    valRun &= Wrp2OptionBytes.Validate(ref errors);
                    break;
                case AlgoTypeStm32F0X0.Stm32F030C:
                case AlgoTypeStm32F0X0.Stm32F070B:
                    valRun &= Wrp4OptionBytes.Validate(ref errors);
                    break;
            }

            return valRun;
        }

        #endregion

        #region CollectDeviceInfo

        /// <summary>
        /// Formats the three unique-ID values with AlgoStm32F0Data.FormatUniqueId and wraps the
        /// string under key 1 in a UniqueId. The result is serialized to JSON with Json.NET.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var unique =
                new Unique<string>(AlgoStm32F0Data.FormatUniqueId(UniqueOne, UniqueTwo, UniqueThree));
            var uid = new UniqueId<int, Unique<string>>(1, unique);
            return JsonConvert.SerializeObject(uid);
        }

        #endregion

        /// <summary>
        /// For any flow type other than JobSequenceOperation or FullFlow, no branch runs and an
        /// empty queue is returned.
        /// </summary>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var queue = new Queue<DriverOperation>();

            // This int is compared against members of two different enum types. A value that
            // matches neither case queues no program or verify steps.
            int jobProcessEnumInt = Convert.ToInt32(JobProcessEnum);

            if (type == ExecutionFlowType.JobSequenceOperation)
            {
                // Queues the ID check that Init added, which always runs first in this flow. Init
                // must have run for this index to exist.
                queue.Enqueue(new DriverOperation(DriverOperationType.PreRegionalOp, PreRegionOperations[0]));

                //Initialize queue
                int jobBceProcessEnum = Convert.ToInt32(JobBceProcessEnum);
                // The blank-check, erase, blank-check mode checks the flash once before the erase.
                if (jobBceProcessEnum == (int) JobBceProcessEraseBlankCheck.BlankCheckEraseBlankCheck)
                    queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheckOp,
                        regionIds: new[] {RegionMappings.FlashRegion}));
                // The erase is queued before the other blank check, so the combined modes blank
                // check the flash after it has been erased.
                if (jobBceProcessEnum == (int) JobBceProcessEraseBlankCheck.BlankCheckEraseBlankCheck ||
                    jobBceProcessEnum == (int) JobBceProcessEraseBlankCheck.EraseBlankCheck ||
                    jobBceProcessEnum == (int) JobBceProcessEraseBlankCheck.EraseOnly)
                    queue.Enqueue(new DriverOperation(DriverOperationType.EraseOp, EraseOperation));

                // With the constructor's EraseBlankCheck mode, the queue is ID check, erase, blank
                // check. BlankCheckEraseBlankCheck gives ID check, blank check, erase, blank
                // check. BlankCheckOnly leaves out the erase, and EraseOnly leaves out this blank
                // check.
                if (jobBceProcessEnum == (int) JobBceProcessEraseBlankCheck.BlankCheckEraseBlankCheck ||
                    jobBceProcessEnum == (int) JobBceProcessEraseBlankCheck.EraseBlankCheck ||
                    jobBceProcessEnum == (int) JobBceProcessEraseBlankCheck.BlankCheckOnly)
                    queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheckOp,
                        regionIds: new[] {RegionMappings.FlashRegion}));

                // If the region array is null, both region blocks are skipped and only the ID
                // check and the erase and blank-check steps remain. Otherwise flash is programmed
                // and verified before the option bytes.
                if (enabledRegions != null && enabledRegions.Contains(RegionMappings.FlashRegion))
                    switch (jobProcessEnumInt)
                    {
                        case (int) JobProcessProgramVerify.ProgramVerify:
                            queue.Enqueue(new DriverOperation(DriverOperationType.ProgramOp,
                                regionIds: new int[] { RegionMappings.FlashRegion }));
                            queue.Enqueue(new DriverOperation(DriverOperationType.VerifyOp,
                                regionIds: new int[] { RegionMappings.FlashRegion }));
                            break;
                        case (int) JobProcessVerify.VerifyOnly:
                            queue.Enqueue(new DriverOperation(DriverOperationType.VerifyOp,
                                regionIds: new int[] { RegionMappings.FlashRegion }));
                            break;
                    }

                // The option bytes come after flash and get their own program and verify pair,
                // restricted to their region id.
                if (enabledRegions != null && enabledRegions.Contains(RegionMappings.OptionBytesRegion))
                    switch (jobProcessEnumInt)
                    {
                        case (int) JobProcessProgramVerify.ProgramVerify:
                            queue.Enqueue(new DriverOperation(DriverOperationType.ProgramOp,
                                regionIds: new [] { RegionMappings.OptionBytesRegion }));
                            queue.Enqueue(new DriverOperation(DriverOperationType.VerifyOp,
                                regionIds: new [] { RegionMappings.OptionBytesRegion }));
                            break;
                        case (int) JobProcessVerify.VerifyOnly:
                            queue.Enqueue(new DriverOperation(DriverOperationType.VerifyOp,
                                regionIds: new [] { RegionMappings.OptionBytesRegion }));
                            break;
                    }
            }
            else if (type == ExecutionFlowType.FullFlow)
            {
                // In the full flow the ID check still comes first, but all enabled regions go into
                // a single region-sequence operation instead of separate steps.
                queue.Enqueue(new DriverOperation(DriverOperationType.PreRegionalOp, PreRegionOperations[0]));

                // Here a null or empty region array throws. In the job sequence the same input
                // just queues fewer steps.
                if (enabledRegions != null && enabledRegions.Length > 0)
                    queue.Enqueue(new DriverOperation(DriverOperationType.RegionSequenceOperation, null,
                        enabledRegions));
                else
                    throw new ViperException(ErrorCodes.AlgoFoundationDriverType,
                        "ConstructOperationQueue has been called without a region enabled.");
            }

            return queue;
        }
    }
}
