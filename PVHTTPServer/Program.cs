/*
 * Starts the Windows Forms application by handing its name and command-line arguments to
 * FormsAppShell for FormServer, and returns Run's result as the exit code.
 */
using System;
using System.Windows.Forms;
using GWUtilities.Forms;

namespace PVHTTPServer
{
    public static class PVHTTPServer
    {
        public static FormServer MainForm { get { return FormsAppShell<FormServer>.MainForm; } }

        [STAThread]
        static int Main(string[] args)
        {
            FormsAppShell<FormServer>.ApplicationName = "PVHTTPServer";
            FormsAppShell<FormServer>.Arguments = args;
            return FormsAppShell<FormServer>.Run();
        }
    }
}
