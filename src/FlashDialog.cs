using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using PF520USBApp.Flash;
using PF520USBApp.Properties;

namespace PF520USBApp
{
	/// <summary>
	/// A flash dialog is presented to the user when the Software | Flash menu
	/// command is executed and the driver is connected.
	/// </summary>
	public class FlashDialog : Form
	{
		#region Private Instance Data

		/// <summary>
		/// The instance of CancelDialog used to get confirmation for a cancel request.
		/// </summary>
		private CancelDialog cancelDialog;

		/// <summary>
		/// Stores the device (drive / peripheral) currently attached and it's details.
		/// </summary>
		private DeviceDetails connectedDevice = new DeviceDetails();

		/// <summary>
		/// Stores the current flash file that will be used for flashing.
		/// </summary>
		private FileData flashFile;
        private System.ComponentModel.IContainer components;
        private Button btnBack;
        private Button btnNext;
        private Button btnCancel;
        private TabControl tabControl1;
        private TabPage tabSelectFile;
        private SelectFile selectFile1;
        private TabPage tabConfirm;
        private FlashConfirm flashConfirm1;
        private TabPage tabProgress;
        private FlashProgress flashProgress1;
        private CheckBox chkAutoBack;
		#endregion Private Instance Data

		#region Constructors and Destructors

		/// <summary>
		/// Initializes a new instance of the <see cref="FlashDialog"/> class.
		/// </summary>
		public FlashDialog()
		{
			this.InitializeComponent();
		}

		#endregion Constructors and Destructors

		#region Public Properties

		/// <summary>
		/// Gets or sets the device (drive / peripheral) currently attached and it's details.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public DeviceDetails ConnectedDevice
		{
			get
			{
				return this.connectedDevice;
			}

			set
			{
				this.connectedDevice = value;
				// The same DeviceDetails instance is handed to the file selector so both controls
				// filter and label files against one device.
				this.selectFile1.ConnectedDevice = value;
			}
		}

		/// <summary>
		/// Gets or sets the current flash file that will be used for flashing.
		/// </summary>
		public FileData FlashFile
		{
			get
			{
				return this.flashFile;
			}

			set
			{
				// A null value is ignored, so assigning null never clears a previously chosen file
				// or resets the folder.
				if (value != null)
				{
					this.flashFile = value;
					var fileInfo = new FileInfo(value.Path);

					// The selector re-lists the file's folder here, and the folder setter does
					// nothing unless the directory exists.
					this.selectFile1.FolderLocation = fileInfo.DirectoryName;
				}
			}
		}

		#endregion Public Properties

		#region Methods

		/// <summary>
		/// Raises the <see cref="Form.FormClosed"></see> event.
		/// </summary>
		/// <param name="e">A <see cref="FormClosedEventArgs"></see> that contains the event data.</param>
		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			base.OnFormClosed(e);
			// Unhooks the handler that OnLoad attached once the dialog has closed (a declined
			// cancel keeps it open), so the device no longer holds a reference to a closed dialog.
			this.connectedDevice.DeviceInformationChanged -= this.ConnectedDevice_DeviceInformationChanged;
		}

