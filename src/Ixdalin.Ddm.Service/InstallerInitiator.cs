using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Dto.BITSWrapper;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Framework.Creator;
using Ixdalin.Ddm.Framework.DownloadWrapper;
using Ixdalin.Ddm.Installer;
using Ixdalin.Ddm.Installer.State;
using Ixdalin.Ddm.Logger;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Constants = Ixdalin.Ddm.Framework.Constants;

namespace Ixdalin.Ddm.Service
{
    public class InstallerInitiator
    {
        private string downloadHistoryFilePath;
        private string installationHistoryFile;
        private string historyFileBasePath;

        /// <summary>
        /// Indicates whether DDM should be installed or not
        /// </summary>
        public bool DdmInstalling { get; set; }

        /// <summary>
        /// Installer called from InstallUtil
        /// </summary>
        /// <param name="arguments"></param>
        public InstallerInitiator(string[] arguments)
        {
            LogManager.GetInstance().WriteLog(string.Format("InstallUtil - Received Parameters count is: {0}", arguments != null ? arguments.Length : 0), LogLevelStates.Information);

            //Expecting below 5 mandatory arguments to install a product
            if (arguments == null || (arguments != null && arguments.Length < 5))
            {
                LogManager.GetInstance().WriteLog(">> InstallUtil - Exiting due to mismatch in parameter count", LogLevelStates.Error);
                return;
            }

            // Subscribed before any install starts and removed at the end, even when something
            // throws, so a shutdown during installation marks in-progress entries as failed.
            SystemEvents.SessionEnding += SystemEvents_SessionEnding;
            try
            {
                CommonMethods.ReadArguments(arguments, "InstallUtil");

                //Product name (Format of Product name: DDM, STAR_DIAGNOSIS, ESI[tronic] 2.0)
                var productArrayToInstall = arguments[0];

                string language = arguments[2];

                string[] productArray = productArrayToInstall.Split(new char[] { ',' });

                // An unknown or empty language name falls back to English for the resource files; the
                // thread culture is always English regardless.
                var currentCulture = CultureInfo.GetCultures(CultureTypes.AllCultures).FirstOrDefault(item => item.Name.Equals(language, StringComparison.OrdinalIgnoreCase));
                if (currentCulture == null || string.IsNullOrEmpty(currentCulture.Name))
                {
                    currentCulture = new CultureInfo("en");
                }

                // Force English culture for automatic updates.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en");
                CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture;

                foreach (var resource in Constants.LocalizedResources)
                {
                    CommonMethods.ReadResourceFile(currentCulture, resource);
                }
            

                //Read settings
                CommonMethods.Initialize();
                CommonMethods.Settings.ReadSettings();
                downloadHistoryFilePath = CommonMethods.Settings.DownloadHistoryFilePath;

                // History files are assumed to sit beside the download history file, so the
                // installation history path is derived from its parent folder.
                historyFileBasePath = Directory.GetParent(downloadHistoryFilePath).FullName;
                installationHistoryFile = Path.Combine(historyFileBasePath, Constants.InstallationHistoryFile);

                // The fourth argument must be an integer; anything else throws before any install
                // begins.
                CommonMethods.SmartiKey = int.Parse(arguments[3]);

                LogManager.GetInstance().WriteLog(string.Format("InstallUtil - Installed DDM version - {0}", CommonMethods.LocalNddmVersion), LogLevelStates.Warning);

                //Force update DDM installation
                ForceDdmInstallation(historyFileBasePath);

                //For installation of other products
                if (!DdmInstalling)
                {
                    InstallMultipleProducts(productArray, arguments[1], arguments[4]);
                }
            }
            finally
            {
                SystemEvents.SessionEnding -= SystemEvents_SessionEnding;
            }
        }        
        /// <summary>
        /// Installs the products based on the download history update
        /// </summary>
        /// <param name="productArray"></param>
        /// <param name="ikey"></param>
        /// <param name="esiVersion"></param>
        private void InstallMultipleProducts(string[] productArray, string ikey, string esiVersion)
        {
            //Install other products, if DDM is not installed successfully
            //For installation of multiple products
            //To handle parameters sent like DDM,Star_Diagnosis
            {
                IEnumerable<string> products;
                if (productArray.Count() > 1)
                {
                    // With several products, any "DDM" entry is dropped because DDM is handled
                    // only by ForceDdmInstallation; a single-entry list is kept as given, even
                    // when it is "DDM".
                    products = productArray.Where(item => !"DDM".Equals(item, StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    products = productArray;
                }

                LogManager.GetInstance().WriteLog("InstallMultipleProducts : Installing multiple products", LogLevelStates.Warning);
                foreach (var product in products)
                {
                    var baseInstaller = InstallerFactory.CreateInstaller(historyFileBasePath, product, ikey);
                    baseInstaller.ProcessName = "winlogon";
                    if ("ESI[tronic] 2.0".Equals(product, StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the ESI[tronic] 2.0 product takes its installed version from the
                        // fifth argument; an argument that is not a version string throws.
                        baseInstaller.ProductInstalledVersion = new Version(esiVersion);
                    }
                    // The ESI automation command is sent only when the ESI[tronic] 2.0 install
                    // reports success.
                    if (baseInstaller.Install() && "ESI[tronic] 2.0".Equals(product, StringComparison.OrdinalIgnoreCase))
                    {
                        //Start 'ESITronic88NET Proxy Instance' process
                        CommonMethods.DdmServiceController.ExecuteCommand((int)CommandOptions.ESIWindowsAutomation);
                    }
                }
            }
        }
        /// <summary>
        /// Forces update of DDM, when an update is available and not installed successfully
        /// </summary>
        /// <param name="historyFileBasePath"></param>
        private void ForceDdmInstallation(string historyFileBasePath)
        {
            LogManager.GetInstance().WriteLog(">> InstallUtil - Force installation of DDM", LogLevelStates.Warning);

            //ONLY - DDM - FORCE INSTALLATION. ALL OTHER PRODUCTS TO BE UPDATED AT NEXT DDM SERVICE RESTART
            string productName = "DDM";
            DdmInstalling = false;
            var ddmCompletedLastRelease = InstallerFactory.CreateInstaller(historyFileBasePath, productName, string.Empty);

            // Picks the highest verified DDM release by comparing ReleaseTag as a Version, so
            // "1.10.0" ranks above "1.9.0"; a tag that is not a valid version string throws here.
            var ddmUpdate = ddmCompletedLastRelease.CompletedDownloads
                .Where(item => item.ProductName == "DDM" && item.ReleaseState >= ReleaseState.VerificationCompleted)
                .OrderBy(item => new Version(item.ReleaseTag)).LastOrDefault();

            if (ddmUpdate != null)
            {
                // Installs only when the verified release is newer than the local DDM version; an
                // equal or older release leaves DdmInstalling false so the other products are
                // installed instead.
                if (new Version(ddmUpdate.ReleaseTag) > CommonMethods.LocalNddmVersion)
                {
                    // The running DDM service is stopped and its controller closed before
                    // installing DDM over it; the three second pause gives the stop command time
                    // to take effect first.
                    CommonMethods.DdmServiceController.ExecuteCommand((int)CommandOptions.Stop);
                    Thread.Sleep(3000);
                    CommonMethods.DdmServiceController.Close();
                    ddmCompletedLastRelease.Install();
                    // Set only after the DDM install is started, whatever Install returned; the
                    // constructor then skips all other products until a later run.
                    DdmInstalling = true;
                }
            }

            LogManager.GetInstance().WriteLog(String.Format("<< InstallUtil - Force installation of DDM, installing? - {0}", DdmInstalling), LogLevelStates.Warning);
        }

        /// <summary>
        /// Handle SystemEvents_SessionEnding
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [Obsolete]

        private void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            LogManager.GetInstance().WriteLog(">> InstallUtil - System session ending", LogLevelStates.Warning);
            UpdateReleaseStatus();
            LogManager.GetInstance().WriteLog("<< InstallUtil - System session ending", LogLevelStates.Warning);
        }

        /// <summary>
        /// Updates the release status on shutting up the machine in the downloadhistory and installationhistory file
        /// </summary>
        private void UpdateReleaseStatus()
        {
            LogManager.GetInstance().WriteLog(">> InstallUtil - UpdateReleaseStatus", LogLevelStates.Warning);

            //Update the installationHistory file
            var installedProducts = CommonMethods.Deserialize<ObservableCollection<InstallationDto>>(installationHistoryFile);
            if (installedProducts != null)
            {
                // Every entry still in the Installing state when the session ends is marked
                // InstallationFailed in both history files, so the next run does not treat it as
                // in progress.
                var productsInstalling = installedProducts.Where(item => item.ReleaseState == ReleaseState.Installing);
                foreach (var item in productsInstalling)
                {
                    item.ReleaseState = ReleaseState.InstallationFailed;
                }
                CommonMethods.SaveHistory<ObservableCollection<InstallationDto>>(installationHistoryFile, installedProducts);
            }

            //Update the downloadhistoryfile
            var downloadsCompleted = CommonMethods.Deserialize<DownloadHistory>(downloadHistoryFilePath);
            // ToList takes a snapshot before the states change.
            foreach (BitsJobWrapper item in downloadsCompleted.CompletedDownloads.Where(item => item.ReleaseState == ReleaseState.Installing).ToList())
            {
                item.ReleaseState = ReleaseState.InstallationFailed;
            }
            CommonMethods.SaveHistory<DownloadHistory>(downloadHistoryFilePath, downloadsCompleted);

            LogManager.GetInstance().WriteLog("<< InstallUtil - UpdateReleaseStatus", LogLevelStates.Warning);
        }
    }
}
