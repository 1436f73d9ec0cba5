using System.Collections.Generic;
using System.IO;
using System.Linq;
using PF520USBApp.Download;
using Xunit;

namespace PF520USBApp.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// Writes a .pf5 file for the stand-in drive: parameter 5, two custom groups and the
        /// given number of DLX sections.
        /// </summary>
        private static FileData WriteFile(string folder, int dlxSections)
        {
            var details = new DeviceDetails { DriveBrand = 1, DriveFamily = 150, DriveConfig = 2, DriveMajorRev = 2, DriveMinorRev = 5 };
            details.DriveParameters.Add(new Parameter(5, 555));
            details.DriveCustomGroups.Add(new CustomGroup("Fans", new List<ushort> { 4, 6 }));
            details.DriveCustomGroups.Add(new CustomGroup("Pumps", new List<ushort> { 9 }));
            for (int i = 0; i < dlxSections; i++)
            {
                details.DriveDLXBlob.Add(Enumerable.Repeat((byte)0xAA, 58).ToArray());
            }

            string path = Path.Combine(folder, "download.pf5");
            using (var writer = new PF5XmlWriter(path))
            {
                writer.WriteEntireXml(details, UploadDownloadOptions.Drive | UploadDownloadOptions.DLXBlob);
            }

            return new FileData(path);
        }

        [Fact]
        public void DownloadWritesTheFilesConfigurationIntoTheDrive()
        {
            using (var drive = new DriveStandIn())
            using (var form = new MainForm())
            using (var download = new DownloadProgress())
            using (DriveStandIn.Host(download))
            {
                form.Show();
                download.DownloadFile = WriteFile(drive.Folder, 2);
                download.SelectedOptions = UtilityMethods.GetDownloadOptions(download.DownloadFile, form.ConnectedDevice);

                Assert.Equal(string.Empty, DriveStandIn.Run(download));
                Assert.Equal("Download Complete", download.Controls["statusLabel"].Text);

                // Parameter 5 comes from the file, parameter 6 from the reset to defaults.
                ushort[] values;
                DriveMessages.SendReadRegisters(0, new ushort[] { 5, 6 }, out values);
                Assert.Equal(new ushort[] { 555, 60 }, values.Take(2));

                // Each group goes to its own table: group i at 0x3f00 less 0x100 * i.
                Assert.Contains("port 0 write text 0x3f00: ['Fans', '']\nport 0 write register 0x3f01 = 4\nport 0 write register 0x3f02 = 6\nport 0 write text 0x3e00: ['Pumps', '']\nport 0 write register 0x3e01 = 9\n", drive.Log);

                byte[] section;
                DriveMessages.SendReadDlxBlob(0, 1, out section);
                Assert.Equal(Enumerable.Repeat((byte)0xAA, 58), section);
            }
        }

        [Fact]
        public void ThePeripheralsDlxDataGoesToThePeripheral()
        {
            using (var drive = new DriveStandIn(editState: UploadTests.PeripheralWithDlx))
            {
                // One section, the peripheral's size: the drive holds two.
                var blob = new DeviceDetails { HasPeripheral = true };
                blob.PeripheralDLXBlob.Add(Enumerable.Repeat((byte)0xBB, 58).ToArray());
                Assert.Equal(string.Empty, DownloadPeripheral(drive, blob));
                Assert.Contains("port 1 write DLX section 0\n", drive.Log);

                // A 130-byte message goes in three CIP fragments.
                var messages = new DeviceDetails { HasPeripheral = true };
                messages.PeripheralDLXMessages.Add(new byte[130]);
                Assert.Equal(string.Empty, DownloadPeripheral(drive, messages));
                Assert.Contains("port 1 CIP send fragment 2\n", drive.Log);
            }
        }

        private static string DownloadPeripheral(DriveStandIn drive, DeviceDetails details)
        {
            string path = Path.Combine(drive.Folder, "peripheral.pf5");
            using (var writer = new PF5XmlWriter(path))
            {
                writer.WriteEntireXml(details, UploadDownloadOptions.Peripheral);
            }

            using (var download = new DownloadProgress { DownloadFile = new FileData(path), SelectedOptions = UploadDownloadOptions.Peripheral })
            using (DriveStandIn.Host(download))
            {
                return DriveStandIn.Run(download);
            }
        }

        [Fact]
        public void DlxDataOfAnotherSizeFailsTheDownloadAndResetsTheParameters()
        {
            using (var drive = new DriveStandIn())
            using (var download = new DownloadProgress())
            using (DriveStandIn.Host(download))
            {
                download.DownloadFile = WriteFile(drive.Folder, 3);
                download.SelectedOptions = UploadDownloadOptions.Drive | UploadDownloadOptions.DLXBlob;

                Assert.Equal("DLX size (174) different from the size in device (116). Cancelling download\n", DriveStandIn.Run(download));
                Assert.Equal("The download operation has failed.", download.Controls["statusLabel"].Text);
                Assert.DoesNotContain("write DLX", drive.Log);
                Assert.EndsWith("port 0 write register 0x4012 = 3\n", drive.Log);
            }
        }
    }
}
