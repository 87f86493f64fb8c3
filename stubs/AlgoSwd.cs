// Stand-in for the host SDK's SWD driver base: the driver's description, regions and operations as
// the host reads them, and the generic SWD, Cortex-M and STM32 tables.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Hashing;
using System.Linq;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoSwd
{
    public abstract class AlgoSwd
    {
        public string Name { get; set; }
        public string DriverFeature { get; set; }
        public string Keywords { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public VoltageLevels IoVoltageLevels { get; set; }
        public uint AlgoTypeVersion { get; set; }
        public uint Version { get; set; }
        public uint AlgoFlavor { get; set; }
        public uint DeviceId { get; set; }
        public uint DriverId { get; set; }
        public string MemorySize { get; set; }
        public string DeviceMenuName { get; set; }
        public string PartNamesString { get; set; }
        public string DevicePackage { get; set; }
        public string AdapterListString { get; set; }
        public string FootNotes { get; set; }
        public long PageSize { get; set; }
        public long NumUserPages { get; set; }
        public byte[] ChipId { get; set; }
        public string[] PinResourceFilter { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }
        public Enum JobBceProcessEnum { get; set; }
        public Enum JobProcessEnum { get; set; }
        public List<int> AdapterIds { get; set; }
        public List<string> PartNames { get; set; }
        public object FpgaApi { get; set; }
        public VhdlMB3_V03Api FpgaApiMb3V03 { get; set; }
        public int DutId { get; set; }
        public List<MemoryRegionV4> MemoryRegions { get; } = new List<MemoryRegionV4>();
        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public IRun EraseOperation { get; set; }
        public List<IRun> PreRegionOperations { get; } = new List<IRun>();
        public List<IRun> PreRegionOperationsSet2 { get; } = new List<IRun>();
        public List<IRun> PostRegionOperations { get; } = new List<IRun>();
        public List<IRun> PostRegionOperationsSet2 { get; } = new List<IRun>();

        public abstract void Init();

        public abstract bool Validate(ref Collection<DriverValidationError> errors);

        public abstract string CollectDeviceInfo();

        protected uint CalculateDriverId(uint deviceId, uint version, uint algoTypeVersion, uint algoFlavor)
        {
            var bytes = new byte[16];
            BinaryPrimitives.WriteUInt32LittleEndian(bytes, deviceId);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4), version);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(8), algoTypeVersion);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(12), algoFlavor);
            return Crc32.HashToUInt32(bytes);
        }

        protected List<int> CreateAdapterListFromAdapterString(string adapters)
        {
            return adapters.Split(',').Select(a => int.Parse(a.Trim())).ToList();
        }

        protected List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return partNames.Split(',').Select(p => p.Trim()).ToList();
        }

        /// <summary> Asks each operation to validate itself; true when every one of them reports valid. </summary>
        protected bool ValidateOperations(ref Collection<DriverValidationError> errors, params List<IRun>[] operationLists)
        {
            var valid = true;
            foreach (var operation in operationLists.SelectMany(list => list))
            {
                valid &= operation.Validate(errors);
            }
            return valid;
        }
    }

    public static class SwdCommand
    {
        public const uint SWD_DP_IDCODE_RD = 0xA5;
        public const uint SWD_DP_CTRLSTAT_WR = 0xA9;
        public const uint SWD_DP_CTRLSTAT_RD = 0x8D;
        public const uint SWD_DP_SELECT_WR = 0xB1;
        public const uint SWD_DP_RDBUFF_RD = 0xBD;
        public const uint SWD_AP_CSW_WR = 0xA3;
        public const uint SWD_AP_TAR_WR = 0x8B;
        public const uint SWD_AP_DRW_RD = 0x9F;
        public const uint SWD_AP_IDR_RD = 0x9F;
    }

    public static class SwdRegisterBits
    {
        public const uint SWD_DP_CTRLSTAT_CSYSPWRUPREQ = 0x40000000;
        public const uint SWD_DP_CTRLSTAT_CDBGPWRUPREQ = 0x10000000;
        public const uint SWD_DP_CTRLSTAT_ORUNDETECT = 0x1;
        public const uint SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK = 0xA0000000;
        public const uint SWD_AP_CSW_16BIT = 0x1;
        public const uint SWD_AP_CSW_32BIT = 0x2;
        public const uint SWD_AP_CSW_ADDRINC = 0x10;
        public const uint DHCSR_C_DEBUGEN = 0xA05F0001;
        public const uint DHCSR_C_HALT = 0xA05F0002;
        public const uint DHCSR_S_HALT = 0x20000;
        public const uint DEMCR_VC_CORERESET = 0x1;
        public const uint AIRCR_SYSRESETREQ = 0x05FA0004;
        public const uint CORTEXMX_WR_XPSR = 0x10010;
        public const uint XPSR_THUMB_BIT = 0x01000000;
    }

    public static class SwdAddressOffset
    {
        public const uint CPUID_ADDR_OFFSET = 0xD00;
        public const uint AIRCR_ADDR_OFFSET = 0xD0C;
        public const uint DHCSR_ADDR_OFFSET = 0xDF0;
        public const uint DEMCR_ADDR_OFFSET = 0xDFC;
    }

    public static class FlashAddressOffset
    {
        public const uint FLASH_OBR = 0x4002201C;
        public const uint DEV_FLASH_SIZE_IDR = 0x1FFFF7CC;
        public const uint DEV_UNIQUE_IDR1 = 0x1FFFF7AC;
        public const uint DEV_UNIQUE_IDR2 = 0x1FFFF7B0;
        public const uint DEV_UNIQUE_IDR3 = 0x1FFFF7B4;
    }

    public static class FlashBitMask
    {
        public const uint FLASH_OBR_IWDG_SW_BITMSK = 0x100;
    }

    public static class IwdgAddressOffset
    {
        public const uint IWDG_BASE = 0x40003000;
    }

    public static class IwdgRegisterOffset
    {
        public const uint IWDG_KR = 0x0;
        public const uint IWDG_PR = 0x4;
    }
}
