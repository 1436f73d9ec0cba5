/*
 * Runs uploads from a DriveStandIn into .pf5 files and checks them by reading back with
 * PF5XMLReader, and also runs two direct reads through CommunicationHandler. The full uploads use
 * the UploadProgress found among a shown MainForm's controls. The failure tests host an
 * UploadProgress of their own with DriveStandIn.Host, which is disposed with it. DriveStandIn
 * takes answers, to cut off its replies, and editState, to rewrite its state text, and its Log
 * records what was read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PF520USBApp.Upload;
using Xunit;

namespace PF520USBApp.Tests
{
    public class UploadTests
    {
        /// <summary>
        /// Formats a group as Name:1,2,3 so that groups can be compared as plain strings.
        /// </summary>
        internal static string Describe(CustomGroup group)
        {
            return group.GroupName + ":" + string.Join(",", group.Parameters);
        }

        internal static IEnumerable<string> Describe(IEnumerable<Parameter> parameters)
        {
            // Formats each parameter as number=value, for example 3=33.
            return parameters.Select(p => p.Number + "=" + p.Value);
        }

        /// <summary>
        /// Gives the peripheral of the example state one DLX section of its own (the drive has two).
        /// </summary>
        internal static string PeripheralWithDlx(string state)
        {
            // The 0x4021 entry changes from 1 to 3, and a dlx field of 58 bytes of 0x5A, written
            // as hex pairs, is added. The match text must appear exactly as written, or Replace
            // leaves the state unchanged.
            return state.Replace("\"0x4021\": 1},", "\"0x4021\": 3}, \"dlx\": \"" + string.Concat(Enumerable.Repeat("5A", 58)) + "\",");
        }

        [Fact]
        public void UploadWritesTheDriveAndPeripheralConfigurationToAPf5File()
        {
            using (var drive = new DriveStandIn())
            using (var form = new MainForm())
            {
                form.Show();
                var upload = form.Controls.OfType<UploadProgress>().Single();
                upload.UploadPath = Path.Combine(drive.Folder, "upload.pf5");
                // With DLXBlob chosen, the drive's DLX data is expected back in DriveDLXBlob.
                upload.SelectedOptions = UploadDownloadOptions.Drive | UploadDownloadOptions.Peripheral | UploadDownloadOptions.DLXBlob;

                Assert.Equal(string.Empty, DriveStandIn.Run(upload));
                Assert.Equal("Upload Complete", upload.Controls["statusLabel"].Text);

                DeviceDetails file = new PF5XMLReader(upload.UploadPath).GetDeviceInfo();
                Assert.Equal(new[] { 1, 150, 2, 2, 5, 151 }, new int[] { file.DriveBrand, file.DriveFamily, file.DriveConfig, file.DriveMajorRev, file.DriveMinorRev, file.PeripheralFamily });
                Assert.Equal(Enumerable.Range(1, 30).Select(n => n + "=" + (n * 10)), Describe(file.DriveParameters));
                Assert.Equal(new[] { "Speed:1,2,3", "Motor:7,8,9" }, file.DriveCustomGroups.Select(Describe));
                // Joined together, the sections must hold bytes 0 to 115, the DLX size of 116 that
                // the MainForm tests detect.
                Assert.Equal(Enumerable.Range(0, 116).Select(i => (byte)i), file.DriveDLXBlob.SelectMany(section => section));
                // Peripheral parameter n holds 500 + n, so the values run from 1=501 to 5=505.
                Assert.Equal(Enumerable.Range(1, 5).Select(n => n + "=" + (500 + n)), Describe(file.PeripheralParameters));
                Assert.Equal(new[] { "Comm:4,5" }, file.PeripheralCustomGroups.Select(Describe));
            }
        }

        [Fact]
        public void APeripheralWithDlxHasItsOwnDlxDataUploaded()
        {
            using (var drive = new DriveStandIn(editState: PeripheralWithDlx))
            using (var form = new MainForm())
            {
                form.Show();
                var upload = form.Controls.OfType<UploadProgress>().Single();
                upload.UploadPath = Path.Combine(drive.Folder, "upload.pf5");
                // Only Peripheral is chosen, yet the peripheral's own DLX bytes are expected in
                // the file.
                upload.SelectedOptions = UploadDownloadOptions.Peripheral;

                Assert.Equal(string.Empty, DriveStandIn.Run(upload));
                Assert.Equal(Enumerable.Repeat((byte)0x5A, 58), new PF5XMLReader(upload.UploadPath).GetDeviceInfo().PeripheralDLXBlob.SelectMany(section => section));
            }
        }

        [Fact]
        public void AFileThatCannotBeWrittenIsReportedAndFailsTheUpload()
        {
            using (var drive = new DriveStandIn())
            using (var upload = new UploadProgress())
            using (DriveStandIn.Host(upload))
            {
                // A folder cannot be written as a file.
                upload.UploadPath = drive.Folder;
                upload.SelectedOptions = UploadDownloadOptions.Peripheral;

                // Makes a window used from another thread than its own throw, as Windows does
                // under a debugger.
                Control.CheckForIllegalCrossThreadCalls = true;
                // The setting is static, so the finally restores it for later tests whatever Run
                // does.
                try
                {
                    // The message must end by naming the path that could not be written.
                    Assert.EndsWith("File location: " + drive.Folder + "\n", DriveStandIn.Run(upload));
                }
                finally
                {
                    Control.CheckForIllegalCrossThreadCalls = false;
                }

                Assert.Equal("The upload operation has failed.", upload.Controls["statusLabel"].Text);
            }
        }

        [Fact]
        public void ADriveThatStopsAnsweringFailsTheUploadAndKeepsNoFile()
        {
            // Six answers take the upload into its second block of parameters.
            using (var drive = new DriveStandIn(answers: 6))
            using (var upload = new UploadProgress())
            using (DriveStandIn.Host(upload))
            {
                upload.UploadPath = Path.Combine(drive.Folder, "upload.pf5");
                // The earlier file must be gone after the failure, so a failed upload leaves
                // nothing at the path.
                File.WriteAllText(upload.UploadPath, "an earlier file");
                upload.SelectedOptions = UploadDownloadOptions.Drive;

                Assert.Equal("Unable to communicate with the drive.\n\nIs the drive attached and connected?\n", DriveStandIn.Run(upload));
                Assert.Equal("The upload operation has failed.", upload.Controls["statusLabel"].Text);
                Assert.False(File.Exists(upload.UploadPath));
            }
        }

        [Fact]
        public void ParametersEndingOnAFullBlockAreAllRead()
        {
            // Removing 29 and 30 leaves parameters 1 to 28, which the test treats as ending on a
            // full block. All 28 must come back in order, none lost and none repeated.
            using (new DriveStandIn(editState: state => state.Replace(", \"29\": 290, \"30\": 300", string.Empty)))
            {
                var parameters = new List<Parameter>();
                Assert.Equal(MessageResult.Success, new CommunicationHandler().UploadParameters(parameters, 0));
                Assert.Equal(Enumerable.Range(1, 28).Select(n => n + "=" + (n * 10)), Describe(parameters));
            }
        }

        [Fact]
        public void AZeroEntryEndsACustomGroup()
        {
            using (var drive = new DriveStandIn())
            {
                var groups = new List<CustomGroup>();
                Assert.Equal(MessageResult.Success, new CommunicationHandler().UploadCustomGroups(groups, 0));
                // Motor is still read after Speed ends early, so a zero entry ends only its own
                // group.
                Assert.Equal(new[] { "Speed:1,2,3", "Motor:7,8,9" }, groups.Select(Describe));

                // Speed has five slots; the read stops at the zero in its fourth.
                Assert.Contains("'0x3f04'", drive.Log);
                Assert.DoesNotContain("'0x3f05'", drive.Log);
            }
        }
    }
}
