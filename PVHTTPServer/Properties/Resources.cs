/*
 * Loads the help_blue image by name from this assembly's resource set
 * PVHTTPServer.Properties.Resources. Each read of the property calls GetObject again.
 */
using System.Drawing;
using System.Resources;

namespace PVHTTPServer.Properties
{
    /// <summary>
    /// Typed access to Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static readonly ResourceManager resourceMan = new ResourceManager("PVHTTPServer.Properties.Resources", typeof(Resources).Assembly);

        internal static Bitmap help_blue
        {
            get { return (Bitmap)resourceMan.GetObject("help_blue"); }
        }
    }
}
