/*
 * Runs a three-page download wizard: the user picks a configuration file, chooses what to
 * download, then watches the transfer. The tab control's selected page is the wizard's state, and
 * the buttons and child-control events move between pages through the Prepare methods, each of
 * which resets button text and enablement for its page. The chosen file is held in downloadFile,
 * copied from the file selector on Next and handed to the progress control just before the
 * transfer starts. Device information changes refresh the file list, the confirm page and the
 * title while the dialog is open.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Globalization;

namespace PF520USBApp
{
    public partial class DownloadDialog : Form
    {
        /// <summary>
        /// OnLoad subscribes to the object held here at load time and OnFormClosed unsubscribes
        /// from the object held at close, so setting ConnectedDevice before the form is shown keeps
        /// both on the same object.
        /// </summary>
        DeviceDetails connectedDevice = new DeviceDetails();
        FileData downloadFile = new FileData();
        /// <summary>
        /// Kept as a field so Progress1_OperationComplete can close the confirmation box if the
        /// transfer finishes while the user is still being asked.
        /// </summary>
        CancelDialog cancelDialog;

        public DownloadDialog()
        {
            InitializeComponent();
        }

        [System.ComponentModel.DesignerSerializationVisibility(
         System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        [System.ComponentModel.Browsable(false)]
        public DeviceDetails ConnectedDevice
        {
            get { return connectedDevice; }
            // Also hands the device to the file selector, so the list and this dialog work from
            // the same device details.
            set
            {
                connectedDevice = value;
                selectFile1.ConnectedDevice = value;
            }
        }

        public FileData DownloadFile
        {
            get { return downloadFile; }
            // A null value is ignored and the previous file stays. When the new file exists on
            // disk, its directory becomes the selector's folder, so the list opens there next
            // time.
            set
            {
                if (value != null)
                {
                    downloadFile = value;
                    // record last folder for next time
                    if ((String.IsNullOrEmpty(downloadFile.Path) == false) && (System.IO.File.Exists(value.Path)))
                    {
                        System.IO.FileInfo fInfo = new System.IO.FileInfo(downloadFile.Path);
                        selectFile1.FolderLocation = fInfo.DirectoryName;
                    }
                }
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // A header size of 0 by 1 collapses the tab headers at run time but not in the
            // designer, so pages change only through the Back and Next buttons.
            if (!DesignMode)
            {
                // hide the Select File/Confirm Download/Progress labels on the tab control
                tabControl1.ItemSize = new System.Drawing.Size(0, 1);
            }

            UpdateTitle();

            // Refreshes the list, the confirm page and the title whenever the device reports new
            // information.
            connectedDevice.DeviceInformationChanged += new EventHandler<DeviceInformationEventArgs>(ConnectedDevice_DeviceInformationChanged);

            // set SelectFileDownload indications 
            selectFile1.ChangeAvailableLabel(Properties.Resources.AvailableDownload);
            selectFile1.ChangeLocationLabel(Properties.Resources.ConfigurationFileLocation);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);

            // Unsubscribes once the dialog has closed (a declined cancel keeps it open), so the
            // device details object, which can outlive the dialog, does not keep calling into a
            // closed form.
            connectedDevice.DeviceInformationChanged -= new EventHandler<DeviceInformationEventArgs>(ConnectedDevice_DeviceInformationChanged);
        }

        #region Event Handlers

        void BtnBack_Click(object sender, EventArgs e)
        {
            // move to the select file page
            PrepareSelectFilePage();
        }

        void BtnCancel_Click(object sender, EventArgs e)
        {
            // cancel the dialog
            Close();
        }

        /// <summary>
        /// Both the Cancel button and the window's close box arrive here. Confirmation is asked
        /// only while the progress page is showing and a transfer is running: Yes cancels the
        /// transfer and lets the close go on, any other answer sets e.Cancel so the dialog stays
        /// open.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);

            if ((tabControl1.SelectedTab.Equals(tabProgress)) && (downloadProgress1.IsPerformingOperation == true))
            {
                cancelDialog = new CancelDialog(Properties.Resources.CancelUploadConfimMessage, Properties.Resources.CancelConfirmTitle);
                cancelDialog.ShowDialog(this);

                if (cancelDialog.Response == DialogResult.Yes)
                {
                    downloadProgress1.CancelOperation();
                }
                else
                {
                    if (e != null)
                    {
                        e.Cancel = true;
                    }
                }

                // Once disposed the box has no handle, so the IsHandleCreated check in
                // Progress1_OperationComplete skips it.
                cancelDialog.Dispose();
            }
        }

        /// <summary>
        /// The Next button's meaning follows the page: advance to confirm, start the download, or,
        /// on the progress page where its text becomes Close and then OK, return to the confirm
        /// page.
        /// </summary>
        void BtnNext_Click(object sender, EventArgs e)
        {
            if (tabControl1.SelectedTab.Equals(tabSelectFile))
            {
                // save file data
                downloadFile = selectFile1.SelectedFile;
                // The field is set directly instead of through DownloadFile, so the selector's
                // folder is not re-recorded here.
                PrepareConfirmPage();
            }
            else if (tabControl1.SelectedTab.Equals(tabConfirm))
            {
                PrepareProgressPage();
            }
            else if (tabControl1.SelectedTab.Equals(tabProgress))
            {
                PrepareConfirmPage();
            }
        }

        /// <summary>
        /// Compares the file's device details with the connected device only for the option bits
        /// that are selected: for Drive, configuration and major/minor revision; for Peripheral,
        /// revision only. Each difference adds one line, and the header is prepended only when at
        /// least one line exists, so an empty string means no differences. Example: Drive selected,
        /// file revision 2.1 and device 2.3 give one version line with the header in front.
        /// </summary>
        private string BuildWarningMessage(UploadDownloadOptions options)
        {
            StringBuilder warnMsg = new StringBuilder();

            // build the warning message string
            if (UtilityMethods.IsBitSet(options, UploadDownloadOptions.Drive))
            {
                if (downloadFile.FileDeviceDetails.DriveConfig != ConnectedDevice.DriveConfig)
                {
                    warnMsg.Append(String.Format(CultureInfo.CurrentCulture, Properties.Resources.DriveDifferentConfig, ConnectedDevice.DriveConfig, connectedDevice.DriveConfigText, downloadFile.FileDeviceDetails.DriveConfig) + Environment.NewLine);
                }

                if ((downloadFile.FileDeviceDetails.DriveMajorRev != ConnectedDevice.DriveMajorRev) ||
                    (downloadFile.FileDeviceDetails.DriveMinorRev != ConnectedDevice.DriveMinorRev))
                {
                    warnMsg.Append(String.Format(CultureInfo.CurrentCulture, Properties.Resources.DriveDifferentVersion, connectedDevice.GetFullDriveRevAsString(), downloadFile.FileDeviceDetails.GetFullDriveRevAsString()) + Environment.NewLine);
                }
            }

            if (UtilityMethods.IsBitSet(options, UploadDownloadOptions.Peripheral))
            {
                if ((downloadFile.FileDeviceDetails.PeripheralMajorRev != ConnectedDevice.PeripheralMajorRev) ||
                    (downloadFile.FileDeviceDetails.PeripheralMinorRev != ConnectedDevice.PeripheralMinorRev))
                {
                    warnMsg.Append(String.Format(CultureInfo.CurrentCulture, Properties.Resources.PeripheralDifferentVersion, ConnectedDevice.GetFullPeripheralRevAsString(), downloadFile.FileDeviceDetails.GetFullPeripheralRevAsString()) + Environment.NewLine);
                }

            }

            if (warnMsg.Length > 0)
            {
                warnMsg.Insert(0, Properties.Resources.FollowingDifferences);
            }

            return warnMsg.ToString();
        }

        /// <summary>
        /// Returns true only when differences were found and the user pressed Cancel; with no
        /// differences no box is shown and the result is false.
        /// </summary>
        private bool CheckForWarnings(UploadDownloadOptions options)
        {
            bool cancelDownload = false;

            string warnMsg = this.BuildWarningMessage(options);
            if (String.IsNullOrEmpty(warnMsg) == false)
            {
                DialogResult result = MessageBox.Show(this, warnMsg, Properties.Resources.MismatchWarning, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                if (result == DialogResult.Cancel)
                {
                    cancelDownload = true;
                }
            }

            return cancelDownload;
        }

        private void ConnectedDevice_DeviceInformationChanged(object sender, DeviceInformationEventArgs e)
        {
            // Re-lists the current folder with the current extension so the list matches the new
            // device information.
            selectFile1.UpdateListBox(selectFile1.FolderLocation, selectFile1.FileExtension);

            // Rebuilds the confirm page only if it is showing, so its available options match the
            // device as it is now.
            if (tabControl1.SelectedTab == tabConfirm)
            {
                this.PrepareConfirmPage();
            }

            this.UpdateTitle();
        }

        /// <summary>
        /// Next is enabled only while at least one download option is checked.
        /// </summary>
        void DownloadConfirm1_CheckedChanged(object sender, EventArgs e)
        {
            if (downloadConfirm1.SelectedDownloadOptions.Equals(UploadDownloadOptions.None))
            {
                btnNext.Enabled = false;
            }
            else
            {
                btnNext.Enabled = true;
            }
        }

        void ListBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Acts only on the select page; a selection without a description counts as no usable
            // file.
            if (tabControl1.SelectedTab == tabSelectFile)
            {
                if ((selectFile1.SelectedFile != null) &&
                    (!String.IsNullOrEmpty(selectFile1.SelectedFile.FileDescription)))
                {
                    btnNext.Enabled = true;
                }
                else
                {
                    btnNext.Enabled = false;
                }
            }
        }
        #endregion

        /// <summary>
        /// Refreshes the chosen file if needed, switches to the confirm page and offers the
        /// download options the file and device allow, or none when the device is not connected.
        /// </summary>
        private void PrepareConfirmPage()
        {
            // make sure this is still valid
            DateTime lastWrite = System.IO.File.GetLastWriteTime(downloadFile.Path);

            // When the file was saved again after it was last read, assigning Path to itself runs
            // the FileData Path setter once more with the same path.
            if (lastWrite > downloadFile.LastRead)
            {
                // file may have changed
                downloadFile.Path = downloadFile.Path;
            }

            // Changing SelectedTab raises SelectedIndexChanged, so the title is updated as part of
            // this line.
            tabControl1.SelectedTab = tabConfirm;
            btnNext.Text = Properties.Resources.DownloadText;
            btnBack.Enabled = true;
            btnCancel.Enabled = true;
            chkAutoBack.Visible = false;

            downloadConfirm1.ChangeLabelTexts(DownloadFile.Path);
            if (connectedDevice.Connected)
            {
                downloadConfirm1.AvailableOptions = UtilityMethods.GetDownloadOptions(DownloadFile, connectedDevice);
            }
            else
            {
                downloadConfirm1.AvailableOptions = UploadDownloadOptions.None;
            }
        }

        /// <summary>
        /// Shows the mismatch warning first; if the user cancels there, the dialog stays on the
        /// confirm page with nothing changed.
        /// </summary>
        private void PrepareProgressPage()
        {
            UploadDownloadOptions selectedOptions = downloadConfirm1.SelectedDownloadOptions;

            bool cancelDownload = this.CheckForWarnings(selectedOptions);

            if (cancelDownload == false)
            {
                chkAutoBack.Visible = true;

                // Options and file are both given to the progress control before StartOperation,
                // which works from them.
                downloadProgress1.SelectedOptions = selectedOptions;
                tabControl1.SelectedTab = tabProgress;

                // Back and Next stay disabled during the transfer; Progress1_OperationComplete
                // enables Next again as OK.
                btnNext.Enabled = false;
                btnBack.Enabled = false;
                btnNext.Text = Properties.Resources.CloseText;

                downloadProgress1.DownloadFile = downloadFile;
                downloadProgress1.StartOperation();
            }
        }

        /// <summary>
        /// Returns to the select page keeping the previous selection, and enables Next by the same
        /// rule as the list selection handler.
        /// </summary>
        private void PrepareSelectFilePage()
        {
            tabControl1.SelectedTab = tabSelectFile;
            chkAutoBack.Visible = false;
            btnCancel.Enabled = true;
            btnBack.Enabled = false;
            btnNext.Text = Properties.Resources.NextText;

            if ((selectFile1.SelectedFile != null) && (!String.IsNullOrEmpty(this.selectFile1.SelectedFile.FileDescription)))
            {
                btnNext.Enabled = true;
            }
            else
            {
                btnNext.Enabled = false;
            }
        }

        /// <summary>
        /// Closes a cancel confirmation that is still open, disables Cancel and turns Next into OK,
        /// which leads back to the confirm page through BtnNext_Click. With the auto-back box
        /// checked, the confirm page is shown at once.
        /// </summary>
        void Progress1_OperationComplete(object sender, EventArgs e)
        {
            if ((cancelDialog != null) && (cancelDialog.IsHandleCreated))
            {
                cancelDialog.Close();
            }
            btnCancel.Enabled = false;
            btnNext.Text = Properties.Resources.OKText;
            btnNext.Enabled = true;

            if (chkAutoBack.Checked)
            {
                PrepareConfirmPage();
            }
        }

        /// <summary>
        /// Picks the title format for the current page and fills it with the device's family text
        /// and full drive revision.
        /// </summary>
        private void UpdateTitle()
        {
            if (tabControl1.SelectedTab == tabConfirm)
            {
                this.Text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.ConfirmDownloadTitle, 
                            ConnectedDevice.DriveFamilyText, ConnectedDevice.GetFullDriveRevAsString());
            }
            else if (tabControl1.SelectedTab == tabSelectFile)
            {
                this.Text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.SelectDownloadTitle, 
                            ConnectedDevice.DriveFamilyText, ConnectedDevice.GetFullDriveRevAsString());
            }
            else if (tabControl1.SelectedTab == tabProgress)
            {
                this.Text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.DownloadProgressTitle, 
                            ConnectedDevice.DriveFamilyText, ConnectedDevice.GetFullDriveRevAsString());
            }
        }

        private void TabControl1_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateTitle();
        }
    }
}
