/*
 * Holds the server's user settings as an XMLConfig subclass whose public properties carry the
 * saved values. Load asks UtilitySerializer for a stored instance and builds a defaults instance
 * when none comes back. IsCompatibleVersion reports a saved version as compatible only when it
 * matches the current default version in shape and first part.
 */
using System;
using GWUtilities.Config;

namespace PVHTTPServer
{
    public class Configurator : XMLConfig
    {
        static Configurator()
        {
            ApplyVersionInfo = false;
        }

        public bool AcceptEULA { get; set; }
        public bool Autostart { get; set; }
        public bool Logging { get; set; }
        public bool MenusVisible { get; set; }
        public string Password { get; set; }
        public string Prefix { get; set; }
        public bool AutoloadExtensions { get; set; }
        public bool Compression { get; set; }
        public bool StartMinimized { get; set; }
        public bool MinimizeToIcon { get; set; }

        /// <summary>
        /// MinimizeToIcon is not assigned here, so a fresh instance starts with it false, like any
        /// unset bool.
        /// </summary>
        public Configurator()
        {
            AcceptEULA = false;
            Autostart = false;
            Logging = true;
            Password = null;
            Prefix = null;
            MenusVisible = false;
            AutoloadExtensions = false;
            Compression = true;
            StartMinimized = false;
        }

        public static Configurator Load()
        {
            string error = null;
            Configurator config = null;
            try
            {
                // A false return forces config to null, discarding whatever the out parameter
                // held, so the fallback below runs.
                if (!UtilitySerializer.Load<Configurator>(null, null, out config, out error))
                {
                    config = null;
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                System.Windows.Forms.MessageBox.Show(error, "Error Loading Configuration");
            }

            // A failed or throwing load leaves config null, so defaults are built and passed
            // through OnAfterLoading just like a loaded instance. Only a throwing load is reported:
            // a missing file or one from another major version quietly gives the defaults.
            if (config == null)
            {
                config = new Configurator();
                config.OnAfterLoading();
            }

            return config;
        }

        protected override bool IsCompatibleVersion()
        {
            string[] current = UtilitySerializer.DefaultVersion.Split('.');
            string[] saved = VersionInformation.Split('.');

            if (saved.Length != 4 || current.Length != 4)
                return false;

            if (saved[0] != current[0])
                return false;

            return true;
        }
    }
}
