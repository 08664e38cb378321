using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

using PVHTTPExtensions;

namespace PVHTTPServerLib
{
    /// <summary>
    /// Loads and maintains extension handler dictionary 
    /// and provides accessor to generate on request
    /// </summary>
    public class PVHTTPExtensionHandler
    {

        /// <summary>
        /// Collector of Extension objects
        /// </summary>
        protected ExtensionDictionary                   dictGens    = null;
        /// <summary>
        /// A message generated at load operation
        /// </summary>
        public String                                   LoadingMessage    { get; protected set; }
        /// <summary>
        /// Exposed dictionary of extensions and containing library info (be careful not to modify)
        /// </summary>
        public ExtensionDictionary                      Dictionary
        {
            get
            {
                return dictGens;
            }
        }

        /// <summary>
        /// Instantiation an empty handler collector
        /// </summary>
        public PVHTTPExtensionHandler()
        {
            dictGens = new ExtensionDictionary();
            LoadingMessage = null;
        }

        /// <summary>
        /// This loads the extension DLLs found in the base directory
        /// </summary>
        public void LoadExtensions()
        {
            String  sMsg = null;

            //  We don't trust that this is a safe operation... Better safe than sorry
            dictGens.Clear();
            LoadDynamicExtensions( out sMsg );

            //  Now assign the class properties
            LoadingMessage      = sMsg;
            return;
        }

        /// <summary>
        /// Generate instance of a ProxyExtension subclass
        /// </summary>
        /// <param name="sToken">String containing token indicating which generator to us</param>
        /// <returns>An extension instance - null if not found</returns>
        public ProxyExtension GenerateExtension( String sToken )
        {
            ProxyExtentionItem        genItem = null;
            ProxyExtensionGeneratorBase genBase = null;
            ProxyExtension              extIns  = null;

            if (!dictGens.TryGetValue(sToken.ToLower(), out genItem))
            {
                return null;
            }

            genBase = genItem.Extension;
            extIns      = genBase.Generate();

            return extIns;
        }

        #region Private Methods
        /// <summary>
        /// This looks through all DLLs in current base directory
        /// 
        /// NOTE: Caller must assure that dictionary is new or cleared!
        /// </summary>
        /// <param name="sMsg"></param>
        private void LoadDynamicExtensions( out String sMsg )
        {
            StringBuilder       sbMsg       = new StringBuilder();

            try
            {
                //  Here we go back to filepath due to need for file path to get additional extension dll
                String sfnDLLBase   = AppDomain.CurrentDomain.BaseDirectory;

                if (!Directory.Exists(sfnDLLBase))
                    throw new Exception(String.Format("Directory '{0}' does not exist",sfnDLLBase));

                String [] arrDLLs   = Directory.GetFiles( sfnDLLBase, "*.dll" );

                foreach (String sfnDll in arrDLLs )
                {
                    try
                    {
                        LoadDynamicLibrary(sfnDll );
                    }
                    catch (Exception dllExc)
                    {
                        if (sfnDll != null)
                            sbMsg.AppendFormat("Error loading extensions from '{0}':", sfnDll);

                        if (dllExc is System.Reflection.ReflectionTypeLoadException)
                        {
                            ReflectionTypeLoadException ertExc = dllExc  as ReflectionTypeLoadException;
                            sbMsg.Append( "Load Error(s): ");
                            foreach( Exception loadExc in ertExc.LoaderExceptions)
                            {
                                sbMsg.AppendFormat("{0}; ", loadExc.Message);
                            }
                        }
                        else
                        {
                            sbMsg.Append(ExtractMessages(dllExc));
                        }

                    }
                }
            }
            catch( Exception exc )
            {
                if (sbMsg.Length > 0 )
                    sbMsg.Append(", ");
                sbMsg.Append(exc.Message);
            }

            sMsg   = sbMsg.Length == 0 ? null : sbMsg.ToString();
        }

        private void LoadDynamicLibrary( String sfnDll )
        {
            Assembly            libAssembly = Assembly.LoadFile(sfnDll );
            String              sVersion    = libAssembly.GetName().Version.ToString();
            Type[]              arrTypes    = libAssembly.GetTypes();

            foreach ( Type type in arrTypes )
            {
                if (type.IsSubclassOf(typeof(ProxyExtensionSet)))
                {
                    //  Instantiate it to get tokens...
                    System.Reflection.ConstructorInfo[] ctors   = type.GetConstructors();
                    Object              extension       = null;

                    foreach ( System.Reflection.ConstructorInfo ctor in ctors )
                    {
                        System.Reflection.ParameterInfo [] pinfArgs = ctor.GetParameters();

                        if (pinfArgs == null || pinfArgs.Length == 0)
                        {
                            extension = ctor.Invoke(null);
                            if (extension != null)
                            {
                                break;
                            }
                        }
                    }

                    if (extension != null)
                    {
                        ProxyExtensionSet extSet  = extension as ProxyExtensionSet;

                        if (extSet != null)
                        {
                            foreach (ProxyExtensionGeneratorBase extGenBase in extSet)
                            {
                                String                  sKey   = extGenBase.Token.ToLower();

                                if (!dictGens.ContainsKey(sKey))
                                {
                                    ProxyExtentionItem   proxItem    = new ProxyExtentionItem(extGenBase, sfnDll, sVersion );
                                    dictGens.Add(sKey, proxItem );
                                }
                            }
                        }
                    }
                }
            }
            return;
        }
        #endregion

        protected static String ExtractMessages(Exception ex)
        {
            String sResult = "";

            if (ex.InnerException != null)
                sResult = String.Format(" ({0})", ExtractMessages(ex.InnerException));

            return String.Format("{0}{1}", ex.Message, sResult);
        }
    }
}
