// Stand-in for GWUtilities.Config (an outside library that can't be had): settings kept as an XML
// file in the user's application-data folder, with only the members Configurator calls.
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace GWUtilities.Config
{
    public abstract class XMLConfig
    {
        /// <summary>
        /// True keeps the default file in a folder of its own for each program version; false
        /// keeps one file whose saved VersionInformation IsCompatibleVersion judges.
        /// </summary>
        public static bool ApplyVersionInfo { get; set; } = true;

        /// <summary>
        /// The program version that saved the file; travels with it.
        /// </summary>
        public string VersionInformation { get; set; }

        internal string sfnConfig = null;

        protected XMLConfig()
        {
            VersionInformation = UtilitySerializer.DefaultVersion;
        }

        public virtual void OnAfterLoading()
        {
        }

        protected virtual bool IsCompatibleVersion()
        {
            return VersionInformation == UtilitySerializer.DefaultVersion;
        }

        internal bool CheckVersion()
        {
            return IsCompatibleVersion();
        }

        public bool Save(out string sError)
        {
            sError = null;
            try
            {
                string sfn = sfnConfig ?? UtilitySerializer.DefaultPath(GetType(), null, null);
                Directory.CreateDirectory(Path.GetDirectoryName(sfn));
                VersionInformation = UtilitySerializer.DefaultVersion;
                using (StreamWriter sw = new StreamWriter(sfn))
                {
                    new XmlSerializer(GetType()).Serialize(sw, this);
                }
                sfnConfig = sfn;
                return true;
            }
            catch (Exception exc)
            {
                sError = exc.Message;
                return false;
            }
        }
    }

    public static class UtilitySerializer
    {
        /// <summary>
        /// Version of the running program, four parts.
        /// </summary>
        public static string DefaultVersion
        {
            get
            {
                return (Assembly.GetEntryAssembly() ?? typeof(UtilitySerializer).Assembly).GetName().Version.ToString();
            }
        }

        internal static string DefaultPath(Type type, string sFolder, string sFile)
        {
            if (sFolder == null)
            {
                sFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), type.Namespace);
                if (XMLConfig.ApplyVersionInfo)
                    sFolder = Path.Combine(sFolder, DefaultVersion);
            }
            return Path.Combine(sFolder, sFile ?? type.Name + ".xml");
        }

        /// <summary>
        /// Reads T from sFile in sFolder; null arguments mean the default folder and file name.
        /// False, with the reason in sError, when there is no file or it is from an incompatible version.
        /// </summary>
        public static bool Load<T>(string sFolder, string sFile, out T config, out string sError) where T : XMLConfig
        {
            config = null;
            sError = null;
            string sfn = DefaultPath(typeof(T), sFolder, sFile);

            if (!File.Exists(sfn))
            {
                sError = String.Format("'{0}' does not exist", sfn);
                return false;
            }

            T loaded;
            using (StreamReader sr = new StreamReader(sfn))
            {
                loaded = (T)new XmlSerializer(typeof(T)).Deserialize(sr);
            }

            if (!loaded.CheckVersion())
            {
                sError = String.Format("'{0}' is from incompatible version {1}", sfn, loaded.VersionInformation);
                return false;
            }

            loaded.sfnConfig = sfn;
            loaded.OnAfterLoading();
            config = loaded;
            return true;
        }
    }
}
