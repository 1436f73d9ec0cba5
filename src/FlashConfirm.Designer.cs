namespace PF520USBApp
{
    public partial class FlashConfirm
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label lblFlashInfo;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label lblCurrentRevision;
        private System.Windows.Forms.Label lblNewRevision;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FlashConfirm));
            this.lblFlashInfo = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.lblCurrentRevision = new System.Windows.Forms.Label();
            this.lblNewRevision = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblFlashInfo
            // 
            resources.ApplyResources(this.lblFlashInfo, "lblFlashInfo");
            this.lblFlashInfo.Name = "lblFlashInfo";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // lblCurrentRevision
            // 
            resources.ApplyResources(this.lblCurrentRevision, "lblCurrentRevision");
            this.lblCurrentRevision.Name = "lblCurrentRevision";
            // 
            // lblNewRevision
            // 
            resources.ApplyResources(this.lblNewRevision, "lblNewRevision");
            this.lblNewRevision.Name = "lblNewRevision";
            // 
            // FlashConfirm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.Controls.Add(this.lblNewRevision);
            this.Controls.Add(this.lblCurrentRevision);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.lblFlashInfo);
            this.Name = "FlashConfirm";
            resources.ApplyResources(this, "$this");
            this.ResumeLayout(false);
        }
    }
}
