using System;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using PF520USBApp.Properties;
using PF520USBApp.Upload;

namespace PF520USBApp
{
    /// <summary>
    /// The main window: finds the drive, shows it, uploads its configuration and opens the
    /// download and flash dialogs.
    /// </summary>
    public class MainForm : Form
    {
        private readonly DeviceDetails connectedDevice = new DeviceDetails();
        private Label statusLabel = new Label();
        private SelectUploadType selectUploadType1 = new SelectUploadType();
        private UploadProgress uploadProgress1 = new UploadProgress();

        public MainForm()
        {
            var menu = new MenuStrip();
            var software = new ToolStripMenuItem("&Software");
            software.DropDownItems.Add("&Upload", null, (sender, e) => this.Upload());
            software.DropDownItems.Add("&Download", null, (sender, e) => this.ShowDialogWhenConnected(() => new DownloadDialog { ConnectedDevice = this.connectedDevice }));
            software.DropDownItems.Add("&Flash", null, (sender, e) => this.ShowDialogWhenConnected(() => new FlashDialog { ConnectedDevice = this.connectedDevice }));
            menu.Items.Add(software);

            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Location = new Point(12, 30);
            this.statusLabel.Size = new Size(500, 20);
            this.selectUploadType1.Location = new Point(12, 55);
            this.uploadProgress1.Location = new Point(12, 160);
            this.uploadProgress1.ConnectedDevice = this.connectedDevice;

            this.Text = Resources.SelectUploadTitle;
            this.ClientSize = new Size(540, 330);
            this.Controls.Add(this.uploadProgress1);
            this.Controls.Add(this.selectUploadType1);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(menu);
            this.MainMenuStrip = menu;
        }

        /// <summary>
        /// Gets the details of the connected drive, shared by every job.
        /// </summary>
        internal DeviceDetails ConnectedDevice
        {
            get { return this.connectedDevice; }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.FindDrive();
        }

        /// <summary>
        /// Closing while an upload runs asks first; Yes cancels the upload.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (this.uploadProgress1.IsPerformingOperation)
            {
                using (var cancelDialog = new CancelDialog(Resources.CancelUploadConfimMessage, Resources.CancelConfirmTitle))
                {
                    cancelDialog.ShowDialog(this);
                    if (cancelDialog.Response == DialogResult.Yes)
                    {
                        this.uploadProgress1.CancelOperation();
                    }
                    else
                    {
                        e.Cancel = true;
                    }
                }
            }
        }

        /// <summary>
        /// Looks for the drive again when Windows reports a device change.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == (int)DeviceDetection.MsgDeviceChange && !this.uploadProgress1.IsPerformingOperation)
            {
                this.FindDrive();
            }
        }

        /// <summary>
        /// Opens the drive named in the settings and fills the device details from it.
        /// </summary>
        private void FindDrive()
        {
            // The drive found before is closed, so each search holds one open device.
            if (DriveMessages.HidDevice != null)
            {
                DriveMessages.HidDevice.Dispose();
            }

            DriveMessages.InitHidClass(
                Convert.ToUInt16(ConfigurationManager.AppSettings["UsbVendorId"], 16),
                Convert.ToUInt16(ConfigurationManager.AppSettings["UsbProductId"], 16));

            DeviceDetails device = this.connectedDevice;
            device.Connected = DriveMessages.SendTest() == MessageResult.Success &&
                CommunicationHandler.GetNumericInfo(device, 0) == MessageResult.Success;
            if (device.Connected)
            {
                uint size;
                device.DriveFamilyText = CommunicationHandler.GetFamilyText(0);
                device.DriveConfigText = CommunicationHandler.GetConfigurationText(0);
                device.DriveSupportsDeviceLogix = CommunicationHandler.ProductSupportsOption(true, (byte)ConfigOptions.DLX, 0);
                device.DriveDLXSize = device.DriveSupportsDeviceLogix && DriveMessages.SendReadDlxBlobSize(0, out size) == MessageResult.Success ? size : 0;

                device.HasPeripheral = CommunicationHandler.GetNumericInfo(device, 1) == MessageResult.Success;
                if (device.HasPeripheral)
                {
                    device.PeripheralFamilyText = CommunicationHandler.GetFamilyText(1);
                    device.PeripheralDLXSize = CommunicationHandler.ProductSupportsOption(true, (byte)ConfigOptions.DLX, 1) && DriveMessages.SendReadDlxBlobSize(1, out size) == MessageResult.Success ? size : 0;
                }

                this.statusLabel.Text = string.Format(CultureInfo.CurrentCulture, "{0}: {1} {2}", Resources.Connected, device.DriveFamilyText, device.GetFullDriveRevAsString());
            }
            else
            {
                this.statusLabel.Text = Resources.Disconnected;
            }

            this.selectUploadType1.UpdateAvailableOptions(device);
            device.ReportDeviceChange();
        }

        private bool CheckConnected()
        {
            if (!this.connectedDevice.Connected)
            {
                MessageBox.Show(this, Resources.NoConnectedDevice, Resources.NoConnectedDeviceTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            return this.connectedDevice.Connected;
        }

        private void ShowDialogWhenConnected(Func<Form> createDialog)
        {
            if (this.CheckConnected())
            {
                using (Form dialog = createDialog())
                {
                    dialog.ShowDialog(this);
                }
            }
        }

        /// <summary>
        /// Asks where to save, then uploads the chosen parts of the drive's configuration.
        /// </summary>
        private void Upload()
        {
            if (!this.CheckConnected() || this.uploadProgress1.IsPerformingOperation)
            {
                return;
            }

            using (var saveFileDialog = new SaveFileDialog())
            {
                saveFileDialog.Title = Resources.SaveAnUploadFileTitle;
                saveFileDialog.Filter = Resources.FilterUSBFilePf5;
                if (saveFileDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                this.uploadProgress1.UploadPath = saveFileDialog.FileName;
            }

            this.uploadProgress1.SelectedOptions = this.selectUploadType1.SelectedOptions |
                (this.connectedDevice.DriveSupportsDeviceLogix ? UploadDownloadOptions.DLXBlob : UploadDownloadOptions.None);
            this.uploadProgress1.StartOperation();
        }
    }
}
