using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Ixdalin.Ddm.LocalizedResources;
using Ixdalin.Ddm.Logger;

namespace Ixdalin.Ddm.Framework.Common
{
    /// <summary>
    /// State and helpers shared by the DDM programs.
    /// </summary>
    public static class CommonMethods
    {
        /// <summary>
        /// The texts read by ReadResourceFile, by key.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> LocalizedTexts = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// What this program last wrote to each file through SaveHistory, by full path.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte[]> SavedContents = new ConcurrentDictionary<string, byte[]>();

        static CommonMethods()
        {
            DdmDelegates = new DdmDelegates();
            // Guards the history and settings files across the user's programs and the service,
            // whichever of them creates it.
            var security = new MutexSecurity();
            security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Synchronize | MutexRights.Modify, AccessControlType.Allow));
            bool createdNew;
            FileMutex = new Mutex(false, @"Global\IxdalinDdmFileMutex", out createdNew, security);
        }

        public static DdmSettings Settings { get; private set; }

        public static DdmDelegates DdmDelegates { get; private set; }

        public static Mutex FileMutex { get; private set; }

        public static string[] CommandLineArgs { get; set; }

        public static string ApplicationLanguage { get; set; }

        /// <summary>
        /// The IKey of the selected contract.
        /// </summary>
        public static string ContractIkey { get; set; }

        public static int SmartiKey { get; set; }

        public static bool IsNetworkInstallation { get; set; }

        public static Task ServicePollingTask { get; set; }

        /// <summary>
        /// Creates the settings once; a later call keeps them.
        /// </summary>
        public static void Initialize()
        {
            if (Settings == null)
            {
                Settings = new DdmSettings();
            }

            DdmServiceController = DdmServiceController ?? FindService("Ixdalin DDM Service");
            BitsController = BitsController ?? FindService("BITS");
        }

        /// <summary>
        /// Takes the command line of a program and logs it.
        /// </summary>
        public static void ReadArguments(string[] args, string caller)
        {
            CommandLineArgs = args;
            for (int i = 0; i < args.Length; i++)
            {
                LogManager.GetInstance().WriteLog(string.Format("{0} argument {1} - {2}", caller, i, args[i]), LogLevelStates.Debug);
            }
        }

        /// <summary>
        /// Reads the texts of one resource for a culture: the neutral texts, overlaid by those of
        /// the parent cultures and of the culture itself.
        /// </summary>
        public static void ReadResourceFile(CultureInfo culture, string resourceName)
        {
            var resourceManager = new ResourceManager("Ixdalin.Ddm.LocalizedResources." + resourceName, typeof(ApplicationText).Assembly);
            var cultures = new System.Collections.Generic.Stack<CultureInfo>();
            for (var current = culture; !current.Equals(CultureInfo.InvariantCulture); current = current.Parent)
            {
                cultures.Push(current);
            }

            cultures.Push(CultureInfo.InvariantCulture);
            foreach (var current in cultures)
            {
                ResourceSet resourceSet = resourceManager.GetResourceSet(current, true, false);
                if (resourceSet == null)
                {
                    continue;
                }

                foreach (System.Collections.DictionaryEntry entry in resourceSet)
                {
                    LocalizedTexts[(string)entry.Key] = entry.Value as string;
                }
            }
        }

        /// <summary>
        /// The text read for the key, or the default text when there is none.
        /// </summary>
        public static string GetLocalizedText(string key, string defaultText)
        {
            string text;
            return LocalizedTexts.TryGetValue(key, out text) && !string.IsNullOrEmpty(text) ? text : defaultText;
        }

        /// <summary>
        /// A key as a plain hex number: no "0x", no leading zeros, upper case.
        /// </summary>
        public static string GetHexValue(string value)
        {
            string hex = (value ?? string.Empty).Trim();
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                hex = hex.Substring(2);
            }

            return hex.TrimStart('0').ToUpperInvariant();
        }

        /// <summary>
        /// Reads an XML file; null when it is missing or can't be read.
        /// </summary>
        public static T Deserialize<T>(string filePath)
        {
            return Deserialize<T>(filePath, false);
        }

        /// <summary>
        /// Reads an XML file that another program changed; null when it holds what this program last
        /// wrote there, or when it is missing or can't be read.
        /// </summary>
        public static T DeserializeOutsideChange<T>(string filePath)
        {
            return Deserialize<T>(filePath, true);
        }

        private static T Deserialize<T>(string filePath, bool outsideChangeOnly)
        {
            if (!File.Exists(filePath))
            {
                return default(T);
            }

            WaitFileMutex();
            try
            {
                byte[] content = File.ReadAllBytes(filePath);
                byte[] saved;
                if (outsideChangeOnly && SavedContents.TryGetValue(Path.GetFullPath(filePath), out saved) && saved.SequenceEqual(content))
                {
                    return default(T);
                }

                using (var stream = new MemoryStream(content))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                }
            }
            catch (Exception ex)
            {
                LogManager.GetInstance().WriteLog(string.Format("Reading {0} failed - {1}", filePath, ex.Message), LogLevelStates.Error);
                return default(T);
            }
            finally
            {
                FileMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Writes an XML file through a temporary file, so a reader never sees half of it.
        /// </summary>
        public static void SaveHistory<T>(string filePath, T data)
        {
            WaitFileMutex();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                string temporaryFile = filePath + ".tmp";
                using (var stream = new MemoryStream())
                {
                    new XmlSerializer(typeof(T)).Serialize(stream, data);
                    byte[] content = stream.ToArray();
                    File.WriteAllBytes(temporaryFile, content);
                    SavedContents[Path.GetFullPath(filePath)] = content;
                }

                File.Copy(temporaryFile, filePath, true);
                File.Delete(temporaryFile);
            }
            catch (Exception ex)
            {
                LogManager.GetInstance().WriteLog(string.Format("Writing {0} failed - {1}", filePath, ex.Message), LogLevelStates.Error);
            }
            finally
            {
                FileMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Deletes the temporary files that BITS leaves in a release folder.
        /// </summary>
        public static void RemoveTemporaryFiles(string folder)
        {
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder, "BIT*.tmp"))
                {
                    File.Delete(file);
                }
            }
        }

        private static void WaitFileMutex()
        {
            try
            {
                FileMutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
                // The mutex is owned now; its last owner ended without releasing it.
            }
        }

        /// <summary>
        /// The controller of the DDM service; null when the service is not installed.
        /// </summary>
        public static System.ServiceProcess.ServiceController DdmServiceController { get; private set; }

        /// <summary>
        /// The controller of the BITS service; null when the service is not installed.
        /// </summary>
        public static System.ServiceProcess.ServiceController BitsController { get; private set; }

        /// <summary>
        /// The version of the installed DDM program; 0.0 when it is not installed.
        /// </summary>
        public static Version LocalNddmVersion
        {
            get
            {
                if (Settings == null || !File.Exists(Settings.DdmInstallationPath))
                {
                    return new Version(0, 0);
                }

                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(Settings.DdmInstallationPath);
                return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            }
        }

        /// <summary>
        /// Makes the service's web requests use the proxy of the settings, which it reads first:
        /// the service may be asked to act before it has read them.
        /// </summary>
        public static void ConfigureServiceProxy()
        {
            Initialize();
            Settings.ReadSettings();
            System.Net.WebRequest.DefaultWebProxy = BaseCore.GetProxy();
        }

        /// <summary>
        /// Deletes InstallerParameter.txt, once the service has read what to install.
        /// </summary>
        public static void DeleteInstallerParameterFile()
        {
            if (File.Exists(Creator.InstallerParameterCreator.FilePath))
            {
                File.Delete(Creator.InstallerParameterCreator.FilePath);
                LogManager.GetInstance().WriteLog("Deleted " + Creator.InstallerParameterCreator.FilePath, LogLevelStates.Debug);
            }
        }

        /// <summary>
        /// A value of a key below HKEY_LOCAL_MACHINE (32-bit view), or the default when it is missing.
        /// </summary>
        public static string GetRegistryKeyValue(string subKey, string valueName, string defaultValue)
        {
            try
            {
                using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                using (var key = baseKey.OpenSubKey(subKey))
                {
                    object value = key != null ? key.GetValue(valueName) : null;
                    return value != null ? value.ToString() : defaultValue;
                }
            }
            catch (Exception ex)
            {
                LogManager.GetInstance().WriteLog(string.Format("Reading {0}\\{1} failed - {2}", subKey, valueName, ex.Message), LogLevelStates.Error);
                return defaultValue;
            }
        }

        /// <summary>
        /// Sets a value of a key below HKEY_LOCAL_MACHINE (32-bit view), creating the key.
        /// </summary>
        public static void SetRegistryKeyValue(string subKey, string valueName, string value)
        {
            try
            {
                using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                using (var key = baseKey.CreateSubKey(subKey))
                {
                    key.SetValue(valueName, value);
                }
            }
            catch (Exception ex)
            {
                LogManager.GetInstance().WriteLog(string.Format("Writing {0}\\{1} failed - {2}", subKey, valueName, ex.Message), LogLevelStates.Error);
            }
        }

        /// <summary>
        /// Whether the file carries a valid Authenticode signature of a trusted publisher.
        /// </summary>
        /// <param name="filePath">The file</param>
        /// <param name="showUi">Whether Windows may ask the user; a service has no desktop to ask on</param>
        public static bool FileDigitallySigned(string filePath, bool showUi)
        {
            try
            {
                int result = WinTrust.VerifyFile(filePath, showUi);
                LogManager.GetInstance().WriteLog(string.Format("Signature of {0} - {1:X}", filePath, result), LogLevelStates.Debug);
                return result == 0;
            }
            catch (Exception ex)
            {
                LogManager.GetInstance().WriteLog(string.Format("Signature of {0} not checked - {1}", filePath, ex.Message), LogLevelStates.Error);
                return false;
            }
        }

        private static System.ServiceProcess.ServiceController FindService(string serviceName)
        {
            try
            {
                return Array.Find(System.ServiceProcess.ServiceController.GetServices(), item => serviceName.Equals(item.ServiceName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                LogManager.GetInstance().WriteLog(string.Format("No service control manager for {0} - {1}", serviceName, ex.Message), LogLevelStates.Debug);
                return null;
            }
        }
    }
}
