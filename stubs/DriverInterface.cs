// Stand-in for the host SDK's driver interface: the operations a driver hands the host, the queue
// that orders them, validation errors and the configuration attributes, with the members that the
// drivers and the host call.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DataIO.Viper.DriverInterface.Driver
{
    public interface IOperation
    {
        string Name { get; }
        bool ModifiesDevice { get; }
        bool Validate(Collection<DriverValidationError> errors);
    }

    public interface IRun : IOperation
    {
        void Run();
    }

    public interface IConsumeDataV3 : IOperation
    {
        long SliceSize { get; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
        void EndRange(int[] rangeCrc);
    }

    public interface IRepeatDataV3 : IConsumeDataV3
    {
        long RepeatLength { get; }
        byte[] RepeatData { get; }
    }

    public interface IProduceDataV3 : IOperation
    {
        long SliceSize { get; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void Read(IMultiSlice slice);
        void EndRange(int[] rangeCrc);
    }

    public interface IMultiSlice
    {
        byte[] Data { get; }
        long Length { get; }
        long NumberOfSlices { get; }
        long SliceOffset { get; }
    }

    public interface IMemoryRegion
    {
        long SliceSizeBytes { get; }
    }

    public interface IRegionValidation
    {
        bool Validate(ref Collection<DriverValidationError> errors);
    }

    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    public class DriverValidationError
    {
        public DriverValidationError(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public int Code { get; }
        public string Message { get; }
    }

    public class DriverOperation
    {
        public DriverOperation(DriverOperationType type, IRun operation = null, int[] regionIds = null)
        {
            Type = type;
            Operation = operation;
            RegionIds = regionIds;
        }

        public DriverOperationType Type { get; }
        public IRun Operation { get; }
        public int[] RegionIds { get; }
    }

    public enum DriverOperationType
    {
        Run,
        PreRegionalOp = Run,
        Erase,
        EraseOp = Erase,
        RegionBlankCheck,
        BlankCheckOp = RegionBlankCheck,
        RegionWrite,
        ProgramOp = RegionWrite,
        RegionVerify,
        VerifyOp = RegionVerify,
        RegionEraseBlankCheck,
        RegionSequenceOperation
    }

    public enum ExecutionFlowType
    {
        JobFileProcessing,
        JobSequenceOperation = JobFileProcessing,
        IndividualRegionEraseBlankCheck,
        FullFlow
    }

    public enum ConfigurationAccess
    {
        ReadOnly,
        ReadWrite,
        READ_WRITE = ReadWrite,
        Admin
    }

    public enum ConfigurationPresentation
    {
        Hex,
        HEX = Hex,
        HexData,
        DropDownList
    }

    public enum Condition { IsTrue }

    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string name, ConfigurationAccess access, string description,
            ConfigurationPresentation presentation = ConfigurationPresentation.Hex)
        {
            Name = name;
        }

        public ConfigurableAttribute(string name, ConfigurationAccess access, string description, string group,
            ConfigurationPresentation presentation) : this(name, access, description, presentation)
        {
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class DependentConfigurableAttribute : Attribute
    {
        public DependentConfigurableAttribute(string name, Condition condition, object value)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class MemoryRegionAttribute : Attribute
    {
        public MemoryRegionAttribute(string core)
        {
        }
    }
}
