/*
 * Flashes a bin through FlashProgress against a DriveStandIn and checks three results: the
 * messages returned by DriveStandIn.Run, the statusLabel text, and the drive's Log and ImagePath.
 * The Flash helper writes a .nvs naming the bin into the drive folder, hosts the FlashProgress and
 * runs it, so each test supplies only the bin and the port.
 */
using System.IO;
using System.Linq;
using PF520USBApp.Flash;
using Xunit;

namespace PF520USBApp.Tests
{
    public class FlashTests
    {
        private static FlashProgress Flash(DriveStandIn drive, string binName, out string messages, byte port = 0)
        {
            string nvs = Path.Combine(drive.Folder, "drive.nvs");
            // Product code 150 is the drive family the connected drive reports in the MainForm
            // tests. The bin name goes into DataFileName as given, and the missing-bin test shows
            // it is looked for in drive.Folder beside the .nvs.
            File.WriteAllText(nvs, "Identity1 = 0x0001, 0x5678, 150\nDialogNewRevision = 2.006\nDataFileName = " + binName + "\n");
            var flash = new FlashProgress { FlashFile = new FileData(nvs), Port = port };
            // Host comes before Run. Run returns the operation's messages as one string, which the
            // tests expect to be empty on success.
            DriveStandIn.Host(flash);
            messages = DriveStandIn.Run(flash);
            return flash;
        }

        [Fact]
        public void FlashSendsTheBinIntoTheDriveAndResetsIt()
        {
            using (var drive = new DriveStandIn())
            {
                // The byte cast keeps the low eight bits, so i = 40 gives 280 and stores 24. The
                // 1000 bytes are compared byte for byte with what reaches ImagePath.
                byte[] image = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
                File.WriteAllBytes(Path.Combine(drive.Folder, "drive.bin"), image);
                string messages;
                FlashProgress flash = Flash(drive, "drive.bin", out messages);

                Assert.Equal(string.Empty, messages);
                Assert.Equal("Flash Complete", flash.Controls["statusLabel"].Text);
                Assert.Equal(image, File.ReadAllBytes(drive.ImagePath));
                // The reset and the loopback must appear back to back in the log, in this order.
                Assert.Contains("port 0 reset\nloopback\n", drive.Log);
            }
        }

        [Fact]
        public void FlashingThePeripheralSendsTheBinToItAndResetsIt()
        {
            using (var drive = new DriveStandIn())
            {
                File.WriteAllBytes(Path.Combine(drive.Folder, "peripheral.bin"), Enumerable.Repeat((byte)1, 100).ToArray());
                string messages;
                // Port 1 is the peripheral's port, and the log must show no flash traffic on port
                // 0.
                Flash(drive, "peripheral.bin", out messages, 1);

                Assert.Equal(string.Empty, messages);
                Assert.Contains("port 1 flash transfer at 57\n", drive.Log);
                Assert.Contains("port 1 reset\n", drive.Log);
                Assert.DoesNotContain("port 0 flash", drive.Log);
            }
        }

        [Fact]
        public void AMissingBinFailsTheFlash()
        {
            using (var drive = new DriveStandIn())
            {
                string messages;
                FlashProgress flash = Flash(drive, "missing.bin", out messages);

                Assert.StartsWith("Reading bin file \"" + Path.Combine(drive.Folder, "missing.bin") + "\" failed.", messages);
                Assert.Equal("The Flash operation has failed.", flash.Controls["statusLabel"].Text);
                // An unreadable bin must stop the flash before anything starts on the drive.
                Assert.DoesNotContain("flash start", drive.Log);
            }
        }
    }
}
