/*
 * Runs as a command-line installer host. OnStartup checks for at least six arguments, takes the
 * first as the download history file and places the installation history file in the same folder,
 * sets culture and resources, then installs each comma-separated product in turn. While products
 * install, a session-ending handler rewrites both history files so entries still marked Installing
 * become InstallationFailed. After each product other than DDM, ForceDdmInstallation reinstalls
 * the newest verified DDM download if it is newer than the local version. The process ends through
 * Environment.Exit: code 1 for too few arguments, otherwise 0.
 */
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Logger;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Globalization;
using System.Threading;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using Ixdalin.Ddm.Dto.BITSWrapper;
using Constants = Ixdalin.Ddm.Framework.Constants;

namespace Ixdalin.Ddm.Installer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set from the first argument and read by UpdateReleaseStatus when the session ends.
        /// </summary>
        private string downloadHistoryFilePath;
        private string installationHistoryFile;
        protected override void OnStartup(StartupEventArgs e)
        {
            LogManager.GetInstance().WriteLog(
                $"InstallUtil - Received Parameters count is: {(e.Args != null ? e.Args.Length : 0)}",
                LogLevelStates.Debug);

            // Argument positions used below: 0 history path, 1 product list, 2 passed to the
            // installer factory, 3 language, 4 integer key, 5 installed version. Fewer than six
            // exits with code 1 before the session handler is attached.
            if (e.Args == null || 
                e.Args.Length < 6)
            {
                LogManager.GetInstance().WriteLog(
                    ">> InstallUtil - Exiting due to mismatch in parameter count",
                    LogLevelStates.Error);
                Environment.Exit(1);
                return;
            }

            // A missing history file means nothing is installed, and the process still exits with
            // code 0.
            if (File.Exists(e.Args[0]))
            {
                downloadHistoryFilePath = e.Args[0];
                var basePath = Directory.GetParent(downloadHistoryFilePath).FullName;
                installationHistoryFile = Path.Combine(basePath, Constants.InstallationHistoryFile);
                // Attached before the install loop so a logoff or shutdown mid-install marks
                // unfinished entries as failed. It is detached again after the loop.
                SystemEvents.SessionEnding += SystemEvents_SessionEnding;

                // Parse parameter list
                CommonMethods.ReadArguments(e.Args, "InstallUtil");
                
                var products = e.Args[1];
                var language = e.Args[3];
                var listofProducts = products.Split(',');
                // Matches culture names case-insensitively, so "DE-de" finds "de-DE". An unknown
                // name gives null, and an empty name matches the invariant culture, whose Name is
                // empty. Both cases fall back to "en".
                var cultureInfo = System.Globalization.CultureInfo.GetCultures(CultureTypes.AllCultures)
                    .FirstOrDefault(item => item.Name.Equals(language, StringComparison.OrdinalIgnoreCase));

                if (cultureInfo == null || string.IsNullOrEmpty(cultureInfo.Name))
                {
                    cultureInfo = new CultureInfo("en");
                }
                // Formatting culture is always "en" whatever language was requested; only the
                // resource files below use the requested culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en");
                CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture;

                foreach (var item in Constants.LocalizedResources)
                {
                    CommonMethods.ReadResourceFile(cultureInfo, item);
                }
                CommonMethods.Initialize();
                CommonMethods.Settings.ReadSettings();
                // Int32.Parse throws if the fifth argument is not a whole number. This happens
                // after resources and settings are already loaded.
                CommonMethods.SmartiKey = Int32.Parse(e.Args[4]);

                // Install all the products specified in the list.
                foreach (var product in listofProducts)
                {
                    // A fresh installer is built for every product in the list, each using the
                    // same base path and third argument.
                    var installer = InstallerFactory.CreateInstaller(basePath, product, e.Args[2]);
                    
                    installer.ProcessName = "explorer";

                    // Only this product reads the sixth argument. If TryParse fails, the version
                    // stays null and the installer keeps its own ProductInstalledVersion.
                    if ("ESI[tronic] 2.0".Equals(product, StringComparison.OrdinalIgnoreCase))
                    {
                        Version esiInstalledVersion = null;
                        Version.TryParse(e.Args[5], out esiInstalledVersion);

                        if (esiInstalledVersion != null)
                        {
                            installer.ProductInstalledVersion = esiInstalledVersion;
                        }
                    }

                    installer.Install();

                    // For a list "DDM,X", DDM installs first, then X installs and triggers the
                    // forced DDM check afterwards.
                    if(!"DDM".Equals(product, StringComparison.OrdinalIgnoreCase))
                    {
                        LogManager.GetInstance().WriteLog(
                                $"InstallUtil - Installed DDM version - {CommonMethods.LocalNddmVersion}",
                                LogLevelStates.Information);

                        ForceDdmInstallation(basePath);
                    }
                }

                SystemEvents.SessionEnding -= SystemEvents_SessionEnding;
                Environment.Exit(0);
            }
            else
            {
                // The field is still set, although nothing in this branch reads it.
                downloadHistoryFilePath = e.Args[0];
                LogManager.GetInstance().WriteLog(
                    $"InstallUtil - File does not exists - {downloadHistoryFilePath}",
                    LogLevelStates.Warning);
                // The handler was never attached on this branch, so removing it has no effect.
                SystemEvents.SessionEnding -= SystemEvents_SessionEnding;
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Force installation of DDM in case, the installation is interrupted.
        /// </summary>
        private void ForceDdmInstallation(string historyFileBasePath)
        {
            LogManager.GetInstance().WriteLog(
                ">> InstallUtil - Force installation of DDM",
                LogLevelStates.Information);

            var ddmProduct = "DDM";
            // An empty third argument is passed, unlike the product loop, which passes the
            // caller's value.
            var installer = InstallerFactory.CreateInstaller(historyFileBasePath, ddmProduct, string.Empty);
            // Keeps DDM downloads whose state is at least VerificationCompleted and orders them by
            // ReleaseTag parsed as a Version, so "1.10" sorts after "1.9". The last entry is the
            // highest. A tag that does not parse as a Version throws here.
            BitsJobWrapper latestddmPackage = installer.CompletedDownloads.Where(item => item.ProductName == "DDM" &&
                                                                             item.ReleaseState >= ReleaseState.VerificationCompleted).OrderBy(item => new Version(item.ReleaseTag)).LastOrDefault();

            // For example, latest 2.1 against local 2.0 installs, while equal versions are
            // skipped.
            if (latestddmPackage != null && (new Version(latestddmPackage.ReleaseTag) > CommonMethods.LocalNddmVersion))
            {
                Thread.Sleep(3000); // wait for app to get uninstalled, no file lock.
                installer.Install();
            }

            LogManager.GetInstance().WriteLog(
                "<< InstallUtil - Force installation of DDM",
                LogLevelStates.Information);
        }

        private void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            LogManager.GetInstance().WriteLog(
                ">> InstallUtil - System session ending",
                LogLevelStates.Information);
            UpdateReleaseStatus();
            LogManager.GetInstance().WriteLog(
                "<< InstallUtil - System session ending",
                LogLevelStates.Information);
        }

        private void UpdateReleaseStatus()
        {
            LogManager.GetInstance().WriteLog(
                ">> InstallUtil - UpdateReleaseStatus",
                LogLevelStates.Information);
                
            // A null result skips the installation history, and the download history is still
            // processed.
            var installationHistory = CommonMethods.Deserialize<ObservableCollection<InstallationDto>>(installationHistoryFile);
            if (installationHistory != null)
            {
                // Only entries still Installing are changed; completed or failed entries keep
                // their state.
                foreach (var releaseState in installationHistory.Where(item => item.ReleaseState == ReleaseState.Installing))
                {
                    releaseState.ReleaseState = ReleaseState.InstallationFailed;
                }
                // Saved even when no entry was Installing.
                CommonMethods.SaveHistory(installationHistoryFile, installationHistory);
            }

            var downloadHistory = CommonMethods.Deserialize<DownloadHistory>(downloadHistoryFilePath);
            if (downloadHistory != null)
            {
                // ToList takes a snapshot of the matching entries before any state is changed.
                foreach (var downloadState in downloadHistory.CompletedDownloads.Where(item =>
                    item.ReleaseState == ReleaseState.Installing).ToList())
                {
                    downloadState.ReleaseState = ReleaseState.InstallationFailed;
                }
                CommonMethods.SaveHistory(downloadHistoryFilePath, downloadHistory);
            }

            LogManager.GetInstance().WriteLog(
                "<< InstallUtil - UpdateReleaseStatus",
                LogLevelStates.Information);
        }
    }
}
