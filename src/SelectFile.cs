using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using PF520USBApp.Properties;

namespace PF520USBApp
{
    /// <summary>
    /// The SelectFile class is a reusable control to prompt the User to locate and select
    /// a file for either a flash operation or a data load operation.
    /// </summary>
    public class SelectFile : UserControl
    {
        #region Private Instance Data

        /// <summary>
        /// Stores the device (drive / peripheral) currently attached and it's details.
        /// </summary>
        private DeviceDetails connectedDevice = new DeviceDetails();

        /// <summary>
        /// Stores all valid flash files in the given folder location.
        /// </summary>
        private List<FileData> filesList = new List<FileData>();

        /// <summary>
        /// Store the given folder location of where the valid flash files reside.
        /// </summary>
        private string folderLocation = string.Empty;

        /// <summary>
        /// Stores the file that the User currently has selected.
        /// </summary>
        private FileData selectedFile;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label LocationLabel;
        private System.Windows.Forms.TextBox SelectedFolderTextBox;
        private System.Windows.Forms.Button BrowseButton;
        private System.Windows.Forms.ListBox listBox1;
        private System.Windows.Forms.Label AvailableLabel;
        #endregion Private Instance Data

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SelectFile"/> class and 
        /// initializes the contained Windows Forms components.
        /// </summary>
        public SelectFile()
        {
            InitializeComponent();
        }

