// The start: a console program that does the host's part of one job on one part, on the stand-in
// for the programmer and its chip (stubs/AlgoPhy.cs).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using AlgoFoundation;
using AlgoPhy;
using AlgoStm32F0;
using AlgoStm32F0.AlgoStm32F0x0;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace Example
{
    /// <summary>
    /// Parses the settings, builds the chosen driver and the API with its chip, then powers up,
    /// runs the job queue and optional reads, and always powers down. Exit code 0 means success, 1
    /// a failed step or validation, and 2 bad arguments.
    /// </summary>
    public static class Program
    {
        private const string Usage = @"Usage: dotnet run --project example -- [settings]
  --part STM32F078CBT6|STM32F030C6T6     the part (default STM32F078CBT6)
  chip in the socket (default: the part's own, not protected):
  --dev-id N  --rev-id N  --flash-kb N  --uid N,N,N  --protected
  job:
  --flow JobFileProcessing|IndividualRegionEraseBlankCheck|FullFlow   (default JobFileProcessing)
  --bce EraseBlankCheck|EraseOnly|EraseCheck|BlankCheckOnly|BlankCheckEraseBlankCheck
  --job ProgramVerify|VerifyOnly         (default ProgramVerify)
  --regions 0,1                          0 flash, 1 option bytes (default 0)
  --image FILE                           the flash image
  --option NAME=VALUE                    an option byte by its setting name (RDP, USER Option Byte, Data 0, WRP0, ...)
  --check-rev-id N                       check the REV_ID as well
  --read-flash FILE  --read-options FILE read back after the job
Numbers are decimal or 0x-prefixed hex.";

        public static int Main(string[] args)
        {
            var settings = new Dictionary<string, List<string>>();
            for (var i = 0; i < args.Length; i++)
            {
                // Every argument must be a --name, and each one except --protected needs a
                // following value, so a valued name in last place is a usage error.
                if (!args[i].StartsWith("--") || (args[i] != "--protected" && i + 1 == args.Length))
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
                var key = args[i].Substring(2);
                if (!settings.ContainsKey(key))
                    settings[key] = new List<string>();
                // Repeated names collect their values and Get returns the last one; --protected
                // stores an empty value.
                settings[key].Add(key == "protected" ? "" : args[++i]);
            }
            string Get(string key, string fallback) => settings.TryGetValue(key, out var values) ? values.Last() : fallback;

            var part = Get("part", "STM32F078CBT6");
            // Only these two part names are accepted; any other leaves driver null.
            var driver = part == "STM32F078CBT6" ? new AlgoStm32F0.AlgoStm32F0() : part == "STM32F030C6T6" ? new AlgoStm32F0X0() : null;
            if (driver == null)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            // By default the RDP pair is 0xAA/0x55 and every other byte is 0xFF with complement
            // 0x00. --protected changes the RDP pair to 0x00/0xFF, so on reset the API sets the
            // read-protect bit in FLASH_OBR because byte 0 is not 0xAA.
            var optionBytes = new byte[] { 0xAA, 0x55, 0xFF, 0, 0xFF, 0, 0xFF, 0, 0xFF, 0, 0xFF, 0, 0xFF, 0, 0xFF, 0 };
            if (settings.ContainsKey("protected"))
                (optionBytes[0], optionBytes[1]) = (0x00, 0xFF);
            var uid = Get("uid", "0x00420031,0x31385117,0x20353848").Split(',').Select(Number).ToArray();
            // Device ID and flash size default to the driver's own McuId and McuFlashSize, passed
            // through text so that Number parses them like the settings.
            var api = new VhdlMB3_V03Api((ushort)Number(Get("dev-id", driver.McuId.ToString())), (ushort)Number(Get("rev-id", "0x1000")),
                Number(Get("flash-kb", driver.McuFlashSize.ToString())), uid, optionBytes);

            driver.FpgaApi = api;
            driver.DutId = 1;
            if (settings.ContainsKey("bce"))
                driver.JobBceProcessEnum = Enum.Parse<JobBceProcessEraseBlankCheck>(Get("bce", null));
            // Any job value other than VerifyOnly selects ProgramVerify.
            driver.JobProcessEnum = Get("job", "ProgramVerify") == "VerifyOnly" ? JobProcessVerify.VerifyOnly : JobProcessProgramVerify.ProgramVerify;
            driver.Init();

            var host = new Host(driver, api);
            if (settings.ContainsKey("image"))
                host.Image = File.ReadAllBytes(Get("image", null));
            // MemoryRegions are read after Init, which gives the regions their indexes.
            var options = driver.MemoryRegions[RegionMappings.OptionBytesRegion];
            foreach (var option in settings.GetValueOrDefault("option", new List<string>()))
            {
                // The name is the text before the first '=' and the value the text after the last.
                // The name matches a Configurable name up to its first ':', ignoring case; for
                // example, 'rdp=0xAA' sets the RDP setting to 0xAA.
                var (name, value) = (option.Split('=')[0].Trim(), option.Split('=').Last());
                var property = options.GetType().GetProperties().FirstOrDefault(p =>
                    p.GetCustomAttribute<ConfigurableAttribute>()?.Name.Split(':')[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase) == true);
                if (property == null)
                {
                    Console.Error.WriteLine($"No option byte setting named {name}");
                    return 2;
                }
                ((ImageSpecialFeatureInv)property.GetValue(options)).Value = (byte)Number(value);
            }
            if (settings.ContainsKey("check-rev-id"))
            {
                // The cast needs the first pre-region operation to be an AlgoStm32F0IdCheck;
                // otherwise it throws.
                var idCheck = (AlgoStm32F0IdCheck)driver.PreRegionOperations[0];
                idCheck.CheckRevId = true;
                idCheck.McuRefId = (ushort)Number(Get("check-rev-id", null));
            }

            var errors = new Collection<DriverValidationError>();
            // Validation messages print even when the setup is valid; an invalid setup stops with
            // 1 before the target is powered.
            var valid = driver.Validate(ref errors);
            foreach (var error in errors)
                Console.WriteLine($"Validate: {error.Code} {error.Message}");
            if (!valid)
                return 1;

            Console.WriteLine($"{driver.DeviceMenuName} ({driver.Name}), driver id 0x{driver.DriverId:X8}");
            // A failed power-up leaves ok false, so no queued step runs, yet the finally block
            // still powers down.
            var ok = Step(driver.PowerUp.Name, () => driver.PowerUp.Run());
            try
            {
                var regions = Get("regions", "0").Split(',').Select(int.Parse).ToArray();
                var queue = ((IDriverOperationQueue)driver).ConstructOperationQueue(Enum.Parse<ExecutionFlowType>(Get("flow", "JobFileProcessing")), regions);
                // Steps stop at the first failure, and the rest of the queue is left undone.
                while (ok && queue.Count > 0)
                {
                    var operation = queue.Dequeue();
                    ok = Step(Describe(driver, operation), () => host.Run(operation));
                }
                if (ok && settings.ContainsKey("read-flash"))
                    ok = Step("Read flash", () => File.WriteAllBytes(Get("read-flash", null), host.Read(driver.MemoryRegions[RegionMappings.FlashRegion])));
                if (ok && settings.ContainsKey("read-options"))
                    ok = Step("Read option bytes", () => File.WriteAllBytes(Get("read-options", null), host.Read(options)));
                if (ok)
                    Console.WriteLine($"Device info: {driver.CollectDeviceInfo()}");
            }
            finally
            {
                // Power down runs on every path out of the try, and &= lets its failure alone make
                // the exit code 1.
                ok &= Step(driver.PowerDown.Name, () => driver.PowerDown.Run());
            }
            return ok ? 0 : 1;
        }

        private static uint Number(string text)
        {
            text = text.Trim();
            // Hex needs a 0x prefix, which the base-16 conversion accepts; for example, '0x1F' and
            // '31' both give 31. A malformed number throws a FormatException, which Step does not
            // catch.
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToUInt32(text, 16) : uint.Parse(text);
        }

        private static string Describe(AlgoStm32F0.AlgoStm32F0 driver, DriverOperation operation)
        {
            if (operation.Operation != null)
                return operation.Operation.Name;
            // Operations without their own IRun are named from their type, and the fallback label
            // covers the region sequence.
            var what = operation.Type switch
            {
                DriverOperationType.RegionBlankCheck => "Blank check",
                DriverOperationType.RegionWrite => "Program",
                DriverOperationType.RegionVerify => "Verify",
                DriverOperationType.RegionEraseBlankCheck => "Erase and blank check",
                _ => "Program and verify"
            };
            return $"{what}: {string.Join(", ", operation.RegionIds.Select(id => driver.MemoryRegions[id].Name))}";
        }

        /// <summary>
        /// Only a ViperException counts as a failed step, printed with its error code and trimmed
        /// message; any other exception passes through.
        /// </summary>
        private static bool Step(string name, Action action)
        {
            try
            {
                action();
                Console.WriteLine($"{name}: ok");
                return true;
            }
            catch (ViperException e)
            {
                Console.WriteLine($"{name}: {e.ErrorCode} - {e.Message.Trim()}");
                return false;
            }
        }
    }
}
