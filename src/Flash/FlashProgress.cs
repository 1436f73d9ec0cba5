namespace PF520USBApp.Flash
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Windows.Forms;

    using PF520USBApp.Properties;

    /// <summary>
    /// Flashes the .bin file that a .nvs file names into the drive or its peripheral.
    /// </summary>
    public class FlashProgress : Progress
    {
        /// <summary>
        /// Gets or sets the .nvs file to flash.
        /// </summary>
        public FileData FlashFile { get; set; }

        /// <summary>
        /// Gets or sets the port flashed: 0 for the drive, 1 for the peripheral.
        /// </summary>
        public byte Port { get; set; }

        /// <summary>
        /// Reads the .bin beside the .nvs file, then sends flash start, every block, flash
        /// complete and a reset; each failure cancels the run.
        /// </summary>
        protected override void BackgroundWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            base.BackgroundWorkerDoWork(sender, e);

            string binPath = Path.Combine(Path.GetDirectoryName(this.FlashFile.Path), this.FlashFile.FlashDataFile);
            List<byte[]> blocks = new List<byte[]>();
            try
            {
                byte[] image = File.ReadAllBytes(binPath);
                for (int offset = 0; offset < image.Length; offset += CommunicationHandler.FlashBlockSize)
                {
                    byte[] block = new byte[Math.Min(CommunicationHandler.FlashBlockSize, image.Length - offset)];
                    Array.Copy(image, offset, block, 0, block.Length);
                    blocks.Add(block);
                }
            }
            catch (IOException)
            {
                this.Fail(e, string.Format(CultureInfo.CurrentCulture, Resources.ErrorReadingBinFileX0, binPath));
                return;
            }

            this.TotalOperationItems = blocks.Count;

            if (DriveMessages.SendFlashStart(this.Port) == MessageResult.Failure)
            {
                this.Fail(e, string.Format(CultureInfo.CurrentCulture, Resources.ErrorSendingFlashStartMessage, binPath));
                return;
            }

            // A failed transfer has already been reported through SomethingFailed.
            if (this.DriveCommunication.SendFlashTransfer(blocks, this.Port) == MessageResult.Failure)
            {
                e.Cancel = true;
                return;
            }

            if (DriveMessages.SendFlashComplete(this.Port) == MessageResult.Failure)
            {
                this.Fail(e, string.Format(CultureInfo.CurrentCulture, Resources.ErrorSendingFlashCompleteMessage, binPath));
                return;
            }

            if (this.DriveCommunication.SendResetDevice(this.Port) == MessageResult.Failure || this.BackgroundWorker.CancellationPending)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Adds the blocks sent to the count and shows the status.
        /// </summary>
        protected override void BackgroundWorkerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.CurrentOperationItem += e.ProgressPercentage;

            if (!this.IsDisposed)
            {
                this.SetProgressBarPercentage(this.CurrentOperationItem);

                if (e.UserState != null)
                {
                    this.SetStatusLabel((string)e.UserState);
                }

                if (this.CurrentOperationItem > 0)
                {
                    this.SetCurrentItemLabel(string.Format(CultureInfo.CurrentCulture, Resources.NowFlashingItemX0OfX1, this.CurrentOperationItem, this.TotalOperationItems));
                }
            }
        }

        /// <summary>
        /// Shows how the flash ended.
        /// </summary>
        protected override void BackgroundWorkerWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                string result = e.Cancelled ? Resources.GenericFlashFailed : Resources.FlashComplete;
                this.SetCurrentItemLabel(result);
                this.SetStatusLabel(result);
            }

            base.BackgroundWorkerWorkerCompleted(sender, e);
        }

        /// <summary>
        /// Shows the message on the window's thread and cancels the run.
        /// </summary>
        private void Fail(DoWorkEventArgs e, string message)
        {
            this.Invoke(new MethodInvoker(delegate
            {
                MessageBox.Show(this, message, Resources.FlashError, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, 0);
            }));
            e.Cancel = true;
        }
    }
}
