namespace PF520USBApp
{
    partial class DownloadDialog
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DownloadDialog));
            FileData fileData1 = new FileData();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabSelectFile = new System.Windows.Forms.TabPage();
            this.tabConfirm = new System.Windows.Forms.TabPage();
            this.tabProgress = new System.Windows.Forms.TabPage();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnBack = new System.Windows.Forms.Button();
            this.btnNext = new System.Windows.Forms.Button();
            this.chkAutoBack = new System.Windows.Forms.CheckBox();
            this.selectFile1 = new SelectFile();
            this.downloadConfirm1 = new DownloadConfirm();
            this.downloadProgress1 = new PF520USBApp.Download.DownloadProgress();
            this.tabControl1.SuspendLayout();
            this.tabSelectFile.SuspendLayout();
            this.tabConfirm.SuspendLayout();
            this.tabProgress.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            resources.ApplyResources(this.tabControl1, "tabControl1");
            this.tabControl1.Controls.Add(this.tabSelectFile);
            this.tabControl1.Controls.Add(this.tabConfirm);
            this.tabControl1.Controls.Add(this.tabProgress);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.SizeMode = System.Windows.Forms.TabSizeMode.Fixed;
            this.tabControl1.SelectedIndexChanged += new System.EventHandler(this.TabControl1_SelectedIndexChanged);
            // 
            // tabSelectFile
            // 
            this.tabSelectFile.Controls.Add(this.selectFile1);
            resources.ApplyResources(this.tabSelectFile, "tabSelectFile");
            this.tabSelectFile.Name = "tabSelectFile";
            this.tabSelectFile.UseVisualStyleBackColor = true;
            // 
            // tabConfirm
            // 
            this.tabConfirm.Controls.Add(this.downloadConfirm1);
            resources.ApplyResources(this.tabConfirm, "tabConfirm");
            this.tabConfirm.Name = "tabConfirm";
            this.tabConfirm.UseVisualStyleBackColor = true;
            // 
            // tabProgress
            // 
            this.tabProgress.Controls.Add(this.downloadProgress1);
            resources.ApplyResources(this.tabProgress, "tabProgress");
            this.tabProgress.Name = "tabProgress";
            this.tabProgress.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.BtnCancel_Click);
            // 
            // btnBack
            // 
            resources.ApplyResources(this.btnBack, "btnBack");
            this.btnBack.Name = "btnBack";
            this.btnBack.UseVisualStyleBackColor = true;
            this.btnBack.Click += new System.EventHandler(this.BtnBack_Click);
            // 
            // btnNext
            // 
            resources.ApplyResources(this.btnNext, "btnNext");
            this.btnNext.Name = "btnNext";
            this.btnNext.UseVisualStyleBackColor = true;
            this.btnNext.Click += new System.EventHandler(this.BtnNext_Click);
            // 
            // chkAutoBack
            // 
            resources.ApplyResources(this.chkAutoBack, "chkAutoBack");
            this.chkAutoBack.Name = "chkAutoBack";
            this.chkAutoBack.UseVisualStyleBackColor = true;
            // 
            // selectFile1
            // 
            resources.ApplyResources(this.selectFile1, "selectFile1");
            this.selectFile1.FileExtension = "*.pf5";
            this.selectFile1.FolderLocation = "";
            this.selectFile1.Name = "selectFile1";
            this.selectFile1.ListBoxSelectionChanged += new System.EventHandler(this.ListBox1_SelectedIndexChanged);
            // 
            // downloadConfirm1
            // 
            this.downloadConfirm1.AvailableOptions = UploadDownloadOptions.None;
            resources.ApplyResources(this.downloadConfirm1, "downloadConfirm1");
            this.downloadConfirm1.Name = "downloadConfirm1";
            this.downloadConfirm1.CheckedChanged += new System.EventHandler(this.DownloadConfirm1_CheckedChanged);
            // 
            // downloadProgress1
            // 
            resources.ApplyResources(this.downloadProgress1, "downloadProgress1");
            fileData1.Path = "";
            this.downloadProgress1.DownloadFile = fileData1;
            this.downloadProgress1.Name = "downloadProgress1";
            this.downloadProgress1.SelectedOptions = UploadDownloadOptions.None;
            this.downloadProgress1.OperationComplete += new System.EventHandler(this.Progress1_OperationComplete);
            // 
            // DownloadDialog
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.chkAutoBack);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnBack);
            this.Controls.Add(this.btnNext);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.MaximizeBox = false;
            this.Name = "DownloadDialog";
            this.tabControl1.ResumeLayout(false);
            this.tabSelectFile.ResumeLayout(false);
            this.tabConfirm.ResumeLayout(false);
            this.tabProgress.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private SelectFile selectFile1;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabSelectFile;
        private System.Windows.Forms.TabPage tabConfirm;
        private System.Windows.Forms.TabPage tabProgress;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnBack;
        private System.Windows.Forms.Button btnNext;
        private DownloadConfirm downloadConfirm1;
        private System.Windows.Forms.CheckBox chkAutoBack;
        private PF520USBApp.Download.DownloadProgress downloadProgress1;
    }
}