		/// <summary>
		/// Raises the <see cref="Form.FormClosing"></see> event.
		/// </summary>
		/// <param name="e">A FormClosingEventArgs that contains the event data.</param>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			base.OnFormClosing(e);
			// Only a close while the progress tab is running asks for confirmation; closing from
			// the other tabs is never blocked.
			if (this.tabControl1.SelectedTab.Equals(this.tabProgress) && this.flashProgress1.IsPerformingOperation)
			{
				// Kept in a field so FlashProgress1_OperationComplete can close this prompt if the
				// operation ends while it is still open.
				this.cancelDialog = new CancelDialog(Resources.CancelFlashConfirmMessage, Resources.CancelConfirmTitle);
				this.cancelDialog.ShowDialog(this);
				if (this.cancelDialog.Response == DialogResult.Yes)
				{
					this.flashProgress1.CancelOperation();
				}
				else
				{
					if (e != null)
					{
						// Declining the cancel keeps the form open and lets the operation
						// continue.
						e.Cancel = true;
					}
				}

				this.cancelDialog.Dispose();
			}
		}

		/// <summary>
		/// Raises the Load event.
		/// </summary>
		/// <param name="e">An EventArgs that contains the event data.</param>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			if (!this.DesignMode)
			{
				// A one-pixel item height with fixed size mode hides the tab headers, so the pages
				// can only be changed by the Back and Next buttons; design mode keeps them visible
				// for editing.
				this.tabControl1.ItemSize = new Size(0, 1);
			}

			this.UpdateTitle();
			// Subscribed at load, not in the constructor, because the ConnectedDevice setter may
			// replace the instance before the form is shown.
			this.connectedDevice.DeviceInformationChanged += this.ConnectedDevice_DeviceInformationChanged;

			// Attempt to get the ControlFLASH folder path from the system registry and change the
			// actual file search location to show the User the flash files supplied with ControlFLASH.
			if (this.flashFile == null)
			{
				var registryKey = Registry.LocalMachine;
				if (registryKey != null)
				{
					registryKey = registryKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\ControlFLASH.exe");
				}

				if (registryKey != null)
				{
					// A missing Path value converts to an empty string, and the Directory.Exists
					// check below then usually fails, leaving the folder unchanged.
					var keyValue = Convert.ToString(registryKey.GetValue("Path"), CultureInfo.InvariantCulture);
					// The family is padded to four digits to form the subfolder name, so family 94
					// becomes "0094".
					string directory = this.connectedDevice.DriveFamily.ToString("D4", CultureInfo.InvariantCulture);
					// The registry path is joined without adding a separator, so this only matches
					// when the stored value already ends in a backslash.
					if (Directory.Exists(keyValue + @"0001\0094\" + directory))
					{
						this.selectFile1.FolderLocation = keyValue + @"0001\0094\" + directory;
					}

					registryKey.Close();
				}
			}
		}

		/// <summary>
		/// Change selections to the back lesson.
		/// </summary>
		/// <param name="sender">Sender of the event.</param>
		/// <param name="e">Contains the event data.</param>
		private void BtnBack_Click(object sender, EventArgs e)
		{
			this.PrepareSelectFileTab();
		}

		/// <summary>
		/// Prepares the the select file tab so we can go back to it after done viewing confirmation.
		/// </summary>
		private void PrepareSelectFileTab()
		{
			// Disable the auto back check box because we aren't on the progress tab anymore.
			this.chkAutoBack.Visible = false;

			// Re-lists the folder so the entries reflect the current device before the user
			// chooses again.
			this.selectFile1.UpdateListBox(this.selectFile1.FolderLocation, this.selectFile1.FileExtension);
			this.tabControl1.SelectedTab = this.tabSelectFile;
			this.btnBack.Enabled = false;
			this.btnNext.Text = Resources.NextText;
			// Next stays disabled until a file with a description is selected.
			this.btnNext.Enabled = this.selectFile1.SelectedFile != null && !string.IsNullOrEmpty(this.selectFile1.SelectedFile.FileDescription);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FlashDialog));
            this.btnBack = new Button();
            this.btnNext = new Button();
            this.btnCancel = new Button();
            this.tabControl1 = new TabControl();
            this.tabSelectFile = new TabPage();
            this.selectFile1 = new PF520USBApp.SelectFile();
            this.tabConfirm = new TabPage();
            this.flashConfirm1 = new PF520USBApp.FlashConfirm();
            this.tabProgress = new TabPage();
            this.flashProgress1 = new PF520USBApp.Flash.FlashProgress();
            this.chkAutoBack = new CheckBox();
            this.tabControl1.SuspendLayout();
            this.tabSelectFile.SuspendLayout();
            this.tabConfirm.SuspendLayout();
            this.tabProgress.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnBack
            // 
            resources.ApplyResources(this.btnBack, "btnBack");
            this.btnBack.Name = "btnBack";
            this.btnBack.UseVisualStyleBackColor = true;
            this.btnBack.Click += new EventHandler(this.BtnBack_Click);
            // 
            // btnNext
            // 
            resources.ApplyResources(this.btnNext, "btnNext");
            this.btnNext.Name = "btnNext";
            this.btnNext.UseVisualStyleBackColor = true;
            this.btnNext.Click += new EventHandler(this.BtnNext_Click);
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.BtnCancel_Click);
            // 
            // tabControl1
            // 
            resources.ApplyResources(this.tabControl1, "tabControl1");
            this.tabControl1.Controls.Add(this.tabSelectFile);
            this.tabControl1.Controls.Add(this.tabConfirm);
            this.tabControl1.Controls.Add(this.tabProgress);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.SizeMode = TabSizeMode.Fixed;
            this.tabControl1.SelectedIndexChanged += new EventHandler(this.TabControl1_SelectedIndexChanged);
            // 
            // tabSelectFile
            // 
            this.tabSelectFile.Controls.Add(this.selectFile1);
            resources.ApplyResources(this.tabSelectFile, "tabSelectFile");
            this.tabSelectFile.Name = "tabSelectFile";
            this.tabSelectFile.UseVisualStyleBackColor = true;
            // 
            // selectFile1
            // 
            this.selectFile1.BackColor = SystemColors.Control;
            resources.ApplyResources(this.selectFile1, "selectFile1");
            this.selectFile1.FileExtension = "*.nvs";
            this.selectFile1.FolderLocation = "";
            this.selectFile1.Name = "selectFile1";
            this.selectFile1.ListBoxSelectionChanged += new EventHandler(this.ListBox1_SelectedIndexChanged);
            // 
            // tabConfirm
            // 
            this.tabConfirm.Controls.Add(this.flashConfirm1);
            resources.ApplyResources(this.tabConfirm, "tabConfirm");
            this.tabConfirm.Name = "tabConfirm";
            this.tabConfirm.UseVisualStyleBackColor = true;
            // 
            // flashConfirm1
            // 
            resources.ApplyResources(this.flashConfirm1, "flashConfirm1");
            this.flashConfirm1.Name = "flashConfirm1";
            // 
            // tabProgress
            // 
            this.tabProgress.Controls.Add(this.flashProgress1);
            resources.ApplyResources(this.tabProgress, "tabProgress");
            this.tabProgress.Name = "tabProgress";
            this.tabProgress.UseVisualStyleBackColor = true;
            // 
            // flashProgress1
            // 
            resources.ApplyResources(this.flashProgress1, "flashProgress1");
            this.flashProgress1.FlashFile = null;
            this.flashProgress1.Name = "flashProgress1";
            this.flashProgress1.Port = 0;
            this.flashProgress1.SelectedOptions = PF520USBApp.UploadDownloadOptions.None;
            this.flashProgress1.OperationComplete += new EventHandler(this.FlashProgress1_OperationComplete);
            // 
            // chkAutoBack
            // 
            resources.ApplyResources(this.chkAutoBack, "chkAutoBack");
            this.chkAutoBack.Name = "chkAutoBack";
            this.chkAutoBack.UseVisualStyleBackColor = true;
            // 
            // FlashDialog
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.chkAutoBack);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnNext);
            this.Controls.Add(this.btnBack);
            this.FormBorderStyle = FormBorderStyle.Fixed3D;
            this.MaximizeBox = false;
            this.Name = "FlashDialog";
            this.tabControl1.ResumeLayout(false);
            this.tabSelectFile.ResumeLayout(false);
            this.tabConfirm.ResumeLayout(false);
            this.tabProgress.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

		#endregion

		/// <summary>
		/// Cancel button click method.
		/// </summary>
		/// <param name="sender">Sender of the event.</param>
		/// <param name="e">Contains the event data.</param>
		private void BtnCancel_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Next button click method.
		/// </summary>
		/// <param name="sender">Sender of the event.</param>
		/// <param name="e">Contains the event data.</param>
		private void BtnNext_Click(object sender, EventArgs e)
		{
			if (this.tabControl1.SelectedTab.Equals(this.tabSelectFile))
			{
				// The chosen file is captured here and later handed to the progress control; the
				// confirm and progress tabs read the selector directly for matching.
				this.flashFile = this.selectFile1.SelectedFile;
				this.PrepareConfirmTab();
			}
			else if (this.tabControl1.SelectedTab.Equals(this.tabConfirm))
			{
				this.PrepareProgressTab();
			}
			else if (this.tabControl1.SelectedTab.Equals(this.tabProgress))
			{
				// On the progress tab the Next button reads OK, and pressing it goes back to the
				// confirmation page.
				this.PrepareConfirmTab();
			}
		}

		/// <summary>
		/// Cancel the flash operation method.
		/// </summary>
		private void CancelFlash()
		{
			MessageBox.Show(this, Resources.ReminderToCancelFlashOperationHere, string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, 0);
			this.flashProgress1.CancelOperation();
		}

		/// <summary>
		/// Updates the driver info labels when the connection changes.
		/// </summary>
		/// <param name="sender">Sender of the event.</param>
		/// <param name="e">Contains the event data.</param>
		private void ConnectedDevice_DeviceInformationChanged(object sender, DeviceInformationEventArgs e)
		{
			// Each tab is rebuilt against the new device details so the listed files and revision
			// labels do not go stale.
			if (this.tabControl1.SelectedTab == this.tabSelectFile)
			{
				this.PrepareSelectFileTab();
			}

			this.UpdateTitle();
			if (this.tabControl1.SelectedTab == this.tabConfirm)
			{
				this.PrepareConfirmTab();
			}
		}

		/// <summary>
		/// Performs these functions on completion of the flash operation.
		/// </summary>
		/// <param name="sender">Sender of the event.</param>
		/// <param name="e">Contains the event data.</param>
		private void FlashProgress1_OperationComplete(object sender, EventArgs e)
		{
			// IsHandleCreated is true only while the cancel prompt is shown, so a prompt already
			// dismissed is not closed again.
			if (this.cancelDialog != null && this.cancelDialog.IsHandleCreated)
			{
				this.cancelDialog.Close();
			}

			// Once the operation ends there is nothing left to cancel; OK becomes the only way
			// forward.
			this.btnCancel.Enabled = false;
			this.btnNext.Text = Resources.OKText;
			this.btnNext.Enabled = true;
			if (this.chkAutoBack.Checked)
			{
				this.PrepareConfirmTab();
			}
		}

		/// <summary>
		/// List box selected index changed method.
		/// </summary>
		/// <param name="sender">Sender of the event.</param>
		/// <param name="e">Contains the event data.</param>
		private void ListBox1_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (this.tabControl1.SelectedTab == this.tabSelectFile)
			{
				// A file without a description is treated as unusable and cannot be advanced past.
				if (this.selectFile1.SelectedFile != null && !string.IsNullOrEmpty(this.selectFile1.SelectedFile.FileDescription))
				{
					this.btnNext.Enabled = true;
				}
				else
				{
					this.btnNext.Enabled = false;
				}
			}
		}

		/// <summary>
		/// Prepare the Confirm Tab method.
		/// </summary>
		private void PrepareConfirmTab()
		{
			this.tabControl1.SelectedTab = this.tabConfirm;
			FileData tempFile = this.selectFile1.SelectedFile;
			// A file counts as a drive file only when both product code and vendor id match the
			// drive; the peripheral is tried next.
			if (this.connectedDevice.Connected && tempFile != null && tempFile.FlashProductCode == this.connectedDevice.DriveFamily && tempFile.FlashVendorId == this.connectedDevice.DriveBrand)
			{
				// The minor revision is read as thousandths, so major 2 and minor 5 show as
				// "2.005".
				this.flashConfirm1.UpdateRevisionLabels(this.connectedDevice.GetFullDriveRevAsString(), tempFile.FileDescription);
				this.btnNext.Enabled = true;
			}
			else if (this.connectedDevice.Connected && tempFile != null && tempFile.FlashProductCode == this.connectedDevice.PeripheralFamily && tempFile.FlashVendorId == this.connectedDevice.PeripheralBrand)
			{
				this.flashConfirm1.UpdateRevisionLabels(this.connectedDevice.GetFullPeripheralRevAsString(), tempFile.FileDescription);
				this.btnNext.Enabled = true;
			}
			else
			{
				this.flashConfirm1.UpdateRevisionLabels("Device disconnected or does not match flash file", string.Empty);
				this.btnNext.Enabled = false;
			}

			// Hide the checkbox which automatically returns to the confirmation page once done with the progress page.
			this.chkAutoBack.Visible = false;
			this.btnCancel.Enabled = true;
			this.btnBack.Enabled = true;
			this.btnNext.Text = Resources.FlashText;
		}

		/// <summary>
		/// Prepare the Progress Tab method.
		/// </summary>
		private void PrepareProgressTab()
		{
			FileData tempFile = this.selectFile1.SelectedFile;
			if (tempFile != null && tempFile.FlashProductCode == this.connectedDevice.DriveFamily && tempFile.FlashVendorId == this.connectedDevice.DriveBrand)
			{
				// Port 0 addresses the drive; every file that does not match the drive goes to
				// port 1, the peripheral.
				this.flashProgress1.Port = DeviceType.HVAC;
			}
			else
			{
				this.flashProgress1.Port = DeviceType.Peripheral;
			}

			// Show the checkbox which will automatically return to the confirmation page once done with progress page.
			this.chkAutoBack.Visible = true;
			this.tabControl1.SelectedTab = this.tabProgress;
			this.btnNext.Enabled = false;
			this.btnBack.Enabled = false;
			this.btnNext.Text = Resources.OKText;
			// Must be set before StartOperation so the operation uses the file chosen on the
			// select tab.
			this.flashProgress1.FlashFile = this.flashFile;
			this.flashProgress1.StartOperation();
		}

		/// <summary>
		/// Change the title of the Flash Dialog based on selected tab.
		/// </summary>
		/// <param name="sender">Sender of the event.</param>
		/// <param name="e">Contains the event data.</param>
		private void TabControl1_SelectedIndexChanged(object sender, EventArgs e)
		{
			this.UpdateTitle();
		}

		/// <summary>
		/// Update the Title of the Flash Dialog.
		/// </summary>
		private void UpdateTitle()
		{
			// The title always shows the drive revision, even while a peripheral file is being
			// flashed.
			string version = this.connectedDevice.GetFullDriveRevAsString();
			if (this.tabControl1.SelectedTab == this.tabSelectFile)
			{
				this.Text = string.Format(CultureInfo.CurrentCulture, Resources.SelectFlashTitle, this.connectedDevice.DriveFamilyText, version);
			}
			else if (this.tabControl1.SelectedTab == this.tabConfirm)
			{
				this.Text = string.Format(CultureInfo.CurrentCulture, Resources.ConfirmFlashTitle, this.connectedDevice.DriveFamilyText, version);
			}
			else
			{
				this.Text = string.Format(CultureInfo.CurrentCulture, Resources.FlashProgressTitle, this.connectedDevice.DriveFamilyText, version);
			}
		}

		#endregion Methods
    }
}
