using System;
using System.Drawing;
using System.Windows.Forms;

namespace PF520USBApp
{
    /// <summary>
    /// Shows the chosen configuration file and lets the user pick which of the parts it offers are
    /// written to the device.
    /// </summary>
    public class DownloadConfirm : UserControl
    {
        private Label lblFile = new Label();
        private CheckBox chkDrive = new CheckBox();
        private CheckBox chkPeripheral = new CheckBox();
        private CheckBox chkDlx = new CheckBox();
        private UploadDownloadOptions availableOptions;

        public DownloadConfirm()
        {
            this.lblFile.Location = new Point(3, 3);
            this.lblFile.Size = new Size(500, 40);
            this.chkDrive.Text = "Drive";
            this.chkPeripheral.Text = "Peripheral";
            this.chkDlx.Text = "DLX data";

            int top = 50;
            foreach (CheckBox box in new[] { this.chkDrive, this.chkPeripheral, this.chkDlx })
            {
                box.Location = new Point(6, top);
                box.Size = new Size(200, 24);
                box.CheckedChanged += (sender, e) =>
                {
                    if (this.CheckedChanged != null)
                    {
                        this.CheckedChanged(this, EventArgs.Empty);
                    }
                };
                this.Controls.Add(box);
                top += 30;
            }

            this.Controls.Add(this.lblFile);
        }

        /// <summary>
        /// Occurs when a box is checked or cleared.
        /// </summary>
        public event EventHandler CheckedChanged;

        /// <summary>
        /// Gets or sets the options the file offers; each box is enabled and checked only when
        /// these hold it.
        /// </summary>
        public UploadDownloadOptions AvailableOptions
        {
            get
            {
                return this.availableOptions;
            }

            set
            {
                this.availableOptions = value;
                Offer(this.chkDrive, UtilityMethods.IsBitSet(value, UploadDownloadOptions.Drive));
                Offer(this.chkPeripheral, UtilityMethods.IsBitSet(value, UploadDownloadOptions.Peripheral));
                Offer(this.chkDlx, UtilityMethods.IsBitSet(value, UploadDownloadOptions.DLXBlob | UploadDownloadOptions.DLXMessages));
            }
        }

        /// <summary>
        /// Gets the checked options; the DLX box stands for whichever DLX option was offered.
        /// </summary>
        public UploadDownloadOptions SelectedDownloadOptions
        {
            get
            {
                UploadDownloadOptions selected = UploadDownloadOptions.None;
                if (this.chkDrive.Checked)
                {
                    selected |= UploadDownloadOptions.Drive;
                }

                if (this.chkPeripheral.Checked)
                {
                    selected |= UploadDownloadOptions.Peripheral;
                }

                if (this.chkDlx.Checked)
                {
                    selected |= this.availableOptions & (UploadDownloadOptions.DLXBlob | UploadDownloadOptions.DLXMessages);
                }

                return selected;
            }
        }

        /// <summary>
        /// Shows the chosen file.
        /// </summary>
        public void ChangeLabelTexts(string path)
        {
            this.lblFile.Text = path;
        }

        private static void Offer(CheckBox box, bool offered)
        {
            box.Enabled = offered;
            box.Checked = offered;
        }
    }
}
