/*
 * Starts the given server once the dialog is visible, then polls its state every 100 ms on the UI
 * thread until it reads Running or Fail. If Start throws, the dialog closes at once with Error set
 * and Success false. The caller reads Success and Error after ShowDialog returns. The control box
 * is hidden, so only the outcome ends the dialog.
 */
using System;
using System.Windows.Forms;

using PVHTTPServerLib;

namespace PVHTTPServer {
    /// <summary>
    /// Modal dialog that starts the server and closes itself once the server runs (Success) or
    /// has failed (Error holds the server's message).
    /// </summary>
    public class FormStarting : Form {
        #region Data
        private PVHTTPWebServer httpsrv;
        public bool Success {
            get; private set;
        }
        public string Error {
            get; private set;
        }
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label lblStarting;
        private System.Windows.Forms.Timer timerPoll;
        #endregion //Data

        #region Support
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.lblStarting = new System.Windows.Forms.Label();
            this.timerPoll = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // lblStarting
            // 
            this.lblStarting.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblStarting.Name = "lblStarting";
            this.lblStarting.Text = "Starting server...";
            this.lblStarting.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // timerPoll
            // 
            this.timerPoll.Interval = 100;
            this.timerPoll.Tick += new System.EventHandler(this.timerPoll_Tick);
            // 
            // FormStarting
            // 
            this.ClientSize = new System.Drawing.Size(360, 80);
            this.ControlBox = false;
            this.Controls.Add(this.lblStarting);
            this.Font = new System.Drawing.Font("Segoe UI", 9.75F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "FormStarting";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Starting PVProxy Server";
            this.Shown += new System.EventHandler(this.FormStarting_Shown);
            this.ResumeLayout(false);
        }
        #endregion //Support

        #region Construction
        public FormStarting(PVHTTPWebServer httpsrv) {
            this.httpsrv = httpsrv;
            Success = false;
            Error = null;
            InitializeComponent();
        }
        #endregion //Construction

        /// <summary>
        /// Starting in Shown rather than in the constructor lets the label appear before Start
        /// runs. The timer is enabled only when Start returned without throwing.
        /// </summary>
        private void FormStarting_Shown(object sender, EventArgs e) {
            lblStarting.Text = string.Format("Starting server on {0}", httpsrv.HostPrefix);
            try {
                httpsrv.Start();
            } catch (Exception ex) {
                Error = ex.Message;
                this.Close();
                return;
            }
            timerPoll.Enabled = true;
        }
        /// <summary>
        /// Any other state leaves the timer running for the next tick. Fail reads
        /// ServerError.Message, so the server's error must already be set when its state shows
        /// Fail.
        /// </summary>
        private void timerPoll_Tick(object sender, EventArgs e) {
            if (httpsrv.State == PVHTTPWebServer.ERunState.Running) {
                Success = true;
            } else if (httpsrv.State == PVHTTPWebServer.ERunState.Fail) {
                Error = httpsrv.ServerError.Message;
            } else {
                return;
            }
            timerPoll.Enabled = false;
            this.Close();
        }
    }
}
