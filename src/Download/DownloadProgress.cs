/*
 * Downloads saved device settings from a FileData to the drive (HVAC) and, when selected, the
 * peripheral, on the base Progress class's BackgroundWorker, and shows progress and outcome in the
 * form's labels. DownloadFile must be set before the worker runs, because the setter fixes the
 * item total and DoWork reads every collection from it. BackgroundWorkerDoWork runs the drive
 * stage, then the peripheral stage. Each step checks for cancellation or a Failure result and sets
 * e.Cancel. The completed handler reads that flag to choose failed or complete labels, and on a
 * cancel it sends parameter resets to the selected devices.
 */
namespace PF520USBApp.Download
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;

    using PF520USBApp.Properties;

    /// <summary>
    /// Defines the <see cref="DownloadProgress"/> class, derived from
    /// <see cref="Progress"/>, which defines methods for downloading
    /// device settings.
    /// </summary>
    public partial class DownloadProgress : Progress
    {
        /// <summary>
        /// The download file.
        /// </summary>
        private FileData downloadFile;

        /// <summary>
        /// Initializes a new instance of the <see cref="DownloadProgress"/>
        /// class.
        /// </summary>
        public DownloadProgress()
            : base()
        {
            // Suspends layout, sets Inherit auto-scaling and the control name, then resumes layout
            // without forcing an immediate layout pass.
            this.InitializeComponent();
        }

        /// <summary>
        /// Gets or sets the Download File.
        /// </summary>
        /// <value>The Download File.</value>
        [SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods", Justification = "All of these are totally unrelated")]
        public FileData DownloadFile
        {
            get
            {
                return this.downloadFile;
            }

            set
            {
                // A null value is ignored, so the previous file, location label and item total
                // stay in place.
                if (value != null)
                {
                    this.downloadFile = value;
                    this.SetFileLocationLabel(value.Path);
                    // The total is the sum of all eight collection counts, whether or not
                    // SelectedOptions includes those sections. For example, 120 drive parameters,
                    // 3 drive custom groups and 10 drive DLX messages, with every other collection
                    // empty, gives 133. The progress handler shows this as the Y in "item X of Y".
                    this.TotalOperationItems = this.downloadFile.FileDeviceDetails.DriveParameters.Count + this.downloadFile.FileDeviceDetails.DriveCustomGroups.Count + this.downloadFile.FileDeviceDetails.DriveDLXBlob.Count + this.downloadFile.FileDeviceDetails.DriveDLXMessages.Count + this.downloadFile.FileDeviceDetails.PeripheralParameters.Count + this.downloadFile.FileDeviceDetails.PeripheralCustomGroups.Count + this.downloadFile.FileDeviceDetails.PeripheralDLXBlob.Count + this.downloadFile.FileDeviceDetails.PeripheralDLXMessages.Count;
                }
            }
        }

        /// <summary>
        /// Handler to manage <see cref="BackgroundWorker.DoWork"/>
        /// events.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The DoWork Event Arguments.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Validate Method Performs Null Checks")]
        [SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1650:ElementDocumentationMustBeSpelledCorrectly", Justification = "Name of parameter on parent class does not match this class")]
        protected override void BackgroundWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // The base handler runs before the null check, so it receives the arguments even when
            // they are null.
            base.BackgroundWorkerDoWork(sender, e);

            if ((sender == null) || (e == null))
            {
                return;
            }

            // The result is passed by reference through both stages, and each step overwrites it.
            // A skipped step leaves the previous value in place, so an unselected stage keeps
            // Success.
            MessageResult result = MessageResult.Success;

            // handle drive first
            this.DownloadDriveData(e, ref result);
            // A failed or cancelled drive stage stops the run before anything reaches the
            // peripheral. e.Cancel makes RunWorkerCompleted report Cancelled.
            if (this.BackgroundWorker.CancellationPending || (result == MessageResult.Failure))
            {
                e.Cancel = true;
                return;
            }

            // now peripheral, if selected
            this.DownloadPeripheralData(e, ref result);
            // The peripheral stage may already have set e.Cancel. This check repeats the test on
            // the final result.
            if (this.BackgroundWorker.CancellationPending || (result == MessageResult.Failure))
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// This method handles sending parameter data to the Peripheral.
        /// </summary>
        /// <param name="e">The DoWork Event Arguments.</param>
        /// <param name="result">The parameter to hold the result of each command.</param>
        private void DownloadPeripheralData(DoWorkEventArgs e, ref MessageResult result)
        {
            // The whole peripheral stage depends on the Peripheral option bit. Without it, result
            // is left as the drive stage returned it.
            if (UtilityMethods.IsBitSet(this.SelectedOptions, UploadDownloadOptions.Peripheral))
            {
                // Parameters are reset on the peripheral before any parameter data is written to
                // it.
                result = CommunicationHandler.SendParameterReset(DeviceType.Peripheral);
                if (this.BackgroundWorker.CancellationPending || (result == MessageResult.Failure))
                {
                    e.Cancel = true;
                    return;
                }

                result = DriveCommunication.DownloadParameterData(this.DownloadFile.FileDeviceDetails.PeripheralParameters, DeviceType.Peripheral);
                if (this.BackgroundWorker.CancellationPending || (result == MessageResult.Failure))
                {
                    e.Cancel = true;
                    return;
                }

                // Custom groups are sent only when there are any. Otherwise result still holds the
                // parameter download's value, and the next check repeats the one above.
                if (this.DownloadFile.FileDeviceDetails.PeripheralCustomGroups.Count > 0)
                {
                    result = DriveCommunication.DownloadCustomGroups(this.DownloadFile.FileDeviceDetails.PeripheralCustomGroups, DeviceType.Peripheral);
                }

                if (this.BackgroundWorker.CancellationPending || (result == MessageResult.Failure))
                {
                    e.Cancel = true;
                    return;
                }

                // Blob and messages are exclusive, and the blob wins if both are non-empty. On the
                // peripheral the choice depends on which collection has items, while the drive
                // side chooses by option bits.
                if (this.DownloadFile.FileDeviceDetails.PeripheralDLXBlob.Count > 0)
                {
                    result = DriveCommunication.DownloadDLXBlob(this.DownloadFile.FileDeviceDetails.PeripheralDLXBlob, DeviceType.Peripheral);
                }
                else if (this.DownloadFile.FileDeviceDetails.PeripheralDLXMessages.Count > 0)
                {
                    result = DriveCommunication.DownloadDLXMessages(this.DownloadFile.FileDeviceDetails.PeripheralDLXMessages, DeviceType.Peripheral);
                }

                if (this.BackgroundWorker.CancellationPending || (result == MessageResult.Failure))
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// This method handles sending parameter data to the Drive.
        /// </summary>
        /// <param name="e">The DoWork Event Arguments.</param>
        /// <param name="result">The parameter to hold the result of each command.</param>
        private void DownloadDriveData(DoWorkEventArgs e, ref MessageResult result)
        {
            // send initialize drive before download
            ushort[] valueToWrite = { this.DownloadFile.FileDeviceDetails.DriveConfig };
            // The config code from the file goes to the ConfigCode register on the HVAC device
            // even when the Drive option is not selected. The return value of this write is not
            // stored in result.
            ushort[] register = { (ushort)CommunicationHandler.Addresses.ConfigCode };
            DriveMessages.SendWriteRegisters(DeviceType.HVAC, register, valueToWrite);

            // send parameter reset for EEPROM area
            if (UtilityMethods.IsBitSet(this.SelectedOptions, UploadDownloadOptions.Drive))
            {
                // The reset, parameter and custom group writes run only when the Drive option bit
                // is set.
                result = CommunicationHandler.SendParameterReset(DeviceType.HVAC);
                if (this.BackgroundWorker.CancellationPending || (result == MessageResult.Failure))
                {
                    e.Cancel = true;
                    return;
                }

                // write parameter data
                result = DriveCommunication.DownloadParameterData(this.DownloadFile.FileDeviceDetails.DriveParameters, DeviceType.HVAC);
                if (this.BackgroundWorker.CancellationPending || (result == MessageResult.Failure))
                {
                    e.Cancel = true;
                    return;
                }

                // write custom group assignments
                result = DriveCommunication.DownloadCustomGroups(this.DownloadFile.FileDeviceDetails.DriveCustomGroups, DeviceType.HVAC);
            }

            // This checks the custom group result, or the initial Success when the Drive option
            // was not selected.
            if (this.BackgroundWorker.CancellationPending || (result == MessageResult.Failure))
            {
                e.Cancel = true;
                return;
            }

            // write DLX messages
            if (UtilityMethods.IsBitSet(this.SelectedOptions, UploadDownloadOptions.DLXMessages))
            {
                // The DLXMessages bit is tested first, so if both DLX bits are set only the
                // messages are sent and the blob is skipped.
                result = DriveCommunication.DownloadDLXMessages(this.DownloadFile.FileDeviceDetails.DriveDLXMessages, DeviceType.HVAC);
            }
            else if (UtilityMethods.IsBitSet(this.SelectedOptions, UploadDownloadOptions.DLXBlob))
            {
                result = DriveCommunication.DownloadDLXBlob(this.DownloadFile.FileDeviceDetails.DriveDLXBlob, DeviceType.HVAC);
            }

            // This final drive check lets BackgroundWorkerDoWork skip the peripheral stage after a
            // DLX failure.
            if (this.BackgroundWorker.CancellationPending || (result == MessageResult.Failure))
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Handles updating the user interface based on changes
        /// in the status of the operation.
        /// </summary>
        /// <param name="sender">The object initiating the event.</param>
        /// <param name="e">Event Arguments.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Validate Method Performs Null Checks")]
        [SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1650:ElementDocumentationMustBeSpelledCorrectly", Justification = "Name of parameter on parent class does not match this class")]
        protected override void BackgroundWorkerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Null arguments are ignored, and no progress is recorded.
            if ((sender == null) || (e == null))
            {
                return;
            }

            // ProgressPercentage is used as a count of items finished since the last report, not
            // as a percentage. Three reports of 1 take CurrentOperationItem from 0 to 3.
            this.CurrentOperationItem += e.ProgressPercentage;

            // Ensure the object is still valid at this point (i.e. they did not close the session early).
            if (!this.IsDisposed)
            {
                // The running item count, not a computed percentage, is what gets passed here.
                this.SetProgressBarPercentage(this.CurrentOperationItem);

                // UserState is cast to string, so any report that includes state must pass a
                // string.
                if (e.UserState != null)
                {
                    this.SetStatusLabel((string)e.UserState);
                }

                // The item label appears only after at least one item has been counted, for
                // example "item 3 of 133" using TotalOperationItems from the DownloadFile setter.
                if (this.CurrentOperationItem > 0)
                {
                    this.SetCurrentItemLabel(string.Format(CultureInfo.CurrentCulture, Resources.NowDownloadingItemX0OfX1, this.CurrentOperationItem, this.TotalOperationItems));
                }
            }
        }

        /// <summary>
        /// Worker completed.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">Event Arguments.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Validate Method Performs Null Checks")]
        [SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1650:ElementDocumentationMustBeSpelledCorrectly", Justification = "Name of parameter on parent class does not match this class")]
        protected override void BackgroundWorkerWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // With null arguments the base completion handler is not called either.
            if ((sender == null) || (e == null))
            {
                return;
            }

            // When the worker threw, neither the failed nor the complete labels are set here, and
            // only the base handler runs.
            if (e.Error == null)
            {
                // DoWork sets e.Cancel both for user cancellation and for a Failure result, so
                // both cases show the generic failure text.
                if (e.Cancelled)
                {
                    this.SetCurrentItemLabel(Resources.GenericDownloadFailed);
                    this.SetStatusLabel(Resources.GenericDownloadFailed);

                    // reset drive and peripheral param bits
                    if (UtilityMethods.IsBitSet(this.SelectedOptions, UploadDownloadOptions.Drive))
                    {
                        // A reset is sent to each selected device, even one whose stage never
                        // started. The results of these resets are not checked.
                        CommunicationHandler.SendParameterReset(DeviceType.HVAC);
                    }

                    if (UtilityMethods.IsBitSet(this.SelectedOptions, UploadDownloadOptions.Peripheral))
                    {
                        CommunicationHandler.SendParameterReset(DeviceType.Peripheral);
                    }
                }
                else
                {
                    // The status label and the current item label both show completion. This
                    // replaces the last "item X of Y" text.
                    this.SetStatusLabel(Resources.DownloadComplete);
                    this.SetCurrentItemLabel(Resources.DownloadComplete);
                }
            }

            // The base handler runs last in every path that gets past the null check, after this
            // class has set its labels.
            base.BackgroundWorkerWorkerCompleted(sender, e);
        }
    }
}
