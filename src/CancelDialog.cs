using System;
using System.Drawing;
using System.Windows.Forms;

namespace PF520USBApp
{
    /// <summary>
    /// Asks whether a running operation should be cancelled; Response is the button pressed.
    /// </summary>
    public class CancelDialog : Form
    {
        public CancelDialog(string message, string title)
        {
            this.Text = title;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ClientSize = new Size(400, 150);

            var messageLabel = new Label();
            messageLabel.Text = message;
            messageLabel.Location = new Point(12, 12);
            messageLabel.Size = new Size(376, 90);

            var btnYes = new Button();
            btnYes.Text = "&Yes";
            btnYes.Location = new Point(232, 115);
            btnYes.Click += (sender, e) => this.Answer(DialogResult.Yes);

            var btnNo = new Button();
            btnNo.Text = "&No";
            btnNo.Location = new Point(313, 115);
            btnNo.Click += (sender, e) => this.Answer(DialogResult.No);

            this.Controls.Add(messageLabel);
            this.Controls.Add(btnYes);
            this.Controls.Add(btnNo);
            this.AcceptButton = btnNo;
        }

        /// <summary>
        /// Gets the button pressed; No until one is.
        /// </summary>
        public DialogResult Response { get; private set; } = DialogResult.No;

        private void Answer(DialogResult response)
        {
            this.Response = response;
            this.Close();
        }
    }
}
