/*
 * Runs an upload on the worker inherited from Progress: it counts the items to read, reads drive
 * data and then peripheral data from the device into ConnectedDevice, and writes the result as XML
 * to UploadPath. SelectedOptions bits decide which parts are counted and read.
 * BackgroundWorkerDoWork runs on the worker thread and sets e.Cancel at the first failure or
 * cancellation request, reaching the UI only through Invoke. Progress reports arrive as item
 * counts that are added up to drive the bar and the item label. When the worker finishes, the
 * completion handler shows a failed or complete message, deletes the file at UploadPath after a
 * cancellation, and lets the base raise OperationComplete.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Globalization;
using System.IO;

namespace PF520USBApp.Upload
{
    /// <summary>
    /// Base class for upload progress screen.
    /// </summary>
    public partial class UploadProgress : Progress
    {
        /// <summary>
        /// Target file of the XML write; the same path is deleted after a cancelled upload.
        /// </summary>
        private string uploadPath;

        /// <summary>
        /// Initializes a new instance of the <see cref="UploadProgress"/> class.
        /// </summary>
        public UploadProgress()
        {
            this.InitializeComponent();            
        }

        /// <summary>
        /// Gets or sets the path to save the upload.
        /// </summary>
        /// <value>The upload path.</value>
        public string UploadPath
        {
            get
            {
                return this.uploadPath;
            }

            set
            {
                this.uploadPath = value;

                if (!this.IsDisposed)
                {
                    // Shows the chosen path in the base control's file location label.
                    this.SetFileLocationLabel(this.uploadPath);
                }
            }
        }

        /// <summary>
        /// <see cref="T:System.Windows.Forms.Control" />을(를) 로드하는 즉시 발생합니다.
        /// </summary>
        /// <param name="e">An <see cref="T:System.EventArgs" /> containing the event data.</param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Before any work this shows item 0 of TotalOperationItems, which the base starts at 1
            // until DoWork sets the real count.
            this.SetCurrentItemLabel(
                string.Format(CultureInfo.CurrentCulture, Properties.Resources.NowUploadingItemX0OfX1, this.CurrentOperationItem, this.TotalOperationItems));
        }

        /// <summary>
        /// Handles when the background worker progress changes.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.ComponentModel.ProgressChangedEventArgs"/> instance containing the event data.</param>
        protected override void BackgroundWorkerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (sender == null ||
                e == null)
            {
                return;
            }

            // ProgressPercentage carries an item count, not a percentage: the base status handler
            // reports items in chunks of at most 100, so 250 items arrive as 100, 100 and 50 and
            // raise this total by 250.
            this.CurrentOperationItem += e.ProgressPercentage;

            if (!this.IsDisposed)
            {
                // The base clamps this value to the bar's maximum, which is TotalOperationItems.
                this.SetProgressBarPercentage(this.CurrentOperationItem);

                if (e.UserState != null)
                {                    
                    // UserState carries the status message as a string; reports without one leave
                    // the label unchanged.
                    this.SetStatusLabel((string)e.UserState);
                }

                this.SetCurrentItemLabel(
                    string.Format(CultureInfo.CurrentCulture, Properties.Resources.NowUploadingItemX0OfX1, this.CurrentOperationItem, this.TotalOperationItems));                
            }            
        }

        /// <summary>
        /// Handles the <see cref="E:BackgroundWorkerDoWork"/> event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.ComponentModel.DoWorkEventArgs"/> instance containing the event data.</param>
        protected override void BackgroundWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // The base resets the item counter to 0 before a new run.
            base.BackgroundWorkerDoWork(sender, e);

            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            MessageResult result = MessageResult.Success;

            int totalItems = this.GetTotalOperations();

            // -1 means a count query failed; the upload cancels without showing a message here.
            if (totalItems == -1)
            {
                e.Cancel = true;
                
                return;
            }

            // The setter also moves the bar's maximum on the UI thread through Invoke once the
            // control's handle exists.
            this.TotalOperationItems = totalItems;

            if (this.TotalOperationItems == 0)
            {
                // Runs on the worker thread, so the message box is shown through Invoke.
                this.Invoke(new MethodInvoker(delegate() { ShowErrorMessage(Properties.Resources.NoDataToUploadCancellingUploadOperation); }));
                e.Cancel = true;

                return;
            }            
            
            // Drive data is read before peripheral data; each step sets result, and the check
            // after it stops the run at the first failure or cancel request.
            this.UploadDriveData(e, ref result);

            if (this.BackgroundWorker.CancellationPending || result == MessageResult.Failure)
            {
                e.Cancel = true;
                
                return;
            }

            this.UploadPeripheralData(e, ref result);

            if (this.BackgroundWorker.CancellationPending || result == MessageResult.Failure)
            {
                e.Cancel = true;

                return;
            }

            // A count of 0 adds no items and only updates the status label.
            this.BackgroundWorker.ReportProgress(0, "Writing data to file");

            // result is replaced here; earlier steps must already have succeeded to reach this
            // line.
            result = this.WriteUploadedDataToFile();

            if (this.BackgroundWorker.CancellationPending || result == MessageResult.Failure)
            {
                e.Cancel = true;                
            }            
        }

        /// <summary>
        /// Counts the total upload operations which should be performed.
        /// </summary>
        /// <returns>The total operations.</returns>
        private int GetTotalOperations()
        {
            // Sums parameters, custom groups and DLX sizes for each selected part. For example, 40
            // peripheral parameters, 5 groups and a DLX size of 100 give 145, and 200 drive
            // parameters with 10 groups add 210 for 355 in total.
            int totalOperations = 0;

            if (UtilityMethods.IsBitSet(this.SelectedOptions, UploadDownloadOptions.Peripheral))
            {
                int numberOfParameters = this.DriveCommunication.GetNumberOfParameters((byte)Memory.Peripheral);

                if (numberOfParameters == -1)
                {
                    // A failed count query aborts the whole count.
                    return -1;
                }

                totalOperations += numberOfParameters;

                bool productSupportsGroups = CommunicationHandler.ProductSupportsOption(
                    true,
                    (int)ConfigOptions.CustomGroups,
                    (int)Memory.Peripheral);

                if (productSupportsGroups)
                {
                    numberOfParameters = this.DriveCommunication.GetNumberOfCustomGroups((byte)Memory.Peripheral);

                    if (numberOfParameters == -1)
                    {
                        return -1;
                    }

                    totalOperations += numberOfParameters;
                }

                bool productSupportsDLX = CommunicationHandler.ProductSupportsOption(
                    true,
                    (int)ConfigOptions.DLX,
                    (int)Memory.Peripheral);

                if (productSupportsDLX)
                {
                    // The peripheral DLX size is counted only when the product supports DLX for
                    // peripheral memory.
                    totalOperations += (int)this.ConnectedDevice.PeripheralDLXSize;
                }
            }                

            if (UtilityMethods.IsBitSet(this.SelectedOptions, UploadDownloadOptions.Drive))
            {
                int numberOfParameters = this.DriveCommunication.GetNumberOfParameters((byte)Memory.Drive);

                if (numberOfParameters == -1)
                {
                    return -1;
                }

                totalOperations += numberOfParameters;

                bool productSupportsGroups = CommunicationHandler.ProductSupportsOption(
                    true,
                    (int)ConfigOptions.CustomGroups,
                    (int)Memory.Drive);

                if (productSupportsGroups)
                {
                    numberOfParameters = this.DriveCommunication.GetNumberOfCustomGroups((byte)Memory.Drive);

                    if (numberOfParameters == -1)
                    {
                        return -1;
                    }

                    totalOperations += numberOfParameters;
                }
            }

            // The DLXBlob option is checked on its own, separate from the Drive option.
            if (UtilityMethods.IsBitSet(this.SelectedOptions, UploadDownloadOptions.DLXBlob))
            {
                totalOperations += (int)this.ConnectedDevice.DriveDLXSize;                
            }

            return totalOperations;
        }

        /// <summary>
        /// Writes the uploaded data to the user selected file.
        /// The file is written to in XML format.
        /// </summary>
        /// <returns>Success if the save was successful, failure if it wasn't.</returns>
        private MessageResult WriteUploadedDataToFile()
        {
            // Starts as Retry so the first write attempt always runs.
            DialogResult dialogResult = DialogResult.Retry;

            // Repeats the write for as long as the user picks Retry after a failure.
            while (dialogResult == DialogResult.Retry)
            {
                if (this.WriteXML(this.ConnectedDevice) == MessageResult.Failure)
                {
                    // This runs on the worker thread, so the message box is shown through Invoke.
                    this.Invoke(new MethodInvoker(delegate() { dialogResult = MessageBox.Show(
                        this,
                        string.Format(CultureInfo.CurrentCulture, Properties.Resources.CouldNotWriteUploadedData, this.uploadPath),
                        Properties.Resources.UnableToWriteTitle,
                        MessageBoxButtons.RetryCancel,
                        MessageBoxIcon.Stop,
                        MessageBoxDefaultButton.Button1,
                        0); }));
                }
                else
                {
                    // Ignore marks success and ends the loop, since it is neither Retry nor
                    // Cancel.
                    dialogResult = DialogResult.Ignore;
                }
            }

            if (dialogResult == DialogResult.Cancel)
            {
                // Sets the cancellation flags on the handler and the worker so DoWork's following
                // check sees the cancel.
                this.CancelOperation();
                
                return MessageResult.Failure;
            }
            else
            {
                return MessageResult.Success;
            }
        }

        /// <summary>
        /// Uploads the peripheral data from the drive.
        /// </summary>
        /// <param name="e">The e.</param>
        /// <param name="result">The result.</param>
        private void UploadPeripheralData(DoWorkEventArgs e, ref MessageResult result)
        {
            // Does nothing, leaving result unchanged, unless the Peripheral option is set.
            if (UtilityMethods.IsBitSet(this.SelectedOptions, UploadDownloadOptions.Peripheral))
            {
                result = this.DriveCommunication.UploadParameters(this.ConnectedDevice.PeripheralParameters, (byte)Memory.Peripheral);

                if (this.BackgroundWorker.CancellationPending || result == MessageResult.Failure)
                {
                    e.Cancel = true;

                    // Unlike the drive steps, a stop here also raises the cancellation flags
                    // through CancelOperation.
                    this.CancelOperation();

                    return;
                }

                bool productSupportsGroups = CommunicationHandler.ProductSupportsOption(
                    true,
                    (int)ConfigOptions.CustomGroups,
                    (int)Memory.Peripheral);

                if (productSupportsGroups)
                {
                    // Runs only when the product supports custom groups for peripheral memory;
                    // otherwise result keeps the parameter step's Success.
                    result = this.DriveCommunication.UploadCustomGroups(this.ConnectedDevice.PeripheralCustomGroups, (byte)Memory.Peripheral);
                }

                if (this.BackgroundWorker.CancellationPending || result == MessageResult.Failure)
                {
                    e.Cancel = true;

                    this.CancelOperation();

                    return;
                }

                bool productSupportsDLX = CommunicationHandler.ProductSupportsOption(
                    true,
                    (int)ConfigOptions.DLX,
                    (int)Memory.Peripheral);

                // The peripheral's DLX data is read whenever it has DLX, as its size is counted.
                if (productSupportsDLX)
                {
                    result = this.DriveCommunication.UploadDLXBlob(this.ConnectedDevice.PeripheralDLXBlob, (byte)Memory.Peripheral);
                }

                if (this.BackgroundWorker.CancellationPending || result == MessageResult.Failure)
                {
                    e.Cancel = true;

                    this.CancelOperation();

                    return;
                }
            }
        }

        /// <summary>
        /// Uploads the drive data from the drive.
        /// </summary>
        /// <param name="e">The e.</param>
        /// <param name="result">The result.</param>
        private void UploadDriveData(DoWorkEventArgs e, ref MessageResult result)
        {
            // With the Drive option unset, result stays as passed in and only the DLX step can
            // run.
            if (UtilityMethods.IsBitSet(this.SelectedOptions, UploadDownloadOptions.Drive))
            {
                result = this.DriveCommunication.UploadParameters(this.ConnectedDevice.DriveParameters, (byte)Memory.Drive);

                if (this.BackgroundWorker.CancellationPending || result == MessageResult.Failure)
                {
                    e.Cancel = true;
                    return;
                }

                // Runs whenever the Drive option is set, without a product support check.
                result = this.DriveCommunication.UploadCustomGroups(this.ConnectedDevice.DriveCustomGroups, (byte)Memory.Drive);
            }

            if (this.BackgroundWorker.CancellationPending || result == MessageResult.Failure)
            {
                e.Cancel = true;
                return;                
            }

            // The drive DLX blob is read when the DLXBlob option is set, even if the Drive option
            // is not.
            if (UtilityMethods.IsBitSet(this.SelectedOptions, UploadDownloadOptions.DLXBlob))
            {
                result = this.DriveCommunication.UploadDLXBlob(this.ConnectedDevice.DriveDLXBlob, (byte)Memory.Drive);
            }

            if (this.BackgroundWorker.CancellationPending || result == MessageResult.Failure)
            {
                e.Cancel = true;                
            }            
        }

        /// <summary>
        /// Handles when the background worker has finished.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.ComponentModel.RunWorkerCompletedEventArgs"/> instance containing the event data.</param>
        protected override void BackgroundWorkerWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            // When the worker threw, neither label is changed here and only the base handler runs.
            if (e.Error == null)
            {
                if (e.Cancelled)
                {
                    this.SetCurrentItemLabel(Properties.Resources.GenericUploadFailed);
                    this.SetStatusLabel(Properties.Resources.GenericUploadFailed);

                    // After any cancellation or failure, removes the file at uploadPath so no
                    // partial file is left.
                    if (File.Exists(this.uploadPath))
                    {                        
                        try
                        {
                            // A delete error is ignored so completion still reaches the base
                            // handler.
                            File.Delete(this.uploadPath);                            
                        }
                        catch
                        {
                        }
                    }
                }
                else
                {
                    this.SetStatusLabel(Properties.Resources.UploadComplete);
                    this.SetCurrentItemLabel(Properties.Resources.UploadComplete);
                }
            }

            // The base raises OperationComplete after the labels are set.
            base.BackgroundWorkerWorkerCompleted(sender, e);
        }

        /// <summary>
        /// Shows a modal error box owned by this control; DoWork calls it through Invoke because it
        /// runs on the worker thread.
        /// </summary>
        private void ShowErrorMessage(string message)
        {
            MessageBox.Show(
                this,
                message,
                Properties.Resources.Error,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error,
                MessageBoxDefaultButton.Button1,
                0);
        }

        /// <summary>
        /// Method to write a parameter set to XML.
        /// </summary>
        /// <param name="device">Device to write</param>
        /// <returns>Returns success or failure</returns>
        private MessageResult WriteXML(DeviceDetails device)
        {
            MessageResult result = MessageResult.Success;

            try
            {
                // Disposing the writer ends the XML output whether or not WriteEntireXml throws.
                using (PF5XmlWriter xmlWriter = new PF5XmlWriter(this.uploadPath))
                {
                    xmlWriter.WriteEntireXml(device, this.SelectedOptions);
                }
            }
            catch
            {
                // Any exception from opening or writing the file becomes Failure, which leads
                // WriteUploadedDataToFile to offer Retry or Cancel.
                result = MessageResult.Failure;
            }

            return result;
        }
    }
}
