namespace PF520USBApp
{
    public partial class Progress
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label statusLabel;
        private System.Windows.Forms.Label fileLocationLabel;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label currentItemLabel;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Progress));
            this.statusLabel = new System.Windows.Forms.Label();
            this.fileLocationLabel = new System.Windows.Forms.Label();
            this.currentItemLabel = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // statusLabel
            // 
            resources.ApplyResources(this.statusLabel, "statusLabel");
            this.statusLabel.Name = "statusLabel";
            // 
            // fileLocationLabel
            // 
            resources.ApplyResources(this.fileLocationLabel, "fileLocationLabel");
            this.fileLocationLabel.Name = "fileLocationLabel";
            // 
            // currentItemLabel
            // 
            resources.ApplyResources(this.currentItemLabel, "currentItemLabel");
            this.currentItemLabel.Name = "currentItemLabel";
            // 
            // progressBar1
            // 
            resources.ApplyResources(this.progressBar1, "progressBar1");
            this.progressBar1.Name = "progressBar1";
            // 
            // Progress
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.fileLocationLabel);
            this.Controls.Add(this.currentItemLabel);
            this.Controls.Add(this.progressBar1);
            this.Name = "Progress";
            resources.ApplyResources(this, "$this");
            this.ResumeLayout(false);
        }
    }
}
