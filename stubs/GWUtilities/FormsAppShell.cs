// Stand-in for GWUtilities.Forms (an outside library that can't be had): the application shell
// that creates the main form and runs the message loop on it, with only the members Program calls.
using System;
using System.Windows.Forms;

namespace GWUtilities.Forms
{
    public static class FormsAppShell<T> where T : Form, new()
    {
        public static string ApplicationName { get; set; }
        public static string[] Arguments { get; set; }
        public static T MainForm { get; private set; }

        /// <summary>
        /// Creates the main form, runs the message loop on it and returns the exit code.
        /// </summary>
        public static int Run()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm = new T();
            Application.Run(MainForm);
            return Environment.ExitCode;
        }
    }
}
