using System;
using System.Windows.Forms;

namespace PF520USBApp
{
    /// <summary>
    /// FlashConfirm
    /// </summary>
    public partial class FlashConfirm : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FlashConfirm"/> class.
        /// </summary>
        public FlashConfirm()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// <see cref="T:System.Windows.Forms.Control" />을(를) 로드하는 즉시 발생합니다.
        /// </summary>
        /// <param name="e">An <see cref="T:System.EventArgs" /> containing the event data.</param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // The text is set from resources at load time, overriding the text the designer
            // applied.
            lblFlashInfo.Text = Properties.Resources.FlashInformation;
        }

        /// <summary>
        /// Updates the revision labels.
        /// </summary>
        /// <param name="connectedRev">The connected rev.</param>
        /// <param name="flashRev">The flash rev.</param>
        public void UpdateRevisionLabels(string connectedRev, string flashRev)
        {
            this.lblCurrentRevision.Text = connectedRev;
            this.lblNewRevision.Text = flashRev;
        }
    }
}
