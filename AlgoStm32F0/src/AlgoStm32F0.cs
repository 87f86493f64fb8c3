/*
 * Describes one STM32F0 part for the programmer and builds the work it runs. The constructor sets
 * the part's identity and its flash geometry of 64 pages of 0x800 bytes. It also sets the variant,
 * which picks the option-byte layout and the help text. Init then creates one SwdStm32F0Parameters
 * object and hands it, with the FPGA API, to the data helper and to the flash, power-up, ID-check,
 * erase and option-byte operations, so state such as the watchdog flag is shared among them.
 * Validate and ConstructOperationQueue read the regions and operations that Init creates, so Init
 * must run first.
 */
using ViperExceptions;

namespace AlgoStm32F0
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using AlgoPhy;
    using DataIO.Viper.DriverBase.Driver;
    using DataIO.Viper.DriverInterface.Driver;
    using Newtonsoft.Json;
    using SwdDesignStm32F0;
    using AlgoBase;
    using AlgoFoundation;
    using AlgoSwd;

    /// <summary>
    /// Besides the SWD base behaviour, supplies through IDriverOperationQueue the ordered list of
    /// steps the driver executes.
    /// </summary>
    public class AlgoStm32F0 : global::AlgoSwd.AlgoSwd, IDriverOperationQueue
    {
        public AlgoStm32F0()
        {
            //Info
            this.Name = "STM32F0xx support";
            this.DriverFeature = "STM32F0xx support";
            this.Keywords = "STM32F0xx Algo";
            this.Manufacturer = ManufacturerList.Stm;
            this.IoVoltageLevels = VoltageLevels.V18;
            this.AlgoTypeVersion = 0x01;
            this.Version = 0x01;
            this.AlgoFlavor = 0x00;
            // Keep DeviceId, Version, AlgoTypeVersion and AlgoFlavor set before DriverId below,
            // because CalculateDriverId reads all four.
            this.DeviceId = 0x8F51;                                                  // F071  (0x448 )
            this.MemorySize = "128kByte";
            this.DeviceMenuName = "STM32F078CBT6";
            this.PartNamesString = "STM32F078CBT6,STM32F078CBT7";
            this.DevicePackage = "LQFP48";
            
            //Features
            this.AdapterListString = "140122";

            this.DriverId = this.CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            //AlgoData
            AlgoTypeStm32F0 = AlgoTypeStm32F0.STM32F07x;

            // Flash geometry used by Init: 64 pages of 0x800 (2048) bytes give 0x20000 = 131072
            // bytes, the 128 kByte in MemorySize and the MaxSubRangeSize passed to the Flash
            // region.
            this.PageSize = 0x800;
            this.NumUserPages = 64;

            // Copied into Stm32F0Parameters by Init; the attribute on McuId names register
            // 0x40015800 masked with 0xFFF as its source, and the DeviceId comment above gives
            // 0x448 for this part.
            this.McuId = 0x448U;
            // 0x80 is 128, the same figure as MemorySize in kByte; Init also copies it into
            // Stm32F0Parameters.
            this.McuFlashSize = 0x80U;
            // Overrides the V18 level set at the top of the constructor; Init copies this last
            // value into Stm32F0Parameters.IoVoltage.
            this.IoVoltageLevels = VoltageLevels.V33;

            this.ChipId = new byte[1];
            // EX5 is the only entry without &SKIP, and it is the pin that EnterDebugMode in
            // AlgoStm32F0Data drives low and then high around the target reset.
            this.PinResourceFilter = new[] { "EX1&SKIP", "EX5", "EX6&SKIP", "EX9&SKIP", "EX17&SKIP" };
            this.AlgoVersioning = new AlgoVersioning("MB_3_V03");
            // Created here with a back-reference to this object, but it cannot do SWD work until
            // Init hands it the FPGA API and the parameters.
            this.AlgoStm32F0Data = new AlgoStm32F0Data(this);

            // Default erase/blank-check choice read by ConstructOperationQueue; EraseBlankCheck
            // queues both the erase and the flash blank check.
            this.JobBceProcessEnum = JobBceProcessEraseBlankCheck.EraseBlankCheck;

            // Help text for the option-byte words at 0x1FFF F800, F804 and F808, which start at
            // the OptionBytesStartAddress that Init gives the option-byte region.
            this.FootNotes = string.Format("Option Byte Description:\r\n" +
                                            "User and Read protection byte - 0x1FFF F800\r\n" +
                                            "    - Bits 7:0 RDP Read protection byte\r\n" +
                                            "        0xAA = Level 0 (ST production configuration)\r\n" +
                                            "        0xXX = (except 0xAA and 0xCC): Level 1\r\n" +
                                            "        0xCC = Level 2\r\n\n" +
                                            "    - Bits 15:8 nRDP: Read protection option byte complement\n\n" +
                                            "    - Bits 23:16 USER: User option byte\n" +
                                            "    Bit23: BOOT_SEL\n" +
                                            "        0: BOOT0 signal is defined by nBOOT0 option bit\n" +
                                            "        1: BOOT0 signal is defined by BOOT0 pin value\n" +
                                            "    Bit22: RAM_PARITY_CHECK\n" +
                                            "        0: RAM parity check enabled\n" +
                                            "        1: RAM parity check disabled\n" +
                                            "    Bit21: VDDA_MONITOR\n" +
                                            "        0: VDDA power supply supervisor disabled\n" +
                                            "        1: VDDA power supply supervisor enabled\n" +
                                            "    Bit20: nBOOT1\n" +
                                            "        Together with the BOOT0 signal, it selects the defined boot mode.\n" +
                                            "    Bit19: nBOOT0\n" +
                                            "        When BOOT_SEL is cleared, nBOOT0 bit defines BOOT0 signal value \n" +
                                            "        used to select the device boot mode.\n" +
                                            "    Bit18: nRST_STDBY\n" +
                                            "        0: Reset generate when entering Standby mode.\n" +
                                            "        1: No Reset generated\n" +
                                            "    Bit17: nRST_STOP\n" +
                                            "        0: Reset generated when entering Stop mode\n" +
                                            "        1: No Reset generated\n" +
                                            "    Bit16: WDG_SW\n" +
                                            "        0: Hardware watchdog\n" +
                                            "        1: Software watchdog\n\n" +
                                            "    - Bits 31:24 nUSER: User option byte complement\n\n" +
                                            "User data option byte - 0x1FFF F804\r\n" +
                                            "    - Bits 07:00 Data0: User data byte 0 value \r\n" +
                                            "    - Bits 15:08 nData0: User data byte 0 complement\n" +
                                            "    - Bits 23:16 Data1: User data byte 1 value \r\n" +
                                            "    - Bits 31:24 nData1: User data byte 1 complement\n\n" +
                                            "Write protection option byte - 0x1FFF F808\n" +
                                            "    - Bits 07:00 WRP0: Write Protection byte 0 value \n" +
                                            "    - Bits 15:08 nWRP0: Write Protection byte 0 complement \n" +
                                            "    - Bits 23:16 WRP1: Write Protection byte 1 value \n" +
                                            "    - Bits 31:24 nWRP1: Write Protection byte 1 complement");

            // The variant was just set to STM32F07x, so this branch runs and adds the fourth
            // option word at 0x1FFF F80C; the same F07x/F09x split makes Init build the four-WRP
            // option-byte region.
            if (this.AlgoTypeStm32F0 == AlgoTypeStm32F0.STM32F07x ||
                this.AlgoTypeStm32F0 == AlgoTypeStm32F0.STM32F09x)
            {
                this.FootNotes += "\n\nWrite protection option byte - 0x1FFF F80C\r\n" +
                                            "    - Bits 07:00 WRP2: Write Protection byte 2 value \r\n" +
                                            "    - Bits 15:08 nWRP2: Write Protection byte 2 complement \n" +
                                            "    - Bits 23:16 WRP3: Write Protection byte 3 value \r\n" +
                                            "    - Bits 31:24 nWRP3: Write Protection byte 3 complement\n";
            }

            this.FootNotes += "\n\nOptional:MCU REV_ID can be check as well. Enable the check and enter the expected Revision.\n";
        }

        /// <summary>
        /// Selects the option-byte layout in both Init and Validate; a value outside the five
        /// listed in those switches creates and validates no option-byte region.
        /// </summary>
        public AlgoTypeStm32F0 AlgoTypeStm32F0 { get; set; }
        public AlgoStm32F0Data AlgoStm32F0Data { get; set; }
        public SwdStm32F0Parameters Stm32F0Parameters { get; set; }
        /// <summary>
        /// Created in Init, with the blank-check, write, read and verify operations attached.
        /// </summary>
        [MemoryRegion("ARM Cortex M0")]
        public MemoryRegionV4 Flash { get; set; }

        /// <summary>
        /// Init creates only one of Wrp2OptionBytes and Wrp4OptionBytes, chosen by AlgoTypeStm32F0;
        /// the other stays null, and Validate reads only the one that was created.
        /// </summary>
        [MemoryRegion("ARM Cortex M0")]
        public AlgoStm32F0OptionBytes2Wrp Wrp2OptionBytes { get; set; }

        [MemoryRegion("ARM Cortex M0")]
        public AlgoStm32F0OptionBytes4Wrp Wrp4OptionBytes { get; set; }

        #region Configurables
        [Configurable("MCU ID", ConfigurationAccess.ReadOnly, "from Register 0x40015800 - Mask: 0x00000FFF", ConfigurationPresentation.Hex)]
        public uint McuId { get; set; }
        [Configurable("Flash Size", ConfigurationAccess.ReadOnly, "from Register 0x1FFFF7CC - Mask: 0x0000FFFF", ConfigurationPresentation.Hex)]
        public uint McuFlashSize { get; set; }
        /// <summary>
        /// The three words that CollectDeviceInfo formats into the 12-byte unique ID string.
        /// </summary>
        public uint UniqueOne { get; set; }
        public uint UniqueTwo { get; set; }
        public uint UniqueThree { get; set; }
        #endregion


        /// <summary>
        /// Turns the constructor's settings into runtime objects. FpgaApiMb3V03 and
        /// Stm32F0Parameters must exist before AlgoStm32F0Data.Init runs and before the operations
        /// that capture them are built.
        /// </summary>
        public override void Init()
        {
            this.AdapterIds = this.CreateAdapterListFromAdapterString(this.AdapterListString);
            this.PartNames = this.CreatePartNamesListFromPartNamesString(this.PartNamesString);

            // The 'as' cast gives null when FpgaApi is not a VhdlMB3_V03Api, and that null would
            // then be passed into every object built below.
            FpgaApiMb3V03 = this.FpgaApi as VhdlMB3_V03Api;

            // A single parameter object shared by all the SWD operations. Fields set later, such
            // as IWDGon in EnterDebugMode, are seen by every holder, including the watchdog
            // reloads in the blank check.
            Stm32F0Parameters = new SwdStm32F0Parameters
            {
                DutId = this.DutId,
                IoVoltage = this.IoVoltageLevels,
                ApSelectInitVal = 0x00,
                ApCswInitValue = 0x03000040,
                NvicBaseAddress = 0xE000E000,
                DwtBaseAddress = 0xE0001000, 
                FlashStartAddress = 0x08000000,
                McuId = this.McuId,
                McuFlashSize = this.McuFlashSize,

                AlgoSwdDesignStm32F = new AlgoSwdDesignStm32F0(FpgaApiMb3V03),
                ProgDelay = 60,
                OptionBytesStartAddress = 0x1FFFF800
           
            };

            // Must happen before ConnectSwd or EnterDebugMode, which read the API and parameters
            // stored here; the ID check and the erase below receive this same data object.
            AlgoStm32F0Data.Init(FpgaApiMb3V03, Stm32F0Parameters);
           

            var flashOptions = new Dictionary<string, string>();
            flashOptions.Add("MaxSubRangeSize", "131072");
            // Region of NumUserPages × PageSize bytes starting at FlashStartAddress; the
            // MaxSubRangeSize of 131072 equals that whole size (64 × 0x800).
            Flash = new MemoryRegionV4("Flash", NumUserPages, PageSize, 0, 0xff, PageSize, false, Stm32F0Parameters.FlashStartAddress, flashOptions);

            this.MemoryRegions.Add(Flash);
            // The blank check sits apart from the read/write/verify list; ConstructOperationQueue
            // asks for it with a RegionBlankCheck step on the flash region.
            Flash.BlankCheckOperation.Add(new AlgoStm32F0BlankCheck(this.FpgaApiMb3V03, Stm32F0Parameters, PageSize));
            Flash.Operations.Add(new AlgoStm32F0Write(this.FpgaApiMb3V03, Stm32F0Parameters, PageSize));
            Flash.Operations.Add(new AlgoStm32F0Read(this.FpgaApiMb3V03, Stm32F0Parameters, PageSize));
            Flash.Operations.Add(new AlgoStm32F0Verify(this.FpgaApiMb3V03, Stm32F0Parameters, PageSize));

            this.PowerUp = new AlgoStm32F0PowerUp(this.FpgaApiMb3V03,Stm32F0Parameters);
            this.PowerDown = new AlgoStm32F0PowerDown(this.FpgaApiMb3V03);
            // ConstructOperationQueue runs PreRegionOperations[0] first in both flows, and that is
            // this ID check when it is the first entry in the list.
            this.PreRegionOperations.Add(new AlgoStm32F0IdCheck(this.FpgaApiMb3V03, Stm32F0Parameters, this.AlgoStm32F0Data));

            this.EraseOperation = new AlgoStm32F0Erase(this.FpgaApiMb3V03, Stm32F0Parameters, this.AlgoStm32F0Data);


            // Passed to whichever option-byte region gets built: STM32F03x, F04x and F05x get the
            // two-WRP layout, STM32F07x and F09x the four-WRP one, both at 0x1FFFF800.
            var wrpOptions = new Dictionary<string, string>();
            wrpOptions.Add("IsDataAlgoBound", "true");

            switch (this.AlgoTypeStm32F0)
            {
                case AlgoTypeStm32F0.STM32F03x:
                case AlgoTypeStm32F0.STM32F04x:
                case AlgoTypeStm32F0.STM32F05x:
                    Wrp2OptionBytes = new AlgoStm32F0OptionBytes2Wrp("Option Bytes", Stm32F0Parameters.OptionBytesStartAddress, FpgaApiMb3V03, Stm32F0Parameters, wrpOptions);
                    this.MemoryRegions.Add(Wrp2OptionBytes);
                    break;

                case AlgoTypeStm32F0.STM32F07x:
                case AlgoTypeStm32F0.STM32F09x:
                    Wrp4OptionBytes = new AlgoStm32F0OptionBytes4Wrp("Option Bytes", Stm32F0Parameters.OptionBytesStartAddress, FpgaApiMb3V03, Stm32F0Parameters, wrpOptions);
                    this.MemoryRegions.Add(Wrp4OptionBytes);
                    break;
            }
        }

        /// <summary>
        /// Combines the checks of the pre- and post-region operations with the option-byte region's
        /// own check. Any false makes the result false, and all errors collect in the shared
        /// collection.
        /// </summary>
        public override bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            var result = this.ValidateOperations(ref errors, this.PreRegionOperations, this.PreRegionOperationsSet2, this.PostRegionOperations, this.PostRegionOperationsSet2);

            // Mirrors the switch in Init so that only the region actually created is validated.
            switch (this.AlgoTypeStm32F0)
            {
                case AlgoTypeStm32F0.STM32F03x:
                case AlgoTypeStm32F0.STM32F04x:
                case AlgoTypeStm32F0.STM32F05x:
                    result &= Wrp2OptionBytes.Validate(ref errors);
                    break;
                case AlgoTypeStm32F0.STM32F07x:
                case AlgoTypeStm32F0.STM32F09x:
                    result &= Wrp4OptionBytes.Validate(ref errors);
                    break;
            }

            return result;
        }

        public override string CollectDeviceInfo()
        {
            // Example: UniqueOne 0x12345678 contributes " 78 56 34 12", least significant byte
            // first, so the output is {"Version":1,"Details":{"UniqueID":" 78 56 34 12 ..."}}.
            var details = new { UniqueID = AlgoStm32F0Data.FormatUniqueId(UniqueOne, UniqueTwo, UniqueThree) };

            var info = new { Version = 1, Details = details };
            return JsonConvert.SerializeObject(info);
        }

        /// <summary>
        /// Builds the steps for one run. For JobFileProcessing with EraseBlankCheck and
        /// GlobalRpvOperation and both regions enabled, the order is: first pre-region operation,
        /// erase, flash blank check, flash write, flash verify, option-byte write, option-byte
        /// verify. Any other flow type returns an empty queue.
        /// </summary>
        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type,
            int[] enabledRegions)
        {
            var queue = new Queue<DriverOperation>();
            // Converted to int once so it can be matched against the cases of both job-process
            // enums below.
            var jobProcessEnum = Convert.ToInt32(this.JobProcessEnum);

            if (type == ExecutionFlowType.JobFileProcessing)
            {
                // EnterPOBMode
                queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations[0]));

                var jobBceProcessEnum = Convert.ToInt32(this.JobBceProcessEnum);

                // EraseBlankCheck, EraseOnly and EraseCheck erase, and EraseBlankCheck, EraseCheck
                // and BlankCheckOnly blank-check, so only EraseBlankCheck and EraseCheck do both,
                // erase first.
                if (jobBceProcessEnum == (int)JobBceProcessEraseBlankCheck.EraseBlankCheck ||
                    jobBceProcessEnum == (int)JobBceProcessEraseBlankCheck.EraseOnly ||
                    jobBceProcessEnum == (int)JobBceProcessEraseBlankCheck.EraseCheck)
                {
                    // Erase
                    queue.Enqueue(new DriverOperation(DriverOperationType.Erase, this.EraseOperation));
                }

                // The blank check always targets the flash region, whether or not enabledRegions
                // contains it.
                if (jobBceProcessEnum == (int)JobBceProcessEraseBlankCheck.EraseBlankCheck ||
                    jobBceProcessEnum == (int)JobBceProcessEraseBlankCheck.EraseCheck ||
                    jobBceProcessEnum == (int)JobBceProcessEraseBlankCheck.BlankCheckOnly)
                {
                    // Blank check
                    queue.Enqueue(new DriverOperation(DriverOperationType.RegionBlankCheck, null, new[] { RegionMappings.FlashRegion }));
                }

                // Global or single region operations
                if (enabledRegions != null && enabledRegions.Contains(RegionMappings.FlashRegion))
                {
                    // GlobalRpvOperation writes and then verifies; SingleRegionProgramCheckVerify
                    // only verifies what is already there; any other value adds no flash step. A
                    // null enabledRegions skips both region blocks without error.
                    switch (jobProcessEnum)
                    {
                        case (int)JobProcessGmReadProgVerify.GlobalRpvOperation:
                            queue.Enqueue(new DriverOperation(DriverOperationType.RegionWrite, null, new[] { RegionMappings.FlashRegion }));
                            queue.Enqueue(new DriverOperation(DriverOperationType.RegionVerify, null, new[] { RegionMappings.FlashRegion }));
                            break;
                        case (int)JobProcessSrProgCheckVerify.SingleRegionProgramCheckVerify:
                            queue.Enqueue(new DriverOperation(DriverOperationType.RegionVerify, null, new[] { RegionMappings.FlashRegion }));
                            break;
                    }
                }
                // The same rules apply to the option-byte region, queued after the flash steps.
                if (enabledRegions != null && enabledRegions.Contains(RegionMappings.OptionBytesRegion))
                {
                    switch (jobProcessEnum)
                    {
                        case (int)JobProcessGmReadProgVerify.GlobalRpvOperation:
                            queue.Enqueue(new DriverOperation(DriverOperationType.RegionWrite, null, new[] { RegionMappings.OptionBytesRegion }));
                            queue.Enqueue(new DriverOperation(DriverOperationType.RegionVerify, null, new[] { RegionMappings.OptionBytesRegion }));
                            break;
                        case (int)JobProcessSrProgCheckVerify.SingleRegionProgramCheckVerify:
                            queue.Enqueue(new DriverOperation(DriverOperationType.RegionVerify, null, new[] { RegionMappings.OptionBytesRegion }));
                            break;
                    }
                }

            }
            else if (type == ExecutionFlowType.IndividualRegionEraseBlankCheck)
            {
                // EnterPOBMode
                queue.Enqueue(new DriverOperation(DriverOperationType.Run, this.PreRegionOperations[0]));

                // Region Operations
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // The whole enabledRegions array goes into one combined erase/blank-check
                    // step.
                    queue.Enqueue(new DriverOperation(DriverOperationType.RegionEraseBlankCheck, null, enabledRegions));
                }
                else
                {
                    // Unlike the job-file flow, this flow treats a null or empty region list as
                    // fatal.
                    throw new ViperException(AlgoFoundation.ErrorCodes.Fatal, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            return queue;
        }
    }
}
