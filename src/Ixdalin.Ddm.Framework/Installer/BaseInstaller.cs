using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Dto.BITSWrapper;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Installer.State;
using Ixdalin.Ddm.Logger;

namespace Ixdalin.Ddm.Installer
{
    /// <summary>
    /// Installs the newest downloaded release of one product by starting its setup in the
    /// user's session.
    /// </summary>
    public abstract class BaseInstaller
    {
        /// <param name="historyFolder">The download folder, which holds the history files</param>
        /// <param name="productName">The product</param>
        protected BaseInstaller(string historyFolder, string productName)
        {
            this.HistoryFolder = historyFolder;
            this.ProductName = productName;
            // The setups need administrator rights, which the SYSTEM token in the user's session has.
            this.ProcessName = "winlogon";
            var history = CommonMethods.Deserialize<DownloadHistory>(Path.Combine(historyFolder, Constants.DownloadHistoryFile));
            this.CompletedDownloads = history != null ? history.CompletedDownloads : new ObservableCollection<BitsJobWrapper>();
        }

        /// <summary>
        /// The process whose token starts the setup: "explorer" for the user, "winlogon" for SYSTEM.
        /// </summary>
        public string ProcessName { get; set; }

        /// <summary>
        /// The installed version of the product; only newer releases are installed. Null when
        /// it is not known.
        /// </summary>
        public Version ProductInstalledVersion { get; set; }

        /// <summary>
        /// The releases of the download history.
        /// </summary>
        public ObservableCollection<BitsJobWrapper> CompletedDownloads { get; private set; }

        protected string HistoryFolder { get; private set; }

        protected string ProductName { get; private set; }

        /// <summary>
        /// Installs the product's newest verified release unless it is installed already: checks
        /// the setup's signature, marks the release Installing, runs the setup and records
        /// Installed or InstallationFailed in both history files.
        /// </summary>
        /// <returns>Whether a release was installed</returns>
        public bool Install()
        {
            LogManager.GetInstance().WriteLog(">> Install " + this.ProductName, LogLevelStates.Information);
            var release = this.CompletedDownloads
                .Where(item => this.ProductName.Equals(item.ProductName, StringComparison.OrdinalIgnoreCase) && item.ReleaseState >= ReleaseState.VerificationCompleted && this.IsInstallable(item))
                .OrderBy(item => new Version(item.ReleaseTag)).LastOrDefault();
            if (release == null || release.ReleaseState == ReleaseState.Installed || new Version(release.ReleaseTag) <= this.ProductInstalledVersion)
            {
                LogManager.GetInstance().WriteLog("<< Install " + this.ProductName + " - no release to install", LogLevelStates.Information);
                return false;
            }

            var stateWriter = new InstallationStateWriter(this.HistoryFolder);
            string setup = this.GetSetupPath(release, Path.Combine(release.DownloadDestination ?? this.HistoryFolder, release.ProductName, release.ReleaseTag));
            if (!File.Exists(setup) || !CommonMethods.FileDigitallySigned(setup, false))
            {
                LogManager.GetInstance().WriteLog(setup + " - " + (File.Exists(setup) ? CommonMethods.GetLocalizedText("MessageInvalidSignature", "The setup is not trusted. Please contact support.") : "is not available"), LogLevelStates.Warning);
                stateWriter.SetState(release, ReleaseState.InstallationFailed);
                return false;
            }

            stateWriter.SetState(release, ReleaseState.Installing);
            bool installed = false;
            try
            {
                var processInformation = new ServiceLauncher.ProcessInformation();
                if (ServiceLauncher.LaunchApplication(string.Format("\"{0}\" /LANG={1}", setup, CommonMethods.Settings.Language), this.ProcessName, ref processInformation))
                {
                    int exitCode = ServiceLauncher.WaitForExit(processInformation);
                    LogManager.GetInstance().WriteLog(string.Format("{0} ended with {1}", setup, exitCode), LogLevelStates.Information);
                    installed = exitCode == 0;
                }
            }
            catch (Exception ex)
            {
                LogManager.GetInstance().WriteLog(string.Format("Starting {0} failed - {1}", setup, ex.Message), LogLevelStates.Error);
            }

            stateWriter.SetState(release, installed ? ReleaseState.Installed : ReleaseState.InstallationFailed);
            LogManager.GetInstance().WriteLog(string.Format("<< Install {0} {1} - installed? {2}", this.ProductName, release.ReleaseTag, installed), LogLevelStates.Information);
            return installed;
        }

        /// <summary>
        /// The setup of a release.
        /// </summary>
        /// <param name="release">The release</param>
        /// <param name="releaseFolder">The folder of the release's files</param>
        protected abstract string GetSetupPath(BitsJobWrapper release, string releaseFolder);

        /// <summary>
        /// Whether a verified release may be installed at all.
        /// </summary>
        protected virtual bool IsInstallable(BitsJobWrapper release)
        {
            return true;
        }
    }
}
