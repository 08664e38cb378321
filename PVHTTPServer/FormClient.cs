/*
 * Sends one GET request to the proxy server and shows the reply. The URL box starts from the
 * server library's default prefix, with "+" replaced by localhost, followed by a ping query. Each
 * Send click makes a fresh request and fills the status label and the answer box from it.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;

using PVHTTPServerLib;

namespace PVHTTPServer {
    /// <summary>
    /// Test client: sends a request URL to the server and shows the HTTP status and the answer,
    /// gzip-decoded.
    /// </summary>
    public class FormClient : Form {
        #region Data
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox tbxUrl;
        private System.Windows.Forms.Button butnSend;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.TextBox tbxResponse;
        #endregion //Data

        #region Support
        private void InitializeComponent() {
            this.label1 = new System.Windows.Forms.Label();
            this.tbxUrl = new System.Windows.Forms.TextBox();
            this.butnSend = new System.Windows.Forms.Button();
            this.lblStatus = new System.Windows.Forms.Label();
            this.tbxResponse = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Text = "Request URL:";
            // 
            // tbxUrl
            // 
            this.tbxUrl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.tbxUrl.Location = new System.Drawing.Point(110, 12);
            this.tbxUrl.Name = "tbxUrl";
            this.tbxUrl.Size = new System.Drawing.Size(462, 25);
            this.tbxUrl.TabIndex = 0;
            this.tbxUrl.Text = PVHTTPWebServer.DefaultHostPrefix.Replace("+", "localhost") + "?type=ping&host=localhost";
            // 
            // butnSend
            // 
            this.butnSend.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.butnSend.Location = new System.Drawing.Point(582, 10);
            this.butnSend.Name = "butnSend";
            this.butnSend.Size = new System.Drawing.Size(90, 30);
            this.butnSend.TabIndex = 1;
            this.butnSend.Text = "Send";
            this.butnSend.Click += new System.EventHandler(this.butnSend_Click);
            // 
            // lblStatus
            // 
            this.lblStatus.Location = new System.Drawing.Point(12, 46);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(660, 20);
            this.lblStatus.Text = "";
            // 
            // tbxResponse
            // 
            this.tbxResponse.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.tbxResponse.Location = new System.Drawing.Point(12, 72);
            this.tbxResponse.Multiline = true;
            this.tbxResponse.Name = "tbxResponse";
            this.tbxResponse.ReadOnly = true;
            this.tbxResponse.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.tbxResponse.Size = new System.Drawing.Size(660, 276);
            this.tbxResponse.TabIndex = 2;
            this.tbxResponse.WordWrap = false;
            // 
            // FormClient
            // 
            this.AcceptButton = this.butnSend;
            this.ClientSize = new System.Drawing.Size(684, 360);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tbxUrl);
            this.Controls.Add(this.butnSend);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.tbxResponse);
            this.Font = new System.Drawing.Font("Segoe UI", 9.75F);
            this.Name = "FormClient";
            this.Text = "PVProxy Test Client";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion //Support

        #region Construction
        public FormClient() {
            InitializeComponent();
        }
        #endregion //Construction

        private void butnSend_Click(object sender, EventArgs e) {
            // The server's answer is shown whatever its status, a 500 error text included.
            tbxResponse.Text = "";
            HttpWebResponse resp = null;
            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(tbxUrl.Text.Trim());
                // With no proxy, the request goes straight to the typed address even where a
                // system proxy is configured.
                req.Proxy = null;
                req.Timeout = 15000;
                req.AutomaticDecompression = DecompressionMethods.GZip;
                try {
                    resp = (HttpWebResponse)req.GetResponse();
                } catch (WebException ex) when (ex.Response != null) {
                    // A WebException that carries a response, such as a 500, is read like a
                    // success. One without a response, such as a timeout after 15 s, falls to the
                    // outer catch, and only the label shows it.
                    resp = (HttpWebResponse)ex.Response;
                }
                using (StreamReader sr = new StreamReader(resp.GetResponseStream())) {
                    lblStatus.Text = string.Format("{0} {1}", (int)resp.StatusCode, resp.StatusDescription);
                    // Line endings are first unified to \n and then all turned into \r\n, which
                    // the multiline TextBox needs to break lines: "a\r\nb\nc" becomes
                    // "a\r\nb\r\nc".
                    tbxResponse.Text = sr.ReadToEnd().Replace("\r\n", "\n").Replace("\n", "\r\n");
                }
            } catch (Exception ex) {
                lblStatus.Text = string.Format("Error: {0}", ex.Message);
            } finally {
                if (resp != null) {
                    resp.Close();
                }
            }
        }
    }
}