        #endregion Constructors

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
            }
        }

        /// <summary>
        /// Gets or sets the file extension of the files to be loaded in the window.
        /// </summary>
        public string FileExtension { get; set; }

        /// <summary>
        /// Gets or sets the folder location of where the files reside.
        /// </summary>
        public string FolderLocation
        {
            get
            {
                return this.folderLocation;
            }

            set
            {
                // An empty or non-existent path is ignored, keeping the previous folder and list.
                if (!string.IsNullOrEmpty(value) && Directory.Exists(value))
                {
                    this.folderLocation = value;
                    this.SelectedFolderTextBox.Text = value;
                    this.UpdateListBox(value, this.FileExtension);
                }
            }
        }

        /// <summary>
        /// Gets or sets the files the User has selected.
        /// </summary>
        public FileData SelectedFile
        {
            get
            {
                return this.selectedFile;
            }

            private set
            {
                this.selectedFile = value;
            }
        }
        #endregion Public Properties

        #region Methods

        /// <summary>
        ///  Raises the OnLoad event.
        /// </summary>
        /// <param name = "e">An EventArgs that contains the event data.</param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        /// <summary>
        /// Browse button click method.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Contains the event data.</param>
        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (var folderBrowserDialog = new FolderBrowserDialog())
            {
                // Pre-selects the current folder so the browser opens where the user last looked.
                if (this.SelectedFolderTextBox.Text != null)
                {
                    folderBrowserDialog.SelectedPath = this.SelectedFolderTextBox.Text;
                }

                var result = folderBrowserDialog.ShowDialog(this);
                if (result == DialogResult.OK)
                {
                    this.FolderLocation = folderBrowserDialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Change the Available Label method.
        /// </summary>
        /// <param name="text">Text to be displayed on the label.</param>
        public void ChangeAvailableLabel(string text)
        {
            this.AvailableLabel.Text = text;
        }

        /// <summary>
        /// Change the Location Label method.
        /// </summary>
        /// <param name="text">Text to be displayed on the label.</param>
        public void ChangeLocationLabel(string text)
        {
            this.LocationLabel.Text = text;
        }

        /// <summary>
        /// List box selected index changed method.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Contains the event data.</param>
        private void ListBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            FileData tempFile = null;

            if (this.listBox1.SelectedIndex != -1)
            {
                // filesList and the list box items are filled in the same sorted order, so the
                // selected index maps straight onto a file.
                tempFile = this.filesList[this.listBox1.SelectedIndex];
            }

            // Cleared to null when nothing is selected, so listeners see the lost selection as
            // well.
            this.selectedFile = tempFile;
            // Copied to a local before the null check so a handler removed meanwhile cannot cause
            // a null call.
            var handler = this.ListBoxSelectionChanged;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }

        /// <summary>
        /// Update the list box method.
        /// </summary>
        /// <param name="path">Location of the files.</param>
        /// <param name="extension">Files that are needed from the location.</param>
        public void UpdateListBox(string path, string extension)
        {
            // Reset the file list and list box of available files.
            this.filesList.Clear();
            // The selection is cleared before the items, and both happen before the early return,
            // so the list is empty whenever no device is connected or no path or extension is
            // given.
            this.listBox1.ClearSelected();
            this.listBox1.Items.Clear();
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(extension) || !this.connectedDevice.Connected)
            {
                return;
            }

            // Check to make sure the folder location exists before attempting to load it's files.           
            if (Directory.Exists(path))
            {
                this.SelectedFolderTextBox.Text = path;

                // Get all the files in the folder with the given extension and store them.
                var unverifiedFiles = new List<FileData>();
                // The extension is used as a search pattern such as "*.nvs", not as a bare
                // extension.
                var allFiles = Directory.GetFiles(path, extension);
                foreach (var item in allFiles)
                {
                    try
                    {
                        // A FileData constructor that throws drops that file from the list; one
                        // unreadable file does not stop the scan.
                        unverifiedFiles.Add(new FileData(item));
                    }
                    catch (Exception)
                    {
                        // Do not do anything here. This file is probably not valid.
                    }
                }

                // Verify that the stored files are valid for the device you are trying to flash or upload\download.
                if (extension.Equals("*.nvs"))
                {
                    // Only the two known patterns are filtered; any other extension leaves
                    // filesList empty, because it was cleared above.
                    this.filesList = UtilityMethods.GetValidFlashFiles(unverifiedFiles, this.connectedDevice);
                }
                else if (extension.Equals("*.pf5"))
                {
                    this.filesList = UtilityMethods.GetValidDownloadFiles(unverifiedFiles, this.connectedDevice);
                }

                // Sort the files by their description.
                var sortList = this.filesList.ToArray();
                // Sorted before the list box is filled so the item indexes stay in step with
                // filesList.
                Array.Sort(sortList, FileData.SortDescriptionAscending());
                this.filesList.Clear();
                this.filesList.AddRange(sortList);

                // Add only valid files to the listbox for the user to see.
                if (this.filesList.Count > 0) // We found a file to flash with!
                {
                    foreach (var file in this.filesList)
                    {
                        // Flash files get a drive or peripheral family and brand after their
                        // description so the user can tell which target each one updates.
                        if (this.FileExtension.Equals("*.nvs"))
                        {
                            // Anything not matching the drive's product code and vendor id is
                            // labelled as a peripheral file, since the validation step already
                            // narrowed the list.
                            if (file.FlashProductCode == this.connectedDevice.DriveFamily && file.FlashVendorId == this.connectedDevice.DriveBrand)
                            {
                                this.listBox1.Items.Add(file.FileDescription + string.Format(CultureInfo.CurrentCulture, Resources.DriveListboxPrefix, file.FlashProductCode, file.FlashVendorId));
                            }
                            else
                            {
                                this.listBox1.Items.Add(file.FileDescription + string.Format(CultureInfo.CurrentCulture, Resources.PeripheralListboxPrefix, file.FlashProductCode, file.FlashVendorId));
                            }
                        }
                        else
                        {
                            this.listBox1.Items.Add(file.FileDescription);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Occurs when the selection in the list box of files changes.
        /// </summary>
        public event EventHandler ListBoxSelectionChanged;
        #endregion Methods

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SelectFile));
            this.LocationLabel = new System.Windows.Forms.Label();
            this.SelectedFolderTextBox = new System.Windows.Forms.TextBox();
            this.BrowseButton = new System.Windows.Forms.Button();
            this.listBox1 = new System.Windows.Forms.ListBox();
            this.AvailableLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // LocationLabel
            // 
            resources.ApplyResources(this.LocationLabel, "LocationLabel");
            this.LocationLabel.Name = "LocationLabel";
            // 
            // SelectedFolderTextBox
            // 
            resources.ApplyResources(this.SelectedFolderTextBox, "SelectedFolderTextBox");
            this.SelectedFolderTextBox.Name = "SelectedFolderTextBox";
            this.SelectedFolderTextBox.ReadOnly = true;
            // 
            // BrowseButton
            // 
            resources.ApplyResources(this.BrowseButton, "BrowseButton");
            this.BrowseButton.Name = "BrowseButton";
            this.BrowseButton.UseVisualStyleBackColor = true;
            this.BrowseButton.Click += new System.EventHandler(this.BtnBrowse_Click);
            // 
            // listBox1
            // 
            this.listBox1.FormattingEnabled = true;
            resources.ApplyResources(this.listBox1, "listBox1");
            this.listBox1.Name = "listBox1";
            this.listBox1.SelectedIndexChanged += new System.EventHandler(this.ListBox1_SelectedIndexChanged);
            // 
            // AvailableLabel
            // 
            resources.ApplyResources(this.AvailableLabel, "AvailableLabel");
            this.AvailableLabel.Name = "AvailableLabel";
            // 
            // SelectFile
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.Controls.Add(this.AvailableLabel);
            this.Controls.Add(this.listBox1);
            this.Controls.Add(this.BrowseButton);
            this.Controls.Add(this.SelectedFolderTextBox);
            this.Controls.Add(this.LocationLabel);
            this.Name = "SelectFile";
            resources.ApplyResources(this, "$this");
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
