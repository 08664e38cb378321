/*
 * Fixed-size About dialog showing the program name and the version read from the assembly at
 * construction. Its one OK button is both AcceptButton and CancelButton, so Enter and Escape both
 * close it with OK.
 */
using System;
using System.Windows.Forms;

namespace PVHTTPServer {
    /// <summary>
    /// About box: the program's name and version.
    /// </summary>
    public class FormAbout : Form {
        #region Data
        private System.Windows.Forms.Label lblName;
        private System.Windows.Forms.Label lblVersion;
        private System.Windows.Forms.Button butnOK;
        #endregion //Data

        #region Support
        private void InitializeComponent() {
            this.lblName = new System.Windows.Forms.Label();
            this.lblVersion = new System.Windows.Forms.Label();
            this.butnOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblName
            // 
            this.lblName.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Bold);
            this.lblName.Location = new System.Drawing.Point(12, 12);
            this.lblName.Name = "lblName";
            this.lblName.Size = new System.Drawing.Size(336, 24);
            this.lblName.Text = "PingView HTTP Proxy Server";
            // 
            // lblVersion
            // 
            this.lblVersion.Location = new System.Drawing.Point(12, 44);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new System.Drawing.Size(336, 20);
            this.lblVersion.Text = string.Format("Version {0}", typeof(FormAbout).Assembly.GetName().Version);
            // 
            // butnOK
            // 
            this.butnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butnOK.Location = new System.Drawing.Point(258, 76);
            this.butnOK.Name = "butnOK";
            this.butnOK.Size = new System.Drawing.Size(90, 30);
            this.butnOK.TabIndex = 0;
            this.butnOK.Text = "OK";
            // 
            // FormAbout
            // 
            this.AcceptButton = this.butnOK;
            this.CancelButton = this.butnOK;
            this.ClientSize = new System.Drawing.Size(360, 118);
            this.Controls.Add(this.lblName);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.butnOK);
            this.Font = new System.Drawing.Font("Segoe UI", 9.75F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormAbout";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "About PVHTTPServer";
            this.ResumeLayout(false);
        }
        #endregion //Support

        #region Construction
        public FormAbout() {
            InitializeComponent();
        }
        #endregion //Construction
    }
}
