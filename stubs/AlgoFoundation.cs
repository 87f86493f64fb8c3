// Stand-in for the host SDK's foundation types: error codes, job settings, voltages and the small
// value types that the drivers report their data in.
namespace AlgoFoundation
{
    public enum ErrorCodes
    {
        Fatal,
        AlgoFoundationDriverType,
        BlankCheckFailed,
        ChipIsReadProtected,
        ChipReadProtected,
        READ_PROTECTED,
        ERROR_DEVICE_READERROR,
        ERROR_DEVICE_WRONG_ID,
        ERROR_MICROBLAZE_BOOT,
        ERROR_OPERATION_INTERNALCONTROLLER_ERROR,
        OptionByteWriteError,
        OptionByteVerifyError,
        PROGRAM_MEMORY_FAILED,
        VERIFY_FAILED,
        VERIFY_MEMORY_VIPER_EXCEPTION
    }

    public enum JobBceProcessEraseBlankCheck
    {
        EraseBlankCheck = 1,
        EraseOnly,
        EraseCheck,
        BlankCheckOnly,
        BlankCheckEraseBlankCheck
    }

    // The job-process enums are compared as ints: ProgramVerify and GlobalRpvOperation share one
    // value, VerifyOnly and SingleRegionProgramCheckVerify another.
    public enum JobProcessProgramVerify { ProgramVerify = 1 }

    public enum JobProcessGmReadProgVerify { GlobalRpvOperation = 1 }

    public enum JobProcessVerify { VerifyOnly = 2 }

    public enum JobProcessSrProgCheckVerify { SingleRegionProgramCheckVerify = 2 }

    public enum VoltageLevels
    {
        V18,
        V33,
        V3_3 = V33
    }

    public enum ManufacturerList { Stm }

    public class AlgoVersioning
    {
        public AlgoVersioning(string version)
        {
            Version = version;
        }

        public string Version { get; }
    }

    public class Unique<T>
    {
        public Unique(T uniqueId)
        {
            UniqueID = uniqueId;
        }

        public T UniqueID { get; }
    }

    public class UniqueId<TKey, TValue>
    {
        public UniqueId(TKey version, TValue details)
        {
            Version = version;
            Details = details;
        }

        public TKey Version { get; }
        public TValue Details { get; }
    }
}
