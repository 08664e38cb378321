/*
 * Hosts a PVHTTPWebServer inside a Windows Forms window. The user sets a listening prefix and an
 * optional password, starts and stops the server, and watches a newest-first log of requests and
 * state changes. Load reads the Configurator into private flags and the text boxes, shows the EULA
 * dialog, may autostart the server and then enables a 200 ms timer. Closing stops the server,
 * removes the tray icon and writes the flags back. Toggle handlers and timer ticks all end in
 * HandleActivation, which pushes flags and server state into the controls. Request events from the
 * server are posted to the form with BeginInvoke before they touch the list box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;

using PVHTTPServerLib;

using GWUtilities.Config;
using System.ComponentModel;

namespace PVHTTPServer {
    public class FormServer : Form {
        #region Data
        /// <summary>
        /// Null until HandleStart succeeds, and again after HandleStop or a failed start.
        /// HandleStart only replaces it when it is null or in the Fail state.
        /// </summary>
        private PVHTTPWebServer httpsrv;

        /// <summary>
        /// These flags mirror Configurator values. LoadConfiguration fills them, the menu and
        /// toolbar handlers toggle them, and SaveConfiguration writes them back after the EULA
        /// dialog and on close.
        /// </summary>
        private bool bMenusVisible = false;
        private bool bAutostart = false;
        private bool bAutoloadExtensions = false;
        private bool bCompression = false;
        private bool bStartMinimized = false;
        /// <summary>
        /// When false, addLogMessage drops every entry that is not forced, so request lines stop
        /// but start, stop and error lines still appear.
        /// </summary>
        private bool bLogging = true;
        /// <summary>
        /// Null means no password. LoadConfiguration turns an empty stored value into null, and
        /// CaptureFields refreshes it from the trimmed text box.
        /// </summary>
        private string sPasswordConfig = null;
        /// <summary>
        /// Falls back to PVHTTPWebServer.DefaultHostPrefix when the stored prefix is empty. After a
        /// successful start it holds the prefix the server reports.
        /// </summary>
        private string sServerPrefix = null;
        /// <summary>
        /// Stays null until FormServer_Load runs HandleLoad. FormServer_Load treats a non-null
        /// value as proof that loading already happened.
        /// </summary>
        public Configurator CurrentConfiguration {
            get; set;
        }
        /// <summary>
        /// Owns timer1, so disposing it in Dispose also stops and releases the timer.
        /// </summary>
        private IContainer components;

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.ListBox lbxLog;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox tbxServer;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox tbxPw;
        private System.Windows.Forms.MenuStrip menuStrip2;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem optionsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem showClientToolStripMenuItem;
        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.ToolStripButton tbutnRun;
        private System.Windows.Forms.ToolStripButton tbutnStop;
        private System.Windows.Forms.ToolStripButton tbutnShutdown;
        private System.Windows.Forms.ToolStripButton tbutnClearLog;
        private System.Windows.Forms.ToolStripButton tbutnConfig;
        private System.Windows.Forms.ToolStripButton tbutnLogging;
        private System.Windows.Forms.Label lblState;
        private System.Windows.Forms.ToolStripButton tbutnClient;
        private System.Windows.Forms.ToolStripMenuItem autostartServerToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem loggingToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem menuHelpAbout;
        private System.Windows.Forms.PictureBox pbxHelpPrefix;
        private System.Windows.Forms.ToolStripButton tbutnMenus;
        private System.Windows.Forms.Button butnSetDefault;
        private System.Windows.Forms.ToolStripButton tsbutnHelp;
        private System.Windows.Forms.ToolStripMenuItem autoloadExtensionsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem compressionToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem startMinimizedToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem minimzeToTrayIconToolStripMenuItem;

        #endregion //Data
        #region Support

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormServer));
            this.panel1 = new System.Windows.Forms.Panel();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.butnSetDefault = new System.Windows.Forms.Button();
            this.pbxHelpPrefix = new System.Windows.Forms.PictureBox();
            this.lblState = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.tbxPw = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.tbxServer = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.lbxLog = new System.Windows.Forms.ListBox();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.menuStrip2 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.optionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.startMinimizedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.autostartServerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.autoloadExtensionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.compressionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.loggingToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.showClientToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuHelpAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.tbutnRun = new System.Windows.Forms.ToolStripButton();
            this.tbutnStop = new System.Windows.Forms.ToolStripButton();
            this.tbutnShutdown = new System.Windows.Forms.ToolStripButton();
            this.tbutnLogging = new System.Windows.Forms.ToolStripButton();
            this.tbutnClearLog = new System.Windows.Forms.ToolStripButton();
            this.tbutnClient = new System.Windows.Forms.ToolStripButton();
            this.tbutnConfig = new System.Windows.Forms.ToolStripButton();
            this.tbutnMenus = new System.Windows.Forms.ToolStripButton();
            this.tsbutnHelp = new System.Windows.Forms.ToolStripButton();
            this.minimzeToTrayIconToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbxHelpPrefix)).BeginInit();
            this.menuStrip2.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.AutoSize = false;
            toolStripSeparator1.ForeColor = System.Drawing.Color.Transparent;
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new System.Drawing.Size(30, 60);
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.Silver;
            this.panel1.Controls.Add(this.splitContainer1);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 84);
            this.panel1.Margin = new System.Windows.Forms.Padding(4);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(777, 630);
            this.panel1.TabIndex = 0;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.IsSplitterFixed = true;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Margin = new System.Windows.Forms.Padding(4);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.BackColor = System.Drawing.Color.Gainsboro;
            this.splitContainer1.Panel1.Controls.Add(this.butnSetDefault);
            this.splitContainer1.Panel1.Controls.Add(this.pbxHelpPrefix);
            this.splitContainer1.Panel1.Controls.Add(this.lblState);
            this.splitContainer1.Panel1.Controls.Add(this.label5);
            this.splitContainer1.Panel1.Controls.Add(this.tbxPw);
            this.splitContainer1.Panel1.Controls.Add(this.label4);
            this.splitContainer1.Panel1.Controls.Add(this.label3);
            this.splitContainer1.Panel1.Controls.Add(this.tbxServer);
            this.splitContainer1.Panel1.Controls.Add(this.label2);
            this.splitContainer1.Panel1MinSize = 96;
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.lbxLog);
            this.splitContainer1.Size = new System.Drawing.Size(777, 630);
            this.splitContainer1.SplitterDistance = 98;
            this.splitContainer1.SplitterWidth = 5;
            this.splitContainer1.TabIndex = 0;
            // 
            // butnSetDefault
            // 
            this.butnSetDefault.Location = new System.Drawing.Point(116, 43);
            this.butnSetDefault.Name = "butnSetDefault";
            this.butnSetDefault.Size = new System.Drawing.Size(179, 30);
            this.butnSetDefault.TabIndex = 16;
            this.butnSetDefault.Text = "Supply Default Prefix";
            this.butnSetDefault.UseVisualStyleBackColor = true;
            this.butnSetDefault.Click += new System.EventHandler(this.butnSetDefault_Click);
            // 
            // pbxHelpPrefix
            // 
            this.pbxHelpPrefix.Image = global::PVHTTPServer.Properties.Resources.help_blue;
            this.pbxHelpPrefix.Location = new System.Drawing.Point(301, 3);
            this.pbxHelpPrefix.Name = "pbxHelpPrefix";
            this.pbxHelpPrefix.Size = new System.Drawing.Size(36, 36);
            this.pbxHelpPrefix.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pbxHelpPrefix.TabIndex = 15;
            this.pbxHelpPrefix.TabStop = false;
            this.pbxHelpPrefix.Click += new System.EventHandler(this.pbxHelpPrefix_Click);
            // 
            // lblState
            // 
            this.lblState.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Bold);
            this.lblState.Location = new System.Drawing.Point(484, 40);
            this.lblState.Name = "lblState";
            this.lblState.Size = new System.Drawing.Size(193, 24);
            this.lblState.TabIndex = 12;
            this.lblState.Text = "<no httpsrv>";
            this.lblState.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(366, 12);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(103, 17);
            this.label5.TabIndex = 11;
            this.label5.Text = "Proxy Password:";
            // 
            // tbxPw
            // 
            this.tbxPw.Location = new System.Drawing.Point(482, 9);
            this.tbxPw.Name = "tbxPw";
            this.tbxPw.Size = new System.Drawing.Size(195, 25);
            this.tbxPw.TabIndex = 1;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Bold);
            this.label4.Location = new System.Drawing.Point(366, 73);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(360, 17);
            this.label4.TabIndex = 9;
            this.label4.Text = "Warning: starting server may require elevated privileges.";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 12);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(77, 17);
            this.label3.TabIndex = 7;
            this.label3.Text = "HTTP Prefix:";
            // 
            // tbxServer
            // 
            this.tbxServer.BackColor = System.Drawing.SystemColors.ControlLight;
            this.tbxServer.Location = new System.Drawing.Point(116, 9);
            this.tbxServer.Name = "tbxServer";
            this.tbxServer.Size = new System.Drawing.Size(179, 25);
            this.tbxServer.TabIndex = 2;
            this.tbxServer.TextChanged += new System.EventHandler(this.tbxServer_TextChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(377, 43);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(87, 17);
            this.label2.TabIndex = 5;
            this.label2.Text = "Current State:";
            // 
            // lbxLog
            // 
            this.lbxLog.BackColor = System.Drawing.Color.PapayaWhip;
            this.lbxLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lbxLog.FormattingEnabled = true;
            this.lbxLog.IntegralHeight = false;
            this.lbxLog.ItemHeight = 17;
            this.lbxLog.Location = new System.Drawing.Point(0, 0);
            this.lbxLog.Name = "lbxLog";
            this.lbxLog.Size = new System.Drawing.Size(777, 527);
            this.lbxLog.TabIndex = 0;
            // 
            // timer1
            // 
            this.timer1.Interval = 200;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // menuStrip2
            // 
            this.menuStrip2.BackColor = System.Drawing.Color.PowderBlue;
            this.menuStrip2.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.optionsToolStripMenuItem,
            this.helpToolStripMenuItem});
            this.menuStrip2.Location = new System.Drawing.Point(0, 0);
            this.menuStrip2.Name = "menuStrip2";
            this.menuStrip2.Size = new System.Drawing.Size(777, 24);
            this.menuStrip2.TabIndex = 1;
            this.menuStrip2.Text = "menuStrip2";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "File";
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(92, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // optionsToolStripMenuItem
            // 
            this.optionsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.startMinimizedToolStripMenuItem,
            this.autostartServerToolStripMenuItem,
            this.autoloadExtensionsToolStripMenuItem,
            this.compressionToolStripMenuItem,
            this.loggingToolStripMenuItem,
            this.showClientToolStripMenuItem,
            this.minimzeToTrayIconToolStripMenuItem});
            this.optionsToolStripMenuItem.Name = "optionsToolStripMenuItem";
            this.optionsToolStripMenuItem.Size = new System.Drawing.Size(61, 20);
            this.optionsToolStripMenuItem.Text = "Options";
            // 
            // startMinimizedToolStripMenuItem
            // 
            this.startMinimizedToolStripMenuItem.Name = "startMinimizedToolStripMenuItem";
            this.startMinimizedToolStripMenuItem.Size = new System.Drawing.Size(210, 22);
            this.startMinimizedToolStripMenuItem.Text = "Start Minimized";
            this.startMinimizedToolStripMenuItem.Click += new System.EventHandler(this.startMinimizedToolStripMenuItem_Click);
            // 
            // autostartServerToolStripMenuItem
            // 
            this.autostartServerToolStripMenuItem.Name = "autostartServerToolStripMenuItem";
            this.autostartServerToolStripMenuItem.Size = new System.Drawing.Size(210, 22);
            this.autostartServerToolStripMenuItem.Text = "Autostart Server";
            this.autostartServerToolStripMenuItem.Click += new System.EventHandler(this.autostartServerToolStripMenuItem_Click);
            // 
            // autoloadExtensionsToolStripMenuItem
            // 
            this.autoloadExtensionsToolStripMenuItem.Name = "autoloadExtensionsToolStripMenuItem";
            this.autoloadExtensionsToolStripMenuItem.Size = new System.Drawing.Size(210, 22);
            this.autoloadExtensionsToolStripMenuItem.Text = "Autoload Extensions";
            this.autoloadExtensionsToolStripMenuItem.Click += new System.EventHandler(this.autoloadExtensionsToolStripMenuItem_Click);
            // 
            // compressionToolStripMenuItem
            // 
            this.compressionToolStripMenuItem.Name = "compressionToolStripMenuItem";
            this.compressionToolStripMenuItem.Size = new System.Drawing.Size(210, 22);
            this.compressionToolStripMenuItem.Text = "Enable GZip Compression";
            this.compressionToolStripMenuItem.Click += new System.EventHandler(this.compressionToolStripMenuItem_Click);
            // 
            // loggingToolStripMenuItem
            // 
            this.loggingToolStripMenuItem.Name = "loggingToolStripMenuItem";
            this.loggingToolStripMenuItem.Size = new System.Drawing.Size(210, 22);
            this.loggingToolStripMenuItem.Text = "Logging";
            this.loggingToolStripMenuItem.Click += new System.EventHandler(this.loggingToolStripMenuItem_Click);
            // 
            // showClientToolStripMenuItem
            // 
            this.showClientToolStripMenuItem.Name = "showClientToolStripMenuItem";
            this.showClientToolStripMenuItem.Size = new System.Drawing.Size(210, 22);
            this.showClientToolStripMenuItem.Text = "Show Client";
            this.showClientToolStripMenuItem.Click += new System.EventHandler(this.showClientToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuHelpAbout});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.helpToolStripMenuItem.Text = "Help";
            // 
            // menuHelpAbout
            // 
            this.menuHelpAbout.Name = "menuHelpAbout";
            this.menuHelpAbout.Size = new System.Drawing.Size(116, 22);
            this.menuHelpAbout.Text = "About...";
            this.menuHelpAbout.Click += new System.EventHandler(this.menuHelpAbout_Click);
            // 
            // toolStrip1
            // 
            this.toolStrip1.BackColor = System.Drawing.Color.PowderBlue;
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tbutnRun,
            this.tbutnStop,
            this.tbutnShutdown,
            toolStripSeparator1,
            this.tbutnLogging,
            this.tbutnClearLog,
            this.tbutnClient,
            this.tbutnConfig,
            this.tbutnMenus,
            this.tsbutnHelp});
            this.toolStrip1.Location = new System.Drawing.Point(0, 24);
            this.toolStrip1.MinimumSize = new System.Drawing.Size(0, 60);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(777, 60);
            this.toolStrip1.TabIndex = 2;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // tbutnRun
            // 
            this.tbutnRun.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tbutnRun.Image = ((System.Drawing.Image)(resources.GetObject("tbutnRun.Image")));
            this.tbutnRun.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.tbutnRun.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbutnRun.Name = "tbutnRun";
            this.tbutnRun.Size = new System.Drawing.Size(52, 57);
            this.tbutnRun.Text = "toolStripButton1";
            this.tbutnRun.ToolTipText = "Start Proxy Server";
            this.tbutnRun.Click += new System.EventHandler(this.tbutnRun_Click);
            // 
            // tbutnStop
            // 
            this.tbutnStop.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tbutnStop.Image = ((System.Drawing.Image)(resources.GetObject("tbutnStop.Image")));
            this.tbutnStop.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.tbutnStop.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbutnStop.Name = "tbutnStop";
            this.tbutnStop.Size = new System.Drawing.Size(52, 57);
            this.tbutnStop.Text = "toolStripButton2";
            this.tbutnStop.ToolTipText = "Stop Proxy Server";
            this.tbutnStop.Click += new System.EventHandler(this.tbutnStop_Click);
            // 
            // tbutnShutdown
            // 
            this.tbutnShutdown.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tbutnShutdown.Image = ((System.Drawing.Image)(resources.GetObject("tbutnShutdown.Image")));
            this.tbutnShutdown.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.tbutnShutdown.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbutnShutdown.Name = "tbutnShutdown";
            this.tbutnShutdown.Size = new System.Drawing.Size(52, 57);
            this.tbutnShutdown.Text = "toolStripButton1";
            this.tbutnShutdown.ToolTipText = "Stop Server and Exit";
            this.tbutnShutdown.Click += new System.EventHandler(this.tbutnShutdown_Click);
            // 
            // tbutnLogging
            // 
            this.tbutnLogging.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tbutnLogging.Image = ((System.Drawing.Image)(resources.GetObject("tbutnLogging.Image")));
            this.tbutnLogging.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.tbutnLogging.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbutnLogging.Name = "tbutnLogging";
            this.tbutnLogging.Size = new System.Drawing.Size(61, 57);
            this.tbutnLogging.Text = "toolStripButton5";
            this.tbutnLogging.ToolTipText = "Enable/Disable Logging";
            this.tbutnLogging.Click += new System.EventHandler(this.tbutnLogging_Click);
            // 
            // tbutnClearLog
            // 
            this.tbutnClearLog.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tbutnClearLog.Image = ((System.Drawing.Image)(resources.GetObject("tbutnClearLog.Image")));
            this.tbutnClearLog.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.tbutnClearLog.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbutnClearLog.Name = "tbutnClearLog";
            this.tbutnClearLog.Size = new System.Drawing.Size(52, 57);
            this.tbutnClearLog.Text = "toolStripButton3";
            this.tbutnClearLog.ToolTipText = "Clear Log";
            this.tbutnClearLog.Click += new System.EventHandler(this.tbutnClearLog_Click);
            // 
            // tbutnClient
            // 
            this.tbutnClient.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.tbutnClient.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tbutnClient.Image = ((System.Drawing.Image)(resources.GetObject("tbutnClient.Image")));
            this.tbutnClient.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.tbutnClient.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbutnClient.Name = "tbutnClient";
            this.tbutnClient.Size = new System.Drawing.Size(52, 57);
            this.tbutnClient.Text = "toolStripButton1";
            this.tbutnClient.ToolTipText = "Show Test Client";
            this.tbutnClient.Click += new System.EventHandler(this.tbutnClient_Click);
            // 
            // tbutnConfig
            // 
            this.tbutnConfig.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.tbutnConfig.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tbutnConfig.Image = ((System.Drawing.Image)(resources.GetObject("tbutnConfig.Image")));
            this.tbutnConfig.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.tbutnConfig.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbutnConfig.Name = "tbutnConfig";
            this.tbutnConfig.Size = new System.Drawing.Size(52, 57);
            this.tbutnConfig.Text = "toolStripButton4";
            this.tbutnConfig.ToolTipText = "Configure";
            this.tbutnConfig.Visible = false;
            // 
            // tbutnMenus
            // 
            this.tbutnMenus.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tbutnMenus.Image = ((System.Drawing.Image)(resources.GetObject("tbutnMenus.Image")));
            this.tbutnMenus.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.tbutnMenus.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbutnMenus.Name = "tbutnMenus";
            this.tbutnMenus.Size = new System.Drawing.Size(52, 57);
            this.tbutnMenus.Text = "toolStripButton5";
            this.tbutnMenus.ToolTipText = "Show/Hide Menu Bar";
            this.tbutnMenus.Click += new System.EventHandler(this.tbutnMenus_Click);
            // 
            // tsbutnHelp
            // 
            this.tsbutnHelp.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.tsbutnHelp.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsbutnHelp.Image = ((System.Drawing.Image)(resources.GetObject("tsbutnHelp.Image")));
            this.tsbutnHelp.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.tsbutnHelp.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsbutnHelp.Name = "tsbutnHelp";
            this.tsbutnHelp.Size = new System.Drawing.Size(52, 57);
            this.tsbutnHelp.Click += new System.EventHandler(this.tsbutnHelp_Click);
            // 
            // minimzeToTrayIconToolStripMenuItem
            // 
            this.minimzeToTrayIconToolStripMenuItem.Name = "minimzeToTrayIconToolStripMenuItem";
            this.minimzeToTrayIconToolStripMenuItem.Size = new System.Drawing.Size(210, 22);
            this.minimzeToTrayIconToolStripMenuItem.Text = "Minimze to Tray Icon";

            this.minimzeToTrayIconToolStripMenuItem.Click += new System.EventHandler(this.minimzeToTrayIconToolStripMenuItem_Click);
            // 
            // FormServer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(777, 714);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.toolStrip1);
            this.Controls.Add(this.menuStrip2);
            this.Font = new System.Drawing.Font("Segoe UI", 9.75F);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "FormServer";
            this.Text = "PingView HTTP Proxy Server";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormServer_FormClosing);
            this.Load += new System.EventHandler(this.FormServer_Load);
            this.Shown += new System.EventHandler(this.FormServer_Shown);
            this.panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pbxHelpPrefix)).EndInit();
            this.menuStrip2.ResumeLayout(false);
            this.menuStrip2.PerformLayout();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion //Support

        #region Construction
        public FormServer() {
            // Must be null before Load fires, or FormServer_Load would skip HandleLoad entirely.
            CurrentConfiguration = null;
            InitializeComponent();
        }
        #endregion //Construction

        public static string sHttpPrefixHelp = "http://msdn.microsoft.com/en-us/library/aa364698%28VS.85%29.aspx";

        #region Helpers
        /// <summary>
        /// Returns null only for an empty box. Whitespace-only text such as "   " passes the check
        /// and is returned as "" after Trim, so callers can get an empty string as well as null.
        /// </summary>
        private string currentServerPrefix() {
            if (string.IsNullOrEmpty(tbxServer.Text)) {
                return (null);
            }
            return(tbxServer.Text.Trim());
        }
        /// <summary>
        /// Same rule as currentServerPrefix: empty gives null, and text that is only spaces gives
        /// "".
        /// </summary>
        private string currentProxyPassword() {
            if (string.IsNullOrEmpty(tbxPw.Text)) {
                return (null);
            }
            return(tbxPw.Text.Trim());
        }
        /// <summary>
        /// Shows "Idle" when there is no server, otherwise the name of the server's ERunState
        /// value.
        /// </summary>
        private void showCurrentState() {
            string sState = "Idle";
            if(httpsrv != null) {
                sState = httpsrv.State.ToString();
            }
            lblState.Text = sState;
        }
        /// <summary>
        /// True only for a live server in the Running state. A null server or any other state
        /// counts as not running.
        /// </summary>
        private bool isRunning {
            get {
                if(httpsrv == null) {
                    return(false);
                }
                return (httpsrv.State == PVHTTPWebServer.ERunState.Running);
            }
        }
        /// <summary>
        /// Syncs menu check marks, button enablement, taskbar and tray state, and the state label
        /// with the current flags and server. Run is enabled with no server or an Idle or failed one.
        /// </summary>
        private void HandleActivation() {
            autostartServerToolStripMenuItem.Checked = bAutostart;
            autoloadExtensionsToolStripMenuItem.Checked = bAutoloadExtensions;
            compressionToolStripMenuItem.Checked = bCompression;
            loggingToolStripMenuItem.Checked = bLogging;
            startMinimizedToolStripMenuItem.Checked = bStartMinimized;
            minimzeToTrayIconToolStripMenuItem.Checked = bMinimizeToIcon;

            // Any state other than Idle or Fail disables Run. Stop is enabled only while Running,
            // so a server in a transitional state enables neither button.
            tbutnRun.Enabled = ((httpsrv == null) || (httpsrv.State == PVHTTPWebServer.ERunState.Idle) || (httpsrv.State == PVHTTPWebServer.ERunState.Fail));
            tbutnStop.Enabled = isRunning;
            // While running, the prefix box is read-only, but this button writes tbxServer.Text
            // directly, so it has to be disabled separately.
            butnSetDefault.Enabled = !isRunning;
            // A server in Fail with a ServerError logs the error once: the error is cleared
            // after it is logged, so the 200 ms timer tick does not log it again.
            if ((httpsrv != null) && (httpsrv.State == PVHTTPWebServer.ERunState.Fail) && (httpsrv.ServerError != null)) {
                string sMsg = null;
                // HttpListenerException carries a native error code, which is appended to the
                // message. Other exceptions log only their Message.
                if (httpsrv.ServerError as System.Net.HttpListenerException != null) {
                    sMsg = string.Format("ERROR: server stopped: {0} {1}", httpsrv.ServerError.Message, ((System.Net.HttpListenerException)httpsrv.ServerError).NativeErrorCode);
                } else {
                    sMsg = string.Format("ERROR: server stopped: {0}", httpsrv.ServerError.Message);
                }
                addLogMessage(sMsg, true);
                httpsrv.ServerError = null;
            }

            // Setting ShowInTaskbar makes WinForms recreate the window handle, so it is assigned
            // only when the value would change. This method runs on every timer tick.
            // Before Shown (during Load) Mono would leave the first window mapped and dead.
            if (bShown && (ShowInTaskbar != !bMinimizeToIcon)) {
                ShowInTaskbar = !bMinimizeToIcon;
            }
            // The tray icon's visibility is forced back to the flag on every call. A direct change
            // elsewhere, such as HandleShow hiding it, lasts only until the next timer tick.
            if ((trayIcon != null) && (trayIcon.Visible != bMinimizeToIcon)) {
                trayIcon.Visible = bMinimizeToIcon;
            }
            HandleTrayIcon();
            showCurrentState();
        }
        #endregion //Helpers

        #region HandleEvents
        /// <summary>
        /// Once the window is shown, bShown lets HandleActivation manage ShowInTaskbar, and any
        /// difference from the tray setting is applied straight away.
        /// </summary>
        private void FormServer_Shown(object sender, EventArgs e) {
            bShown = true;
            if (ShowInTaskbar != !bMinimizeToIcon) {
                ShowInTaskbar = !bMinimizeToIcon;
            }
        }

        #region TrayIconImpl
        /// <summary>
        /// Restores a minimized window before showing it, so a double-click on the tray icon always
        /// brings back a usable window.
        /// </summary>
        protected void HandleShow() {
            if (WindowState == FormWindowState.Minimized) {
                WindowState = FormWindowState.Normal;
            }
            trayIcon.Visible = false;
            this.BringToFront();
            this.Show();
        }

        NotifyIcon trayIcon;
        Icon iconTray;
        /// <summary>
        /// Loaded from and saved to the configuration. Drives the taskbar button, the tray icon
        /// visibility and the menu check mark.
        /// </summary>
        bool bMinimizeToIcon = false;
        /// <summary>
        /// Set only in FormServer_Shown. Until then HandleActivation leaves ShowInTaskbar alone.
        /// </summary>
        bool bShown = false;
        MenuItem menuCtxTrayIconShow;                   //first index zero
        MenuItem menuCtxTrayIconHide;                   //second index one
        MenuItem menuCtxTrayIconExit;                   //last index two
        ContextMenu ctxMenuTrayIcon;


        /// <summary>
        /// Does nothing if the icon already exists. Icon(Type, string) loads the image from an
        /// embedded resource scoped to this form's namespace. The icon stays hidden until the
        /// context menu and handlers are wired, and only then is its visibility set from
        /// bMinimizeToIcon.
        /// </summary>
        public void InitTrayIcon() {
            if (trayIcon != null) {
                return;
            }
            trayIcon = new NotifyIcon();
            trayIcon.Visible = false;
            trayIcon.Text = "PVHTTPServer";
            iconTray = new Icon(this.GetType(), "PVProxy.ico");

            // Assigns iconTray and the status tooltip, which must happen before the icon can be
            // made visible.
            HandleTrayIcon();
            menuCtxTrayIconShow = new MenuItem("Show PVHTTPServer", TrayIcon_Show_Click);
            menuCtxTrayIconHide = new MenuItem("Hide PVHTTPServer", TrayIcon_Hide_Click);
            menuCtxTrayIconExit = new MenuItem("Exit PVHTTPServer", TrayIcon_Exit_Click);
            ctxMenuTrayIcon = new ContextMenu();
            ctxMenuTrayIcon.MenuItems.AddRange(
                    new MenuItem[] {
						menuCtxTrayIconShow,            //first index zero
                        menuCtxTrayIconHide,            //second index one
                        menuCtxTrayIconExit             //last index two
					}
                );
            trayIcon.DoubleClick += new EventHandler(TrayIcon_Show_Click);
            trayIcon.ContextMenu = ctxMenuTrayIcon;
            ctxMenuTrayIcon.Popup += new EventHandler(CtxMenuTrayIcon_Popup);
            trayIcon.Visible = bMinimizeToIcon;
        }
        /// <summary>
        /// Detaches and disposes the icon image before disposing the NotifyIcon. The null field
        /// then makes HandleTrayIcon and HandleActivation skip all tray work.
        /// </summary>
        private void DisposeTrayIcon() {
            if (trayIcon != null) {
                trayIcon.Visible = false;
                Icon iconCurrent = trayIcon.Icon;
                trayIcon.Icon = null;
                if (iconCurrent != null) {
                    iconCurrent.Dispose();
                }
                trayIcon.Dispose();
            }
            trayIcon = null;
        }
        /// <summary>
        /// Recomputed each time the menu opens. Hide is offered only when the window is visible and
        /// not minimized, matching the early return in TrayIcon_Hide_Click.
        /// </summary>
        protected void CtxMenuTrayIcon_Popup(object sender, EventArgs e) {
            menuCtxTrayIconShow.Enabled = true;
            menuCtxTrayIconHide.Enabled = (Visible && (WindowState != FormWindowState.Minimized));
            menuCtxTrayIconExit.Enabled = true;
        }
        protected void TrayIcon_Show_Click(object sender, EventArgs e) {
            HandleShow();
        }
        /// <summary>
        /// A minimized window is left as it is. Otherwise the form is hidden while the tray icon
        /// keeps the visibility set by the flag.
        /// </summary>
        protected void TrayIcon_Hide_Click(object sender, EventArgs e) {
            if (WindowState == FormWindowState.Minimized) {
                return;
            }
            trayIcon.Visible = bMinimizeToIcon;
            Hide();
        }
        protected void TrayIcon_Exit_Click(object sender, EventArgs e) {
            this.Close();
        }
        /// <summary>
        /// The tooltip reads Running only in the Running state. Fail and any other state are shown
        /// as Idle.
        /// </summary>
        public void HandleTrayIcon() {
            if (trayIcon == null) {
                return;
            }
            trayIcon.Icon = iconTray;
            trayIcon.Text = string.Format("PVHTTPServer: {0}", (isRunning) ? "Running" : "Idle");
        }
		#endregion //TrayIconImpl


        /// <summary>
        /// Counts active entries into HandleTimer. A tick that arrives while an earlier call has
        /// not yet returned undoes its increment and leaves at once.
        /// </summary>
        int cTimerEntry = 0;
        /// <summary>
        /// Counts handled ticks. Only the very first one applies the start-minimized setting.
        /// </summary>
        int cTimerTick = 0;
        private void HandleTimer() {
            if (cTimerEntry++ > 0) {
                cTimerEntry--;
                return;
            }

            // timer1 is enabled at the end of HandleLoad, so with the 200 ms interval the window
            // minimizes about 200 ms after loading, on tick 0 only.
            if (cTimerTick++ == 0 && bStartMinimized) {
                WindowState = FormWindowState.Minimized;
            }
            HandleActivation();
            cTimerEntry--;
        }
        /// <summary>
        /// The toggle messages are forced, so "Logging Suspended" is recorded even though logging
        /// has just been turned off.
        /// </summary>
        private void HandleLogging() {
            bLogging = !bLogging;
            if (!bLogging) {
                addLogMessage("Logging Suspended", true);
            } else {
                addLogMessage("Logging Resumed", true);
            }
        }
        private void HandleMenus() {
            bMenusVisible = !bMenusVisible;
            menuStrip2.Visible = bMenusVisible;
        }
        private void HandleClearLog() {
            lbxLog.Items.Clear();
        }

        #region HandleConfiguration
        /// <summary>
        /// Shows the form first so the modal dialog has a visible owner. OK accepts, and any other
        /// result declines. The choice is saved either way, and a decline closes the form, after
        /// which HandleLoad returns before starting the timer.
        /// </summary>
        private void HandleEULA() {
            if (!CurrentConfiguration.AcceptEULA) {
                this.Show();
                FormEula f = new FormEula();
                DialogResult dr = f.ShowDialog(this);
                CurrentConfiguration.AcceptEULA = (dr == DialogResult.OK);
                f.Dispose();
                SaveConfiguration();
            }
            if (!CurrentConfiguration.AcceptEULA) {
                this.Close();
            }
        }
        /// <summary>
        /// The order matters: the flags, including bMinimizeToIcon, must be set before InitTrayIcon
        /// and HandleActivation read them in HandleLoad.
        /// </summary>
        private void LoadConfiguration() {
            CurrentConfiguration = Configurator.Load();
            bLogging = CurrentConfiguration.Logging;
            bMenusVisible = CurrentConfiguration.MenusVisible;
            bAutostart = CurrentConfiguration.Autostart;
            bAutoloadExtensions = CurrentConfiguration.AutoloadExtensions;
            bCompression = CurrentConfiguration.Compression;
            bStartMinimized = CurrentConfiguration.StartMinimized;
            sPasswordConfig = CurrentConfiguration.Password;
            bMinimizeToIcon = CurrentConfiguration.MinimizeToIcon;

            if (string.IsNullOrEmpty(sPasswordConfig)) {
                sPasswordConfig = null;
            }
            sServerPrefix = CurrentConfiguration.Prefix;
            if (string.IsNullOrEmpty(sServerPrefix)) {
                sServerPrefix = PVHTTPWebServer.DefaultHostPrefix;
            }
            tbxPw.Text = sPasswordConfig;
            // Assigning the text raises TextChanged. During HandleLoad, cFiddle suppresses that
            // handler.
            tbxServer.Text = sServerPrefix;
        }
        /// <summary>
        /// Copies the trimmed text boxes into the fields that SaveConfiguration writes. An empty
        /// box becomes null.
        /// </summary>
        private void CaptureFields() {
            sPasswordConfig = currentProxyPassword();
            sServerPrefix = currentServerPrefix();
        }
        /// <summary>
        /// Captures the text boxes first, so edits are saved even if the server was never started.
        /// A failed save shows a message box and does not throw.
        /// </summary>
        private void SaveConfiguration() {
            CaptureFields();
            CurrentConfiguration.Logging = bLogging;
            CurrentConfiguration.MenusVisible = bMenusVisible;
            CurrentConfiguration.Autostart = bAutostart;
            CurrentConfiguration.AutoloadExtensions = bAutoloadExtensions;
            CurrentConfiguration.Compression = bCompression;
            CurrentConfiguration.Password = sPasswordConfig;
            CurrentConfiguration.Prefix = sServerPrefix;
            CurrentConfiguration.StartMinimized = bStartMinimized;
            CurrentConfiguration.MinimizeToIcon = bMinimizeToIcon;
            string sMsg = null;
            if(!CurrentConfiguration.Save(out sMsg)) {
                MessageBox.Show(this, sMsg, "Error Saving Configuration");
            }
        }
        #endregion //HandleConfiguration
        /// <summary>
        /// Greater than zero while HandleLoad runs. It makes tbxServer_TextChanged skip
        /// HandleActivation when the loaded prefix is put into the box.
        /// </summary>
        private int cFiddle = 0;
        /// <summary>
        /// HandleActivation runs before the EULA dialog, so the form shows the loaded state while
        /// the dialog is up.
        /// </summary>
        private void HandleLoad() {
            cFiddle++;
            LoadConfiguration();
            InitTrayIcon();
            menuStrip2.Visible = bMenusVisible;
            HandleActivation();
            HandleEULA();
            cFiddle--;
            if (!CurrentConfiguration.AcceptEULA) {
                return;
            }
            addLogMessage("PVProxy Server Loaded");
            // httpsrv is still null here, so the Run button is enabled and autostart depends only
            // on the bAutostart flag.
            if (tbutnRun.Enabled && bAutostart) {
                HandleStart();
            }
            timer1.Enabled = true;
        }
        /// <summary>
        /// Keeps a single client window and reuses it until it is closed. FormClosed clears the
        /// reference, so the next call creates a new one.
        /// </summary>
        private void HandleShowClient() {
            if(frmClient == null) {
                frmClient = new FormClient();
                frmClient.FormClosed += new FormClosedEventHandler(frmClient_FormClosed);
            }
            frmClient.Show();
            frmClient.Focus();
        }
        void frmClient_FormClosed(object sender, FormClosedEventArgs e) {
            if (frmClient != null) {
                frmClient.FormClosed -= new FormClosedEventHandler(frmClient_FormClosed);
            }
            frmClient = null;
        }
        /// <summary>
        /// With no server this only refreshes the controls. Otherwise the server is stopped,
        /// disposed, dropped, and the two text boxes are unlocked for editing.
        /// </summary>
        private void HandleStop() {
            if(httpsrv != null) {
                httpsrv.Stop();
                httpsrv.Dispose();
                httpsrv = null;
                tbxServer.ReadOnly = false;
                tbxPw.ReadOnly = false;
                addLogMessage("Server Stopped", true);
            }
            HandleActivation();
        }


        /// <summary>
        /// Returns early while a server exists in any state other than Fail. A Fail server is
        /// replaced by a new attempt.
        /// </summary>
        private void HandleStart() {
            if ((httpsrv != null) && (httpsrv.State != PVHTTPWebServer.ERunState.Fail)) {
                return;
            }
            PVHTTPWebServer httpsrvNew = null;
            string sMsg = null;
            try {
                httpsrvNew = new PVHTTPWebServer(currentServerPrefix(), bAutoloadExtensions, currentProxyPassword());
                // Compression and extension autoloading are read only here, so toggling them
                // affects the next start, not a running server.
                httpsrvNew.CompressResponses = bCompression;
                httpsrvNew.RequestProcessed += new EventHandler<PVHTTPWebServer.LoggingEvent>(httpsrv_RequestProcessed);
                // Throws when the starting dialog reports failure. The catch below then disposes
                // the new server and logs the exception message instead of "Server Started".
                ShowStartingDialog(httpsrvNew);
                // Shows the prefix the server actually uses, and CaptureFields below then stores
                // that value in sServerPrefix.
                tbxServer.Text = httpsrvNew.HostPrefix;
                tbxServer.ReadOnly = true;
                tbxPw.ReadOnly = true;
                sMsg = "Server Started";
                CaptureFields();
            } catch (Exception ex) {
                if (httpsrvNew != null) {
                    httpsrvNew.Dispose();
                    httpsrvNew = null;
                }
                sMsg = ex.Message;
            }

            addLogMessage(sMsg, true);
            if (httpsrvNew != null) {
                if (httpsrvNew.Extensions.LoadingMessage != null) {
                    string sLoadMsg = string.Format("Extension load error: {0}", httpsrvNew.Extensions.LoadingMessage);
                    addLogMessage(sLoadMsg, true);
                }
                foreach (ProxyExtentionItem proxItem in httpsrvNew.Extensions.Dictionary.Values) {
                    string sXMsg = string.Format("Registered extension {0}", proxItem.ToString());
                    addLogMessage(sXMsg, true);
                }
            }

            // On failure httpsrvNew is null, so httpsrv becomes null and the state label reads
            // Idle rather than Fail.
            httpsrv = httpsrvNew;
            HandleActivation();
        }
        /// <summary>
        /// Runs the modal starting dialog for the new server. On failure it shows the dialog's
        /// error, if there is one, and then throws in every failure case. With a null error,
        /// ApplicationException supplies its default message.
        /// </summary>
        private void ShowStartingDialog(PVHTTPWebServer httpsrvNew) {
            using (FormStarting f = new FormStarting(httpsrvNew)) {
                f.ShowDialog();
                if (!f.Success) {
                    if (f.Error != null) {
                        MessageBox.Show(this, f.Error, "Server Failed to Start");
                    }
                    throw new ApplicationException(f.Error);
                }
            }
        }
        public delegate void DelegatedRequestHandler(object sender, PVHTTPWebServer.LoggingEvent e);
        /// <summary>
        /// BeginInvoke queues the log call on the form's thread and returns without waiting, so the
        /// server is not blocked on the UI.
        /// </summary>
        private void httpsrv_RequestProcessed(object sender, PVHTTPWebServer.LoggingEvent e) {
            BeginInvoke(new DelegatedRequestHandler(FormServer_RequestProcessed), this, e);
        }
        private void FormServer_RequestProcessed(object sender, PVHTTPWebServer.LoggingEvent e) {
            addLogMessage(e.Text);
        }
        /// <summary>
        /// Unforced entries are dropped while logging is off. Entries are inserted at index 0,
        /// newest first. When an insert takes the count to 10001, the item at index 10000, the
        /// oldest, is removed, holding the list at 10000.
        /// </summary>
        private void addLogMessage(string sMsg, bool bForce) {
            if (!bLogging && !bForce) {
                return;
            }
            string sResult = string.Format("{0}: {1}", DateTime.Now, sMsg);
            lbxLog.Items.Insert(0, sResult);
            while (lbxLog.Items.Count > 10000) {
                lbxLog.Items.RemoveAt(10000);
            }
        }
        private void addLogMessage(string sMsg) {
            addLogMessage(sMsg, false);
        }


        #region Alerts
        private void HandleHelpAbout() {
            using(FormAbout f = new FormAbout()) {
                f.ShowDialog();
            }
        }


        #endregion //Alerts

        #region Utility
        /// <summary>
        /// On Unix the URL or path is passed to xdg-open. Elsewhere Process.Start is given the URL
        /// or file path itself.
        /// </summary>
        private void LaunchIEProcess(string sUrl) {
            // Process.Start with a file path or URL goes through the shell, so the registered
            // default handler opens it. Mono has no such shell: there the desktop's opener does.
            if (Environment.OSVersion.Platform == PlatformID.Unix) {
                System.Diagnostics.Process.Start("xdg-open", sUrl);
                return;
            }
            System.Diagnostics.Process.Start(sUrl);
        }
        private static string ExecutableDirectory {
            get {
                return (Path.GetDirectoryName(Application.ExecutablePath));
            }
        }
        /// <summary>
        /// Help files are looked up in a Help folder beside the executable, not in the working
        /// directory.
        /// </summary>
        private static string HelpDirectory {
            get {
                return (Path.Combine(ExecutableDirectory, @"Help"));
            }
        }
        private void StartHelpBrowser() {
            string sFile = Path.Combine(HelpDirectory, @"default.htm");
            LaunchIEProcess(sFile);
        }
        #endregion //Utility

        private void butnStart_Click(object sender, EventArgs e) {
            HandleStart();
        }
        private void butnStop_Click(object sender, EventArgs e) {
            HandleStop();
        }
        private void nudPort_ValueChanged(object sender, EventArgs e) {
        }
        private void FormServer_Load(object sender, EventArgs e) {
            // Mono raises Load again whenever the handle is recreated, as a ShowInTaskbar change
            // does: the form is loaded once.
            if (CurrentConfiguration != null) {
                return;
            }
            HandleLoad();
            // Starts with a taskbar button. FormServer_Shown then switches it to match the tray
            // setting.
            ShowInTaskbar = true;
        }
        private void FormServer_Activated(object sender, EventArgs e) {
        }
        private void timer1_Tick(object sender, EventArgs e) {
            HandleTimer();
        }

        /// <summary>
        /// The server is stopped before saving, so SaveConfiguration captures the text box values,
        /// which HandleStop leaves unchanged. The client window is closed along with this form.
        /// </summary>
        private void FormServer_FormClosing(object sender, FormClosingEventArgs e) {
            HandleStop();
            DisposeTrayIcon();
            if(frmClient != null) {
                frmClient.Close();
            }
            SaveConfiguration();
        }
        private void butnClient_Click(object sender, EventArgs e) {
            HandleShowClient();
        }
        private void exitToolStripMenuItem_Click(object sender, EventArgs e) {
            this.Close();
        }
        private void showClientToolStripMenuItem_Click(object sender, EventArgs e) {
            HandleShowClient();
        }
        private void tbutnRun_Click(object sender, EventArgs e) {
            HandleStart();
        }
        private void tbutnStop_Click(object sender, EventArgs e) {
            HandleStop();
        }
        private void tbutnShutdown_Click(object sender, EventArgs e) {
            this.Close();
        }
        private void tbutnLogging_Click(object sender, EventArgs e) {
            HandleLogging();
        }
        private void tbutnClearLog_Click(object sender, EventArgs e) {
            HandleClearLog();
        }
        private void tbutnClient_Click(object sender, EventArgs e) {
            HandleShowClient();
        }
        private void autostartServerToolStripMenuItem_Click(object sender, EventArgs e) {
            bAutostart = !bAutostart;
            HandleActivation();
        }
        private void autoloadExtensionsToolStripMenuItem_Click(object sender, EventArgs e) {
            bAutoloadExtensions = !bAutoloadExtensions;
            HandleActivation();
        }
        private void loggingToolStripMenuItem_Click(object sender, EventArgs e) {
            HandleLogging();
        }
        FormClient frmClient = null;

        private void menuHelpAbout_Click(object sender, EventArgs e) {
            HandleHelpAbout();
        }

        private void pbxHelpPrefix_Click(object sender, EventArgs e) {
            LaunchIEProcess(sHttpPrefixHelp);
        }

        private void tbutnMenus_Click(object sender, EventArgs e) {
            HandleMenus();
        }

        /// <summary>
        /// User edits refresh the controls, but the change made while loading is skipped through
        /// cFiddle.
        /// </summary>
        private void tbxServer_TextChanged(object sender, EventArgs e) {
            if (cFiddle > 0) {
                return;
            }
            HandleActivation();
        }

        private void butnSetDefault_Click(object sender, EventArgs e) {
            tbxServer.Text = PVHTTPWebServer.DefaultHostPrefix;
            HandleActivation();
        }

        private void tsbutnHelp_Click(object sender, EventArgs e) {
            StartHelpBrowser();
        }

        private void compressionToolStripMenuItem_Click(object sender, EventArgs e) {
            bCompression = !bCompression;
            HandleActivation();
        }

        /// <summary>
        /// This flag is read only on the first timer tick, so it takes effect on the next launch,
        /// once it has been saved on close.
        /// </summary>
        private void startMinimizedToolStripMenuItem_Click(object sender, EventArgs e) {
            bStartMinimized = !bStartMinimized;
            HandleActivation();
        }

        /// <summary>
        /// HandleActivation applies the new setting at once to the taskbar button, after Shown, and
        /// to the tray icon.
        /// </summary>
        private void minimzeToTrayIconToolStripMenuItem_Click(object sender, EventArgs e) {
            bMinimizeToIcon = !bMinimizeToIcon;
            HandleActivation();
        }
        #endregion //HandleEvents
    }
}
