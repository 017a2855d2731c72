/*
 * Runs the built loader end to end against the Device program, one pair of processes per test,
 * each in its own temporary folder. Each run starts Device.dll on port 3 with serial number
 * 1A2B3C4D plus a mode and optional flash size, waits for its ready line, runs SH200BL.dll to
 * completion, and then closes the device's input so the device exits and prints its flash. Tests
 * check the loader's messages and the device's FLASH line.
 */
namespace SH200BL.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using Xunit;

    /// <summary>
    /// Each test starts the device stand-in in a folder of its own and runs the built loader there,
    /// as its users do.
    /// </summary>
    public class LoaderTests
    {
        static Process start(string program, string arguments, string folder)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, program) + " " + arguments);
            info.WorkingDirectory = folder;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        /// <summary>
        /// Returns what the loader and then the device printed.
        /// </summary>
        static (string, string) run_loader(string deviceArguments, string loaderArguments)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            Process device = start("Device.dll", "3 1A2B3C4D " + deviceArguments, folder);
            // Waiting for the ready line means the serial link exists before the loader tries to
            // open COM3.
            device.StandardOutput.ReadLine();

            string loaderOutput = start("SH200BL.dll", loaderArguments, folder).StandardOutput.ReadToEnd();
            // Closing input ends the device's Console.In.ReadToEnd, so it kills socat and exits;
            // without this, the ReadToEnd below would block forever.
            device.StandardInput.Close();
            return (loaderOutput, device.StandardOutput.ReadToEnd());
        }

        /// <summary>
        /// The image padded with 0xFF to whole 16-byte blocks, as the device prints it after the jump.
        /// </summary>
        static string flashed_image()
        {
            byte[] image = Properties.Resources.main;
            // Each byte gives two hex digits and each 16-byte block gives 32. For example, a
            // 20-byte image gives 40 digits, padded with 'F' to 64, which is two blocks.
            return "FLASH:<" + Convert.ToHexString(image).PadRight((image.Length + 15) / 16 * 32, 'F') + ">";
        }

        [Fact]
        public void no_arguments_are_refused()
        {
            (string loader, _) = run_loader("BOOT", "");
            Assert.StartsWith("*****", loader);
            Assert.Contains("ERROR:<COMMAND LINE PARAMETER INCORRECT>", loader);
        }

        [Fact]
        public void serial_number_that_is_not_hex_is_refused()
        {
            (string loader, _) = run_loader("BOOT", "3 1A2B3CXY");
            Assert.Contains("ERROR:<SERIAL NUMBER INCORRECT>", loader);
            Assert.DoesNotContain("MSG:<OPERATION MODE CHECK...>", loader);
        }

        [Fact]
        public void device_in_service_mode_is_updated()
        {
            (string loader, string device) = run_loader("BOOT", "3 1a2b3c4d");
            // The device compares its uppercase address with each frame's address and ignores
            // mismatches, so this passes only if the loader handles the lowercase serial number.
            Assert.Contains("MSG:<FIRMWARE UPDATE COMPLETED>", loader);
            Assert.EndsWith("Firmware uploaded succesfully. Device will be restarted ...\n", loader);
            Assert.Contains(flashed_image(), device);
        }

        [Fact]
        public void device_in_normal_mode_is_switched_then_updated()
        {
            (string loader, string device) = run_loader("NORM", "3 1A2B3C4D");
            int changed = loader.IndexOf("MSG:<OPERATION MODE CHANGE COMPLETED>");
            Assert.True(changed >= 0);
            // In normal mode, command 2 switches the device to service mode without an answer, so
            // the change must be reported before service mode is confirmed.
            Assert.True(loader.IndexOf("MSG:<OPERATION MODE IS SERVICE MODE>") > changed);
            Assert.Contains("MSG:<FIRMWARE UPDATE COMPLETED>", loader);
            Assert.Contains(flashed_image(), device);
        }

        [Fact]
        public void another_device_is_not_written()
        {
            (string loader, string device) = run_loader("BOOT", "3 11223344");
            // The device drops frames for another address, so the mode query gets no answer and
            // command 4 never arrives.
            Assert.Contains("ERROR:<OPERATION MODE INCORRECT>", loader);
            Assert.DoesNotContain("MSG:<FIRMWARE UPDATE...>", loader);
            Assert.DoesNotContain("FLASH:", device);
        }

        [Fact]
        public void image_larger_than_flash_is_not_jumped_to()
        {
            (string loader, string device) = run_loader("BOOT 32", "3 1A2B3C4D");
            // A 32-byte flash holds two blocks; a third gets the short answer [2, 3] instead of an
            // echo, and the loader must then not send the jump.
            Assert.Contains("ERROR:<FIRMWARE UPDATE>", loader);
            Assert.DoesNotContain("MSG:<DEVICE WILL BE RESTARTED...>", loader);
            Assert.DoesNotContain("FLASH:", device);
        }
    }
}
