/*
 * Runs the program end to end on two parts, checking that flash read back starts with the
 * 3000-byte image and that an option setting lands, then that a device id of 0x444 makes it return
 * 1.
 */
using System.IO;
using System.Linq;
using Example;
using Xunit;

namespace Tests
{
    public class ExampleTests
    {
        [Fact]
        public void ExampleRunsAJobOnEitherPartAndEndsNonZeroOnAFailingOperation()
        {
            var directory = Directory.CreateTempSubdirectory().FullName;
            var (image, flash, options) = (Path.Combine(directory, "image.bin"), Path.Combine(directory, "flash.bin"), Path.Combine(directory, "options.bin"));
            File.WriteAllBytes(image, Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray());

            foreach (var part in new[] { "STM32F078CBT6", "STM32F030C6T6" })
            {
                Assert.Equal(0, Program.Main(new[] { "--part", part, "--image", image, "--regions", "0,1", "--option", "Data 0=0x5A",
                    "--read-flash", flash, "--read-options", options }));
                Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(flash).Take(3000));
                // Option byte 4 holds the written 0x5A and byte 5 its complement 0xA5.
                Assert.Equal(new byte[] { 0x5A, 0xA5 }, File.ReadAllBytes(options).Skip(4).Take(2));
            }

            Assert.Equal(1, Program.Main(new[] { "--dev-id", "0x444" }));
            Directory.Delete(directory, true);
        }
    }
}
