using System;
using System.Windows.Forms;
using System.ComponentModel;

namespace PF520USBApp
{
    /// <summary>
    /// Progress
    /// </summary>
    public partial class Progress : UserControl
    {
        /// <summary>
        /// This worker is replaced in OnLoad by InitBackgroundWorker, which is the one that gets
        /// the handlers and the progress and cancellation flags.
        /// </summary>
        private BackgroundWorker backgroundWorker = new BackgroundWorker();
        private DeviceDetails connectedDevice = new DeviceDetails();
        private CommunicationHandler driveCommunication = new CommunicationHandler();

        private int currentOperationItem;
        /// <summary>
        /// Starts at 1 so that a progress bar maximum is never set from zero before the real count
        /// is known.
        /// </summary>
        private int totalOperationItems = 1;
        private UploadDownloadOptions selectedOptions;

        /// <summary>
        /// Initializes a new instance of the <see cref="Progress"/> class.
        /// </summary>
        public Progress()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Occurs when [operation complete].
        /// </summary>
        public event EventHandler OperationComplete;

        /// <summary>
        /// Gets or sets the connected device.
        /// </summary>
        /// <value>The connected device.</value>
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
        /// Gets or sets the selected options.
        /// </summary>
        /// <value>The selected options.</value>
        public UploadDownloadOptions SelectedOptions
        {
            get
            {
                return this.selectedOptions;
            }

            set
            {
                this.selectedOptions = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether an operation is currently being performed.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if an operation is currently being performed; otherwise, <c>false</c>.
        /// </value>
        public bool IsPerformingOperation
        {
            get
            {
                return this.backgroundWorker.IsBusy;
            }
        }

        /// <summary>
        /// Gets or sets the background worker.
        /// </summary>
        /// <value>The background worker.</value>
        protected BackgroundWorker BackgroundWorker
        {
            get
            {
                return this.backgroundWorker;
            }

            set
            {
                this.backgroundWorker = value;
            }
        }

        /// <summary>
        /// Gets or sets the current operation item.
        /// </summary>
        /// <value>The current operation item.</value>
        protected int CurrentOperationItem
        {
            get
            {
                return this.currentOperationItem;
            }

            set
            {
                this.currentOperationItem = value;
            }
        }

        /// <summary>
        /// Gets or sets the drive communication object.
        /// </summary>
        /// <value>The drive communication object.</value>
        protected CommunicationHandler DriveCommunication
        {
            get
            {
                return this.driveCommunication;
            }

            set
            {
                this.driveCommunication = value;
            }
        }

        /// <summary>
        /// Gets or sets the total operation items.
        /// </summary>
        /// <value>The total operation items.</value>
        protected int TotalOperationItems
        {
            get
            {
                return this.totalOperationItems;
            }

            // Set from the worker thread in DoWork, so the bar change is marshalled to the UI
            // thread with Invoke. Before the handle exists only the field is stored and the bar
            // keeps its previous maximum.
            set
            {
                this.totalOperationItems = value;

                if (this.IsHandleCreated)
                {
                    this.Invoke(new MethodInvoker(
                        delegate
                        {
                            this.SetProgressBarMax(value);
                        }));
                }
            }
        }

        /// <summary>
        /// Cancels the operation.
        /// </summary>
        public void CancelOperation()
        {
            this.DriveCommunication.CancellationPending = true;

            if (this.BackgroundWorker.IsBusy)
            {
                this.BackgroundWorker.CancelAsync();
            }            
        }

        /// <summary>
        /// Sets the file location label.
        /// </summary>
        /// <param name="text">The new file location label.</param>
        public void SetFileLabel(string text)
        {
            if (!this.IsDisposed)
            {
                this.fileLocationLabel.Text = text;
            }
        }

        /// <summary>
        /// Sets the status label.
        /// </summary>
        /// <param name="text">The new status label text.</param>
        public void SetStatusLabel(string text)
        {
            if (!this.IsDisposed)
            {
                this.statusLabel.Text = text;
            }
        }

        /// <summary>
        /// Sets the file location label.
        /// </summary>
        /// <param name="text">The new label text.</param>
        public void SetFileLocationLabel(string text)
        {
            if (!this.IsDisposed)
            {
                this.fileLocationLabel.Text = text;
            }
        }

        /// <summary>
        /// Sets the current item label.
        /// </summary>
        /// <param name="text">The new label text.</param>
        protected void SetCurrentItemLabel(string text)
        {
            if (!this.IsDisposed)
            {
                this.currentItemLabel.Text = text;
            }
        }

        /// <summary>
        /// Sets the progress bar 1 percentage.
        /// </summary>
        /// <param name="percent">The new percentage value.</param>
        protected void SetProgressBarPercentage(int percent)
        {
            // Clamps to the range 0 to Maximum, since assigning a value outside it to a
            // ProgressBar throws.
            if (!this.IsDisposed)
            {
                if (percent <= this.progressBar1.Maximum)
                {
                    if (percent > 0)
                    {
                        this.progressBar1.Value = percent;
                    }
                    else
                    {
                        this.progressBar1.Value = 0;
                    }
                }
                else
                {
                    this.progressBar1.Value = this.progressBar1.Maximum;
                }
            }
        }

        /// <summary>
        /// Sets the progress bar maximum.
        /// </summary>
        /// <param name="number">The number.</param>
        private void SetProgressBarMax(int number)
        {
            // Negative counts are turned positive because a ProgressBar maximum cannot be
            // negative.
            this.progressBar1.Maximum = Math.Abs(number);
        }

        /// <summary>
        /// Starts the operation.
        /// </summary>
        public void StartOperation()
        {
            // The flag must be cleared before the worker starts, or a cancel left from the
            // previous run would stop the new one at once.
            this.DriveCommunication.CancellationPending = false;
            this.CurrentOperationItem = 0;
            this.ClearStatus();
            this.BackgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// <see cref="T:System.Windows.Forms.Control" />을(를) 로드하는 즉시 발생합니다.
        /// </summary>
        /// <param name="e">An <see cref="T:System.EventArgs" /> containing the event data.</param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // The worker and the communication event handlers are wired at load, so StartOperation
            // must not be called before the control has loaded.
            this.InitBackgroundWorker();
            this.DriveCommunication.SomethingFailed += this.DriveCommunicationSomethingFailed;
            this.DriveCommunication.OperationStatus += this.DriveCommunicationOperationStatus;
        }

        /// <summary>
        /// Runs on the UI thread. A test message first tells apart a lost connection from a drive
        /// that answered but failed the operation, and a different message is shown for each.
        /// </summary>
        private void CommunicationErrorHandler(CommunicationHandler.ResponseEventArgs args)
        {
            MessageResult testResult = DriveMessages.SendTest();

            if (testResult == MessageResult.Failure)
            {
                MessageBox.Show(
                    this,
                    Properties.Resources.FailedToCommunicateWithDrive,
                    Properties.Resources.CommunicationFailureTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1,
                    0);
            }
            else
            {        
                MessageBox.Show(
                    this,
                    args.Information,
                    Properties.Resources.OperationFailedTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1,
                    0);
            }
        }

        /// <summary>
        /// Clears the status.
        /// </summary>
        public void ClearStatus()
        {
            this.currentItemLabel.Text = string.Empty;
            this.statusLabel.Text = string.Empty;
            this.progressBar1.Value = 0;
        }

        /// <summary>
        /// Raised during a transfer. The count read is split into steps of at most 100 and each
        /// step is reported as the progress amount, which UploadProgress adds to its running total.
        /// For 250 items it reports 100, 100 and 50; for 0 items it reports one step of 0 so the
        /// status text still updates.
        /// </summary>
        private void DriveCommunicationOperationStatus(object sender, CommunicationHandler.OperationStatusEventArgs e)
        {
            if (this.BackgroundWorker.WorkerReportsProgress)
            {
                int itemsReported = 0;

                do
                {
                    if (e.ItemsRead - itemsReported > 100)
                    {
                        this.backgroundWorker.ReportProgress(100, e.StatusMessage);

                        itemsReported += 100;
                    }
                    else
                    {
                        this.backgroundWorker.ReportProgress(e.ItemsRead - itemsReported, e.StatusMessage);

                        itemsReported = e.ItemsRead;
                    }
                }
                while (itemsReported < e.ItemsRead);
            }
        }

        /// <summary>
        /// Raised on the worker thread, so the message box is shown through Invoke on the UI
        /// thread, and the worker waits until it is closed.
        /// </summary>
        private void DriveCommunicationSomethingFailed(object sender, CommunicationHandler.ResponseEventArgs e)
        {
            this.Invoke(new Action<CommunicationHandler.ResponseEventArgs>(this.CommunicationErrorHandler), e);
        }

        /// <summary>
        /// Backgrounds the worker do work.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.ComponentModel.DoWorkEventArgs"/> instance containing the event data.</param>
        protected virtual void BackgroundWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // Derived classes call this first so the count restarts at 0 for each run.
            this.currentOperationItem = 0;
        }

        /// <summary>
        /// Backgrounds the worker_ progress changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.ComponentModel.ProgressChangedEventArgs"/> instance containing the event data.</param>
        protected virtual void BackgroundWorkerProgressChanged(object sender, ProgressChangedEventArgs e)
        {            
        }

        /// <summary>
        /// Backgrounds the worker worker completed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.ComponentModel.RunWorkerCompletedEventArgs"/> instance containing the event data.</param>
        protected virtual void BackgroundWorkerWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {            
            if (this.OperationComplete != null)
            {
                this.OperationComplete(this, new EventArgs());
            }
        }

        /// <summary>
        /// Initializes the background worker.
        /// </summary>
        private void InitBackgroundWorker()
        {
            // A new worker replaces the one created with the field, so handlers are attached only
            // once per load.
            this.BackgroundWorker = new BackgroundWorker();
            this.BackgroundWorker.WorkerSupportsCancellation = true;
            this.BackgroundWorker.WorkerReportsProgress = true;

            this.BackgroundWorker.ProgressChanged += this.BackgroundWorkerProgressChanged;
            this.BackgroundWorker.DoWork += this.BackgroundWorkerDoWork;
            this.BackgroundWorker.RunWorkerCompleted += this.BackgroundWorkerWorkerCompleted;            
        }
    }
}
