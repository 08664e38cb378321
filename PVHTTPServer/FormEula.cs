/*
 * Fixed-size dialog holding the licence text in a read-only scrolling box. Enter triggers Accept
 * and Escape triggers Decline; neither button has a handler, so the caller acts only on the
 * DialogResult returned.
 */
using System;
using System.Windows.Forms;

namespace PVHTTPServer {
    /// <summary>
    /// Licence agreement shown until it is accepted: Accept returns DialogResult.OK, Decline
    /// returns DialogResult.Cancel.
    /// </summary>
    public class FormEula : Form {
        #region Data
        private System.Windows.Forms.TextBox tbxEula;
        private System.Windows.Forms.Button butnAccept;
        private System.Windows.Forms.Button butnDecline;
        #endregion //Data

        #region Support
        private void InitializeComponent() {
            this.tbxEula = new System.Windows.Forms.TextBox();
            this.butnAccept = new System.Windows.Forms.Button();
            this.butnDecline = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // tbxEula
            // 
            this.tbxEula.Location = new System.Drawing.Point(12, 12);
            this.tbxEula.Multiline = true;
            this.tbxEula.Name = "tbxEula";
            this.tbxEula.ReadOnly = true;
            this.tbxEula.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tbxEula.Size = new System.Drawing.Size(456, 180);
            this.tbxEula.TabIndex = 2;
            this.tbxEula.Text = "PingView HTTP Proxy Server licence agreement\r\n\r\n"
                + "This program is provided as is, without warranty of any kind. "
                + "You use it at your own risk: the authors are not liable for any damage or loss arising from its use.\r\n\r\n"
                + "The server answers ping, TCP ping, PingView server and extension requests for whoever can reach its prefix. "
                + "You are responsible for where it listens and for setting a proxy password where others can reach it.\r\n\r\n"
                + "Choose Accept to agree to these terms, or Decline to end the program.";
            // 
            // butnAccept
            // 
            this.butnAccept.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butnAccept.Location = new System.Drawing.Point(282, 204);
            this.butnAccept.Name = "butnAccept";
            this.butnAccept.Size = new System.Drawing.Size(90, 30);
            this.butnAccept.TabIndex = 0;
            this.butnAccept.Text = "Accept";
            // 
            // butnDecline
            // 
            this.butnDecline.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butnDecline.Location = new System.Drawing.Point(378, 204);
            this.butnDecline.Name = "butnDecline";
            this.butnDecline.Size = new System.Drawing.Size(90, 30);
            this.butnDecline.TabIndex = 1;
            this.butnDecline.Text = "Decline";
            // 
            // FormEula
            // 
            this.AcceptButton = this.butnAccept;
            this.CancelButton = this.butnDecline;
            this.ClientSize = new System.Drawing.Size(480, 246);
            this.Controls.Add(this.tbxEula);
            this.Controls.Add(this.butnAccept);
            this.Controls.Add(this.butnDecline);
            this.Font = new System.Drawing.Font("Segoe UI", 9.75F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormEula";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Licence Agreement";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion //Support

        #region Construction
        public FormEula() {
            InitializeComponent();
        }
        #endregion //Construction
    }
}
