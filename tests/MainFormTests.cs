/*
 * Shows MainForm with and without a DriveStandIn present, then checks what was detected through
 * ConnectedDevice and the statusLabel text.
 */
using Xunit;

namespace PF520USBApp.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void StartFindsTheDriveAndShowsIt()
        {
            using (var drive = new DriveStandIn())
            using (var form = new MainForm())
            {
                form.Show();
                DeviceDetails device = form.ConnectedDevice;
                Assert.True(device.Connected);
                // The values are brand, family, config and the two revision parts, in that order.
                Assert.Equal(new[] { 1, 150, 2, 2, 5 }, new int[] { device.DriveBrand, device.DriveFamily, device.DriveConfig, device.DriveMajorRev, device.DriveMinorRev });
                Assert.Equal("Test Drive", device.DriveFamilyText);
                Assert.Equal("Standard", device.DriveConfigText);
                Assert.Equal(116u, device.DriveDLXSize);
                Assert.True(device.HasPeripheral);
                Assert.Equal(151, device.PeripheralFamily);
                Assert.Equal("Test Peripheral", device.PeripheralFamilyText);
                // Major revision 2 and minor revision 5 appear as 2.005 after the family text.
                Assert.Equal("Connected: Test Drive 2.005", form.Controls["statusLabel"].Text);
            }
        }

        [Fact]
        public void StartWithNoDriveShowsDisconnected()
        {
            // The drive is created and disposed before the form exists, so no drive is open when
            // the form starts looking.
            new DriveStandIn().Dispose();
            using (var form = new MainForm())
            {
                form.Show();
                Assert.False(form.ConnectedDevice.Connected);
                Assert.Equal("Disconnected", form.Controls["statusLabel"].Text);
            }
        }
    }
}
