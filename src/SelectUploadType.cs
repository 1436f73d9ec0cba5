/*
 * A user control whose checkboxes let the user pick which parts of the connected device to upload,
 * kept as an UploadDownloadOptions flags value. UpdateAvailableOptions enables and checks the
 * boxes from a DeviceDetails, and each checkbox change rebuilds the flags and raises this
 * control's own CheckedChanged to the parent. The SelectedOptions getter also rebuilds the flags
 * from the boxes, so the field holds the boxes' state after each read.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace PF520USBApp
{
    public class SelectUploadType : UserControl
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.CheckBox chkPeripheral;
        private System.Windows.Forms.CheckBox chkDeviceLogix;
        private System.Windows.Forms.CheckBox chkDrive;

        public SelectUploadType()
        {
            InitializeComponent();
        }

        #region Events
        public event EventHandler CheckedChanged;
        #endregion

        #region Properties

        /// <summary>
        /// Starting value, replaced by the box states on the first read of SelectedOptions or the
        /// first checkbox change.
        /// </summary>
        UploadDownloadOptions selectedOptions = (UploadDownloadOptions.Drive | UploadDownloadOptions.Peripheral);

        /// <summary>
        /// Gets or sets the selected options for the currently connected device.
        /// </summary>
        public UploadDownloadOptions SelectedOptions
        {
            get
            {
                // Recomputing here means a set value the boxes cannot show is lost: setting
                // Drive|Peripheral while chkPeripheral is disabled and unchecked reads back as
                // Drive only.
                UpdateSelectedOptions();

                return selectedOptions;
            }
            set
            {
                selectedOptions = value;

                // The setter only checks boxes and never unchecks them, so assigning None leaves
                // them as they were; each check fires Checkbox_CheckedChanged, which rebuilds the
                // field from the boxes.
                if (UtilityMethods.IsBitSet(selectedOptions, UploadDownloadOptions.Drive))
                {
                    chkDrive.Checked = true;
                }

                if (UtilityMethods.IsBitSet(selectedOptions, UploadDownloadOptions.Peripheral) && chkPeripheral.Enabled)
                {
                    chkPeripheral.Checked = true;
                }
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Updates the available checkbox options on the status UI.
        /// </summary>
        /// <param name="device"></param>
        public void UpdateAvailableOptions(DeviceDetails device)
        {
            if (device == null)
            {
                return;
            }

            if (device.Connected)
            {
                chkDrive.Enabled = true;
                chkDrive.Checked = true;
            }
            else
            {
                chkDrive.Enabled = false;
                chkDrive.Checked = false;
            }

            // The peripheral box is only offered when the device is both connected and reports a
            // peripheral.
            if (device.HasPeripheral && device.Connected)
            {
                chkPeripheral.Enabled = true;
                chkPeripheral.Checked = true;
            }
            else
            {
                chkPeripheral.Enabled = false;
                // This must follow the Enabled change, because disabling chkPeripheral fires
                // Checkbox_EnabledChanged, which checks it again.
                chkPeripheral.Checked = false;
            }
        }

        #endregion

        #region Overrides

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);            
        }
        #endregion

        #region Event Handlers

        private void Checkbox_CheckedChanged(object sender, EventArgs e)
        {
            UpdateSelectedOptions();

            // Propagate the event "up" to the parent control
            if (CheckedChanged != null)
                CheckedChanged(this, EventArgs.Empty);
        }

        private void UpdateSelectedOptions()
        {
            // chkDeviceLogix is not read here, so its state never reaches the flags.
            selectedOptions = UploadDownloadOptions.None;
            
            if (chkDrive.Checked)
            {
                selectedOptions |= UploadDownloadOptions.Drive;
            }

            if (chkPeripheral.Checked)
            {
                selectedOptions |= UploadDownloadOptions.Peripheral;
            }
        }

        /// <summary>
        /// Wired only to chkPeripheral's EnabledChanged, so any enable or disable of that box
        /// checks it.
        /// </summary>
        private void Checkbox_EnabledChanged(object sender, EventArgs e)
        {
            if (sender == chkDeviceLogix)
                return;

            if (sender == chkDrive)
                chkDrive.Checked = true;
            else if (sender == chkPeripheral)
                chkPeripheral.Checked = true;

        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SelectUploadType));
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.chkPeripheral = new System.Windows.Forms.CheckBox();
            this.chkDeviceLogix = new System.Windows.Forms.CheckBox();
            this.chkDrive = new System.Windows.Forms.CheckBox();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox2
            // 
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Controls.Add(this.chkPeripheral);
            this.groupBox2.Controls.Add(this.chkDeviceLogix);
            this.groupBox2.Controls.Add(this.chkDrive);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            // 
            // chkPeripheral
            // 
            this.chkPeripheral.Checked = true;
            this.chkPeripheral.CheckState = System.Windows.Forms.CheckState.Checked;
            resources.ApplyResources(this.chkPeripheral, "chkPeripheral");
            this.chkPeripheral.Name = "chkPeripheral";
            this.chkPeripheral.UseVisualStyleBackColor = true;
            this.chkPeripheral.CheckedChanged += new System.EventHandler(this.Checkbox_CheckedChanged);
            this.chkPeripheral.EnabledChanged += new System.EventHandler(this.Checkbox_EnabledChanged);
            // 
            // chkDeviceLogix
            // 
            this.chkDeviceLogix.Checked = true;
            this.chkDeviceLogix.CheckState = System.Windows.Forms.CheckState.Checked;
            resources.ApplyResources(this.chkDeviceLogix, "chkDeviceLogix");
            this.chkDeviceLogix.Name = "chkDeviceLogix";
            this.chkDeviceLogix.UseVisualStyleBackColor = true;
            this.chkDeviceLogix.CheckedChanged += new System.EventHandler(this.Checkbox_CheckedChanged);
            // 
            // chkDrive
            // 
            this.chkDrive.Checked = true;
            this.chkDrive.CheckState = System.Windows.Forms.CheckState.Checked;
            resources.ApplyResources(this.chkDrive, "chkDrive");
            this.chkDrive.Name = "chkDrive";
            this.chkDrive.UseVisualStyleBackColor = true;
            this.chkDrive.CheckedChanged += new System.EventHandler(this.Checkbox_CheckedChanged);
            // 
            // SelectUploadType
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.Controls.Add(this.groupBox2);
            this.Name = "SelectUploadType";
            resources.ApplyResources(this, "$this");
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
