using System;
using System.Collections.Generic;
using System.IO;

using PVHTTPExtensions;

namespace PVHTTPServerLib
{
    /// <summary>
    /// Associates the extension object with its container information (assembly file name and version)
    /// </summary>
    public class ProxyExtentionItem
    {
        /// <summary>
        /// Assembly in which the ProxyExtensionGeneratorBase resides
        /// </summary>
        public String                       ContainingAssembly  { get; private set; } 
        /// <summary>
        /// Version of the assembly
        /// </summary>
        public String                       AssemblyVersion     { get; private set; } 
        /// <summary>
        /// This is the contained extension generator object
        /// </summary>
        public ProxyExtensionGeneratorBase  Extension           { get; private set; }

        public ProxyExtentionItem( ProxyExtensionGeneratorBase ext, String sfnAssembly, String sVersion )
        {
            Extension           = ext;
            // Only the file name part is kept, so a full path such as "plugins\Foo.dll" is stored
            // and shown as "Foo.dll".
            ContainingAssembly  = Path.GetFileName( sfnAssembly );
            AssemblyVersion     = sVersion;
        }

        public override string ToString()
        {
            // Extension is dereferenced here, so an item built with a null extension throws a
            // NullReferenceException when formatted.
            return String.Format( "'{0}' from {1} version {2}", Extension.Token, ContainingAssembly, AssemblyVersion );
        }
    }

    /// <summary>
    /// Sub class established just to differentiate dictionary types
    /// </summary>
    public class ExtensionDictionary : Dictionary<String, ProxyExtentionItem>
    {

    }
}
