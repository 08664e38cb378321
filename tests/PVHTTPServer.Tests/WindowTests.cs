/*
 * End-to-end tests of the real FormServer window. The Window helper runs the form on its own STA
 * thread and pushes every read and click onto that thread through a control created there. It
 * finds controls and tool-strip items by name. WindowTests points XDG_CONFIG_HOME at a fresh
 * temporary folder, and ConfigFile expects Configurator.xml to appear under it. Each test saves a
 * configuration, opens one or more Windows that read it, then checks log lines, labels, served
 * requests, and what Configurator.Load returns once the window has ended.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using GWUtilities.Config;
using PVHTTPServer;
using Xunit;

namespace PVHTTPServer.Tests
{
    /// <summary>
    /// The real FormServer on a UI thread of its own, its configuration in a temporary
    /// application-data folder.
    /// </summary>
    internal sealed class Window : IDisposable
    {
        /// <summary>
        /// Assigned on the UI thread before Application.Run, so Load may not have run yet when the
        /// constructor sees it non-null.
        /// </summary>
        public FormServer Form;
        /// <summary>
        /// Ends when Application.Run returns, that is when the form closes, or right after an
        /// exception in the thread body; Ended joins it.
        /// </summary>
        private readonly Thread thrUI;
        /// <summary>
        /// Assigned before Form, so once the constructor has seen Form it can use this control for
        /// BeginInvoke.
        /// </summary>
        private Control ctlUI;
        /// <summary>
        /// Only an exception caught before the constructor stops polling is rethrown; a later
        /// failure just ends the thread.
        /// </summary>
        private Exception excUI;
        /// <summary>
        /// Zero until the first Load. It then holds how many handles the form had been given, and a
        /// restored window is expected to show 1.
        /// </summary>
        public int cHandlesAtLoad;

        public Window(bool bWaitLoaded = true)
        {
            thrUI = new Thread(() =>
            {
                // Mono's SynchronizationContext for forms belongs to the first UI thread only:
                // calls go through a control of this thread's own.
                try
                {
                    // BeginInvoke needs a window handle owned by this thread, so the control
                    // creates its handle before it is published in ctlUI.
                    Control ctl = new Control();
                    ctl.CreateControl();
                    ctlUI = ctl;
                    Form = new FormServer();
                    int cHandles = 0;
                    // Counts every handle the form receives, including a recreated one, so
                    // cHandlesAtLoad can tell a recreation before Load.
                    Form.HandleCreated += (s, e) => cHandles++;
                    // Mono raises Load again for each new handle: the first Load counts.
                    Form.Load += (s, e) => { if (cHandlesAtLoad == 0) cHandlesAtLoad = cHandles; };
                    // Blocks, pumping messages on this thread, until the form closes.
                    Application.Run(Form);
                }
                catch (Exception exc)
                {
                    excUI = exc;
                }
            });
            // WinForms expects a single-threaded apartment on its UI thread, and the apartment
            // must be set before Start.
            thrUI.SetApartmentState(ApartmentState.STA);
            thrUI.Start();
            // Polls until the form exists or creating it failed.
            ServerLibTests.WaitFor(() => Form != null || excUI != null);
            if (excUI != null)
                throw new Exception("the window did not start", excUI);
            // Pass false when the form cannot log "Loaded" by itself, for example when the licence
            // form must be answered first, or when the caller polls for its own condition.
            if (bWaitLoaded)
                ServerLibTests.WaitFor(() => Log().Any(s => s.EndsWith("PVProxy Server Loaded")));
        }

        /// <summary>
        /// Runs fn on the UI thread and returns its result. It uses BeginInvoke with a 30-second
        /// wait rather than Invoke, so a hung UI thread fails the test instead of blocking it
        /// forever.
        /// </summary>
        public T On<T>(Func<T> fn)
        {
            IAsyncResult ar = ctlUI.BeginInvoke(fn);
            Assert.True(ar.AsyncWaitHandle.WaitOne(30000), "the UI thread did not answer");
            return (T)ctlUI.EndInvoke(ar);
        }

        /// <summary>
        /// Clicks a toolbar button or menu item; one that opens a modal dialog is clicked
        /// without waiting for the dialog to close.
        /// </summary>
        public void Click(string sName, bool bModal = false)
        {
            // Returns int only so the lambda fits On<T>.
            Func<int> fnClick = () =>
            {
                ToolStripItem item = (ToolStripItem)Item(sName);
                // Mono's PerformClick clicks a disabled item too, which a user cannot.
                Assert.True(item.Enabled, sName + " is disabled");
                // For an item inside a drop-down, the parent's drop-down is opened before the
                // click, as a user would; only the direct parent is opened.
                if (item.OwnerItem is ToolStripMenuItem menu)
                    menu.ShowDropDown();
                item.PerformClick();
                return 0;
            };
            // A click that opens a modal dialog blocks the UI thread until the dialog closes, so
            // waiting through On would time out. It is queued instead, and a failed Enabled check
            // then never reaches the test.
            if (bModal)
                ctlUI.BeginInvoke(fnClick);
            else
                On(fnClick);
        }

        /// <summary>
        /// Looks in the control tree first, then in the items of tool strips placed directly on the
        /// form, menu strips included. Call it on the UI thread. First throws when nothing carries
        /// the name.
        /// </summary>
        public object Item(string sName)
        {
            Control[] arrControls = Form.Controls.Find(sName, true);
            if (arrControls.Length > 0)
                return arrControls[0];
            return Form.Controls.OfType<ToolStrip>().SelectMany(ts => Items(ts.Items)).First(item => item.Name == sName);
        }

        /// <summary>
        /// Depth-first: each item is yielded before the items of its drop-down, at any depth.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<ToolStripItem> Items(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                yield return item;
                if (item is ToolStripMenuItem menu)
                    foreach (ToolStripItem sub in Items(menu.DropDownItems))
                        yield return sub;
            }
        }

        /// <summary>
        /// Reads the log list box on the UI thread. The cast assumes every entry is a string.
        /// </summary>
        public string[] Log()
        {
            return On(() => ((ListBox)Item("lbxLog")).Items.Cast<string>().ToArray());
        }

        /// <summary>
        /// Polls Application.OpenForms until a form of type T exists and has a handle, so callers
        /// can then reach its controls through On.
        /// </summary>
        public static T OpenForm<T>() where T : Form
        {
            T form = null;
            ServerLibTests.WaitFor(() => (form = Application.OpenForms.OfType<T>().FirstOrDefault()) != null && form.IsHandleCreated);
            return form;
        }

        /// <summary>
        /// Returns true if the UI thread finished within iMs; 0 only checks without waiting.
        /// </summary>
        public bool Ended(int iMs = 10000)
        {
            return thrUI.Join(iMs);
        }

        /// <summary>
        /// Closes the form only if the thread is still running. Closing it on the UI thread lets
        /// Application.Run return, and the thread is then given up to 10 seconds to end.
        /// </summary>
        public void Dispose()
        {
            if (!Ended(0))
            {
                ctlUI.BeginInvoke(new Action(Form.Close));
                Ended();
            }
        }
    }

    public class WindowTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own empty
        /// configuration folder.
        /// </summary>
        private readonly string sDir = Path.Combine(Path.GetTempPath(), "pvtest-" + Guid.NewGuid().ToString("N"));

        public WindowTests()
        {
            // Process-wide setting, read by every Configurator that each test creates afterwards.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", sDir);
        }

        public void Dispose()
        {
            if (Directory.Exists(sDir))
                Directory.Delete(sDir, true);
        }

        /// <summary>
        /// Builds a configuration, applies the test's settings and saves it, failing with Save's
        /// message if saving fails.
        /// </summary>
        private static Configurator Saved(Action<Configurator> fnSet)
        {
            Configurator config = new Configurator();
            fnSet(config);
            Assert.True(config.Save(out string sMsg), sMsg);
            return config;
        }

        private string ConfigFile()
        {
            // Single throws unless exactly one Configurator.xml exists anywhere under the folder.
            return Directory.GetFiles(sDir, "Configurator.xml", SearchOption.AllDirectories).Single();
        }

        [Fact]
        public void ConfigurationRoundTripsAndOtherMajorVersionGivesDefaults()
        {
            Saved(c => { c.AcceptEULA = true; c.Prefix = "http://+:9/"; c.Password = "pw"; c.MinimizeToIcon = true; c.Compression = false; });
            Configurator loaded = Configurator.Load();
            Assert.True(loaded.AcceptEULA);
            Assert.Equal("http://+:9/", loaded.Prefix);
            Assert.Equal("pw", loaded.Password);
            Assert.True(loaded.MinimizeToIcon);
            Assert.False(loaded.Compression);

            string[] arrVersion = UtilitySerializer.DefaultVersion.Split('.');
            string sXml = File.ReadAllText(ConfigFile());
            string sMinor = String.Format("{0}.{1}.0.0", arrVersion[0], Int32.Parse(arrVersion[1]) + 1);
            File.WriteAllText(ConfigFile(), sXml.Replace(UtilitySerializer.DefaultVersion, sMinor));
            Assert.True(Configurator.Load().AcceptEULA);

            string sMajor = String.Format("{0}.0.0.0", Int32.Parse(arrVersion[0]) + 1);
            File.WriteAllText(ConfigFile(), sXml.Replace(UtilitySerializer.DefaultVersion, sMajor));
            Configurator defaults = Configurator.Load();
            Assert.False(defaults.AcceptEULA);
            Assert.Null(defaults.Prefix);
            Assert.True(defaults.Compression);
        }

        [Fact]
        public void LicenceDeclinedEndsWithNothingStartedAndAcceptedLoads()
        {
            string sPrefix = String.Format("http://127.0.0.1:{0}/", ServerLibTests.FreePort());
            Saved(c => { c.Autostart = true; c.Prefix = sPrefix; });

            // Autostart and a prefix are saved, but the licence was never accepted, so the window
            // stops at FormEula.
            using (Window win = new Window(false))
            {
                FormEula eula = Window.OpenForm<FormEula>();
                win.On(() => { ((Button)eula.Controls.Find("butnDecline", true)[0]).PerformClick(); return 0; });
                Assert.True(win.Ended());
            }
            Assert.False(Configurator.Load().AcceptEULA);
            // Even with Autostart set, declining left nothing listening on the prefix.
            Assert.Throws<WebException>(() => ServerLibTests.Send(sPrefix + "?type=ping&host=localhost"));

            using (Window win = new Window(false))
            {
                FormEula eula = Window.OpenForm<FormEula>();
                win.On(() => { ((Button)eula.Controls.Find("butnAccept", true)[0]).PerformClick(); return 0; });
                // After accepting, autostart goes ahead and the server is started.
                ServerLibTests.WaitFor(() => win.Log().Any(s => s.EndsWith("Server Started")));
                Assert.Contains(win.Log(), s => s.EndsWith("PVProxy Server Loaded"));
                Assert.True(Configurator.Load().AcceptEULA);
            }
        }

        [Fact]
        public void RunServesLogsAndStops()
        {
            string sPrefix = String.Format("http://127.0.0.1:{0}/", ServerLibTests.FreePort());
            Saved(c => { c.AcceptEULA = true; c.AutoloadExtensions = true; c.Prefix = sPrefix; });

            using (Window win = new Window())
            {
                win.Click("tbutnRun");
                Assert.Contains(win.Log(), s => s.Contains("Registered extension 'xtest1' from PVExtensionTest.dll"));
                Assert.Equal("Running", win.On(() => ((Label)win.Item("lblState")).Text));
                Assert.True(win.On(() => ((TextBox)win.Item("tbxServer")).ReadOnly && ((TextBox)win.Item("tbxPw")).ReadOnly));

                ServerLibTests.Send(sPrefix + "?type=xtest1&host=h").Close();
                ServerLibTests.WaitFor(() => win.Log().Any(s => s.Contains("Extension request 'xtest1' success")));

                // Log lines were being written before this click, as the previous wait shows.
                // After it, a request adds none within half a second.
                win.Click("tbutnLogging");
                int cLines = win.Log().Length;
                ServerLibTests.Send(sPrefix + "?type=xtest1&host=h").Close();
                Thread.Sleep(500);
                Assert.Equal(cLines, win.Log().Length);

                win.Click("tbutnClearLog");
                Assert.Empty(win.Log());

                // The listener under the running server fails: Run starts a new server.
                const BindingFlags bfField = BindingFlags.NonPublic | BindingFlags.Instance;
                // Reaches the private fields httpsrv, wbsrv and listener by reflection; renaming
                // any of them breaks this test. Stopping the HttpListener underneath makes the
                // running server fail.
                object srv = typeof(FormServer).GetField("httpsrv", bfField).GetValue(win.Form);
                object web = typeof(PVHTTPServerLib.PVHTTPWebServer).GetField("wbsrv", bfField).GetValue(srv);
                ((HttpListener)typeof(GWUtilities.Net.WebServer).GetField("listener", bfField).GetValue(web)).Stop();
                ServerLibTests.WaitFor(() => win.Log().Any(s => s.Contains("ERROR: server stopped")));
                Assert.Equal("Fail", win.On(() => ((Label)win.Item("lblState")).Text));
                // After the failure, Run must start a working server again on the same prefix.
                win.Click("tbutnRun");
                Assert.Equal("Running", win.On(() => ((Label)win.Item("lblState")).Text));
                using (HttpWebResponse resp = ServerLibTests.Send(sPrefix + "?type=xtest1&host=h"))
                    Assert.Equal(HttpStatusCode.OK, resp.StatusCode);

                // Stopping makes the server text box editable again and leaves nothing answering
                // on the prefix.
                win.Click("tbutnStop");
                Assert.False(win.On(() => ((TextBox)win.Item("tbxServer")).ReadOnly));
                Assert.Equal("Idle", win.On(() => ((Label)win.Item("lblState")).Text));
                Assert.Throws<WebException>(() => ServerLibTests.Send(sPrefix + "?type=ping&host=localhost"));

                win.Click("tbutnRun");
                // Shutdown ends the UI thread even while the server is running.
                win.Click("tbutnShutdown");
                Assert.True(win.Ended());
                Assert.Throws<WebException>(() => ServerLibTests.Send(sPrefix + "?type=ping&host=localhost"));
            }
        }

        [Fact]
        public void OptionsAreSavedOnCloseAndRestored()
        {
            Saved(c => { c.AcceptEULA = true; });
            // Each option is clicked once. The expected state after saving is Autostart,
            // AutoloadExtensions, StartMinimized and MinimizeToIcon on, and Compression and
            // Logging off.
            string[] arrOptions = { "autostartServerToolStripMenuItem", "autoloadExtensionsToolStripMenuItem", "compressionToolStripMenuItem",
                                    "loggingToolStripMenuItem", "startMinimizedToolStripMenuItem", "minimzeToTrayIconToolStripMenuItem" };

            using (Window win = new Window())
            {
                // With the server box emptied, Set Default fills in DefaultHostPrefix.
                win.On(() => ((TextBox)win.Item("tbxServer")).Text = "");
                win.On(() => { ((Button)win.Item("butnSetDefault")).PerformClick(); return 0; });
                Assert.Equal(PVHTTPServerLib.PVHTTPWebServer.DefaultHostPrefix, win.On(() => ((TextBox)win.Item("tbxServer")).Text));
                win.On(() => ((TextBox)win.Item("tbxServer")).Text = "http://127.0.0.1:1/");
                win.On(() => ((TextBox)win.Item("tbxPw")).Text = "secret");
                win.Click("tbutnMenus");
                foreach (string sName in arrOptions)
                    win.Click(sName);
                // The tray-icon option removes the window from the taskbar.
                Assert.False(win.On(() => win.Form.ShowInTaskbar));
                // Exiting through the menu is expected to save the options, which
                // Configurator.Load then checks.
                win.Click("exitToolStripMenuItem");
                Assert.True(win.Ended());
            }

            Configurator saved = Configurator.Load();
            Assert.True(saved.Autostart && saved.AutoloadExtensions && saved.StartMinimized && saved.MinimizeToIcon && saved.MenusVisible);
            Assert.False(saved.Compression || saved.Logging);
            // Autostart is turned off in the saved file, so the reopened window restores the other
            // options without starting a server on port 1.
            saved.Autostart = false;
            Assert.True(saved.Save(out string sMsg), sMsg);

            using (Window win = new Window(false))
            {
                // The constructor did not wait for Load, so this polls until the saved prefix
                // appears in the box.
                ServerLibTests.WaitFor(() => win.On(() => ((TextBox)win.Item("tbxServer")).Text) == "http://127.0.0.1:1/");
                Assert.True(win.On(() => ((ToolStripMenuItem)win.Item("startMinimizedToolStripMenuItem")).Checked));
                Assert.False(win.On(() => win.Form.ShowInTaskbar));
                // A window replaced during Load stays on screen, dead, under Mono.
                Assert.Equal(1, win.cHandlesAtLoad);
                Assert.Equal("secret", win.On(() => ((TextBox)win.Item("tbxPw")).Text));
                Assert.True(win.On(() => ((ToolStripMenuItem)win.Item("autoloadExtensionsToolStripMenuItem")).Checked));
                Assert.False(win.On(() => ((ToolStripMenuItem)win.Item("compressionToolStripMenuItem")).Checked));
                Assert.True(win.On(() => ((MenuStrip)win.Item("menuStrip2")).Visible));
            }
        }

        [Fact]
        public void ClientAndAboutOpen()
        {
            string sPrefix = String.Format("http://127.0.0.1:{0}/", ServerLibTests.FreePort());
            Saved(c => { c.AcceptEULA = true; c.Prefix = sPrefix; });

            using (Window win = new Window())
            {
                win.Click("tbutnRun");
                win.Click("tbutnClient");
                // Found by type, since the client form is opened by the toolbar click rather than
                // by the test.
                FormClient client = Window.OpenForm<FormClient>();
                win.On(() =>
                {
                    // The status is read right after the click, so the test relies on the request
                    // finishing inside the Send button's click handler.
                    client.Controls.Find("tbxUrl", true)[0].Text = sPrefix + "?type=ping&host=localhost";
                    ((Button)client.Controls.Find("butnSend", true)[0]).PerformClick();
                    return 0;
                });
                Assert.Equal("200 OK", win.On(() => client.Controls.Find("lblStatus", true)[0].Text));
                // A ping answered by the running server carries status="0" in its body.
                Assert.Contains("status=\"0\"", win.On(() => client.Controls.Find("tbxResponse", true)[0].Text));

                // About is modal, so the click is queued; the OK click later ends the dialog and
                // lets that queued call return.
                win.Click("menuHelpAbout", bModal: true);
                FormAbout about = Window.OpenForm<FormAbout>();
                Assert.Contains("Version", win.On(() => about.Controls.Find("lblVersion", true)[0].Text));
                win.On(() => { ((Button)about.Controls.Find("butnOK", true)[0]).PerformClick(); return 0; });
                // Waits until OK has closed and disposed the dialog, before Dispose closes the
                // main form.
                ServerLibTests.WaitFor(() => about.IsDisposed);
            }
        }
    }
}
