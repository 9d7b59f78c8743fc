using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Ixdalin.Ddm.Logger;

namespace Ixdalin.Ddm.Framework.Common
{
    /// <summary>
    /// The settings of the DDM programs, in one XML file in the download manager's program data, so
    /// the service and the user's program share them.
    /// </summary>
    public class DdmSettings
    {
        private static readonly string ProgramDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixdalin", "DownloadManager");

        /// <summary>
        /// The settings file.
        /// </summary>
        public static readonly string SettingsFilePath = Path.Combine(ProgramDataFolder, "Settings.xml");

        public DdmSettings()
        {
            this.DownloadFolderPath = Path.Combine(ProgramDataFolder, "Downloads");
            this.Language = "en";
            this.DdmInstallationPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Ixdalin\DDM\Ixdalin.Ddm.Ui.exe";
            this.DdmServerUrl = "http://localhost:8085/ddm/";
            this.AutomaticSearchIntervalMinutes = 60;
        }

        /// <summary>
        /// The folder into which the releases are downloaded; it holds the history files.
        /// </summary>
        public string DownloadFolderPath { get; set; }

        public string Language { get; set; }

        /// <summary>
        /// The checksum of the EULA that the user accepted.
        /// </summary>
        public string EulaChecksum { get; set; }

        public bool EulaAccepted { get; set; }

        public string CustomerNumber { get; set; }

        /// <summary>
        /// The DDM program, which the service starts in the user's session.
        /// </summary>
        public string DdmInstallationPath { get; set; }

        public bool DontShowInstallOnStart { get; set; }

        /// <summary>
        /// The checksum of the EULA that ships with the program; empty when there is none.
        /// </summary>
        [XmlIgnore]
        public string CurrentEulaChecksum
        {
            get
            {
                if (!File.Exists(Constants.EulaFilePath))
                {
                    return string.Empty;
                }

                using (var sha = SHA256.Create())
                {
                    return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Constants.EulaFilePath))).Replace("-", string.Empty);
                }
            }
        }

        [XmlIgnore]
        public string DownloadHistoryFilePath
        {
            get
            {
                return Path.Combine(this.DownloadFolderPath, Constants.DownloadHistoryFile);
            }
        }

        /// <summary>
        /// Reads the settings file; a missing or broken file leaves the values as they are.
        /// </summary>
        /// <returns>Whether the file was read</returns>
        public bool ReadSettings()
        {
            var stored = CommonMethods.Deserialize<DdmSettings>(SettingsFilePath);
            if (stored == null)
            {
                return false;
            }

            foreach (var property in typeof(DdmSettings).GetProperties())
            {
                if (property.CanWrite)
                {
                    property.SetValue(this, property.GetValue(stored));
                }
            }

            return true;
        }

        public void WriteSettings()
        {
            LogManager.GetInstance().WriteLog("Writing settings - " + SettingsFilePath, LogLevelStates.Debug);
            CommonMethods.SaveHistory(SettingsFilePath, this);
        }

        /// <summary>
        /// The base URL of the DDM server.
        /// </summary>
        public string DdmServerUrl { get; set; }

        /// <summary>
        /// Whether the DDM server is reached through the proxy below; otherwise through no proxy.
        /// </summary>
        public bool UseProxy { get; set; }

        public string ProxyHost { get; set; }

        public int ProxyPort { get; set; }

        public string ProxyUserName { get; set; }

        public string ProxyPassword { get; set; }

        /// <summary>
        /// Whether updates are searched for and downloaded without the user (MainDto.IsAutomaticDownload).
        /// </summary>
        public bool IsAutomaticDownload { get; set; }

        /// <summary>
        /// The minutes between two automatic searches for updates of the DDM program.
        /// </summary>
        public double AutomaticSearchIntervalMinutes { get; set; }
    }
}
