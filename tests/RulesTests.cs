/*
 * Builds .nvs and .pf5 files in a temporary folder and checks three things: FileData parsing, the
 * UtilityMethods filters that match files to a DeviceDetails, and a round trip from PF5XmlWriter
 * back through FileData. xUnit makes a new instance for each test, so every test gets its own
 * folder and its own device, which it may change freely. Dispose deletes the folder and everything
 * in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PF520USBApp.Tests
{
    /// <summary>
    /// The rules that need no drive: which files fit the device, how .nvs files are read, and
    /// what a .pf5 file reads back as.
    /// </summary>
    public sealed class RulesTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps separate runs from sharing a folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "pf520-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Drive family 150 and peripheral family 151 are the product codes the tests below treat
        /// as fitting. A file's DriveDLXSize is compared with the size of 116 here.
        /// </summary>
        private readonly DeviceDetails device = new DeviceDetails
        {
            DriveBrand = 1, DriveFamily = 150, DriveDLXSize = 116,
            HasPeripheral = true, PeripheralBrand = 1, PeripheralFamily = 151, PeripheralConfig = 1
        };

        public RulesTests()
        {
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// FileData parses in its constructor, so a bad file throws here, and the FormatException
        /// check relies on that.
        /// </summary>
        private FileData Nvs(string name, string text)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return new FileData(path);
        }

        [Fact]
        public void NvsFieldsAreReadInHexOrDecimalAndADataFileNameIsRequired()
        {
            // The [Device] header line is accepted. 0x0001 and 0x96 read as hex, giving 1 and 150,
            // while 22136 reads as decimal.
            FileData file = Nvs("a.nvs", "[Device]\nIdentity1 = 0x0001, 22136, 0x96\nDialogNewRevision = 2.006\nDataFileName = drive_2.bin\n");
            Assert.Equal(new[] { 1, 22136, 150 }, new int[] { file.FlashVendorId, file.FlashProductId, file.FlashProductCode });
            Assert.Equal("2.006", file.FileDescription);
            Assert.Equal("drive_2.bin", file.FlashDataFile);

            // Without DataFileName the file is rejected even though its identity line is valid.
            Assert.Throws<FormatException>(() => Nvs("b.nvs", "Identity1 = 1, 22136, 150\nDialogNewRevision = 2.006\n"));
        }

        [Fact]
        public void FlashFilesFitTheDriveOrItsPeripheral()
        {
            var files = new List<FileData>
            {
                Nvs("drive.nvs", "Identity1 = 1, 1, 150\nDataFileName = d.bin\n"),
                Nvs("peripheral.nvs", "Identity1 = 1, 1, 151\nDataFileName = p.bin\n"),
                Nvs("family.nvs", "Identity1 = 1, 1, 152\nDataFileName = f.bin\n"),
                Nvs("brand.nvs", "Identity1 = 2, 1, 150\nDataFileName = b.bin\n"),
            };

            // Vendor id must equal the brand, and product code must equal the drive or peripheral
            // family. 152 matches neither family and vendor 2 fails the brand, so two files
            // remain, in input order.
            Assert.Equal(new[] { "drive.nvs", "peripheral.nvs" }, UtilityMethods.GetValidFlashFiles(files, device).Select(f => Path.GetFileName(f.Path)));
        }

        [Fact]
        public void DownloadOptionsFollowWhatTheFileAndTheDeviceShare()
        {
            var file = new FileData();
            DeviceDetails details = file.FileDeviceDetails;
            details.DriveBrand = 1;
            details.DriveFamily = 150;
            details.DriveDLXSize = 116;
            details.DriveDLXBlob.Add(new byte[58]);
            details.DriveDLXMessages.Add(new byte[4]);
            // With DLX size 116 on both the file and the device, the blob is chosen and the
            // messages are left out, though the file carries both.
            Assert.Equal(UploadDownloadOptions.Drive | UploadDownloadOptions.DLXBlob, UtilityMethods.GetDownloadOptions(file, device));

            // A blob of another size gives way to the messages.
            details.DriveDLXSize = 58;
            Assert.Equal(UploadDownloadOptions.Drive | UploadDownloadOptions.DLXMessages, UtilityMethods.GetDownloadOptions(file, device));

            details.HasPeripheral = true;
            details.PeripheralBrand = 1;
            details.PeripheralFamily = 151;
            details.PeripheralConfig = 1;
            // Brand 1, family 151 and config 1 match the device's peripheral, so Peripheral joins
            // the drive options.
            Assert.Equal(UploadDownloadOptions.Drive | UploadDownloadOptions.DLXMessages | UploadDownloadOptions.Peripheral, UtilityMethods.GetDownloadOptions(file, device));

            // A file for another drive still fits through its peripheral, and not at all without it.
            details.DriveFamily = 152;
            Assert.Equal(UploadDownloadOptions.Peripheral, UtilityMethods.GetDownloadOptions(file, device));
            device.HasPeripheral = false;
            // With the drive family wrong and the device's peripheral gone, the file matches
            // nothing, and GetValidDownloadFiles drops it.
            Assert.Empty(UtilityMethods.GetValidDownloadFiles(new List<FileData> { file }, device));
        }

        [Fact]
        public void AWrittenPf5FileReadsBackTheSame()
        {
            var details = new DeviceDetails { DriveBrand = 1, DriveFamily = 150, DriveConfig = 2, DriveMajorRev = 2, DriveMinorRev = 5, HasPeripheral = true, PeripheralFamily = 151 };
            details.DriveParameters.Add(new Parameter(3, 33));
            details.DriveDLXMessages.Add(new byte[] { 1, 2, 0xFF });
            details.PeripheralParameters.Add(new Parameter(4, 44));
            details.PeripheralCustomGroups.Add(new CustomGroup("Comm", new List<ushort> { 4, 5 }));
            string path = Path.Combine(folder, "file.pf5");
            using (var writer = new PF5XmlWriter(path))
            {
                // Only DLXMessages is chosen, so the read-back DriveDLXBlob is expected empty. The
                // using block ends the writer before FileData reads the path.
                writer.WriteEntireXml(details, UploadDownloadOptions.Drive | UploadDownloadOptions.Peripheral | UploadDownloadOptions.DLXMessages);
            }

            DeviceDetails read = new FileData(path).FileDeviceDetails;
            Assert.Equal(details.ToString(), read.ToString());
            Assert.Equal(new[] { "3=33" }, UploadTests.Describe(read.DriveParameters));
            Assert.Equal(new byte[] { 1, 2, 0xFF }, read.DriveDLXMessages.Single());
            Assert.Empty(read.DriveDLXBlob);
            Assert.Equal(new[] { "4=44" }, UploadTests.Describe(read.PeripheralParameters));
            Assert.Equal(new[] { "Comm:4,5" }, read.PeripheralCustomGroups.Select(UploadTests.Describe));
        }

        public void Dispose()
        {
            // The recursive delete removes every file the test wrote.
            Directory.Delete(folder, true);
        }
    }
}
