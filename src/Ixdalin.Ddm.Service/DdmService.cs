/*
 * Runs as a Windows service that turns custom command numbers into actions: starting an
 * installation from a parameter file, pausing or resuming itself, starting the BITS service,
 * launching the desktop application, product executables or a URL in the user's session, or
 * running a network setup chosen from the download history. OnCustomCommand first refreshes the
 * shared CommonMethods.DdmServiceController and clears CommonMethods.IsNetworkInstallation, then
 * dispatches on the command. Every executable launch follows one path: read a path from settings
 * or the registry, split '/' switches off it, check that the file exists and is signed, then hand
 * it to ServiceLauncher.LaunchApplication. The arguments and esiIkey fields persist between
 * commands, so the key read by an Install command is reused by a later network installation
 * command.
 */
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Framework.DownloadWrapper;
using Ixdalin.Ddm.Framework.ReleaseChain;
using Ixdalin.Ddm.Framework.VersionReader;
using Ixdalin.Ddm.Installer;
using Ixdalin.Ddm.Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using ServiceLauncher = Ixdalin.Ddm.Installer.ServiceLauncher;
using BITSWrapper = Ixdalin.Ddm.Dto.BITSWrapper;
using System.ServiceProcess;

namespace Ixdalin.Ddm.Service
{
    public partial class DdmService : ServiceBase
    {
        #region Variables

        /// <summary>
        /// Filled from the ';'-separated parameter file during an Install command, and set back to
        /// null when the installer initiator reports that no installation is running.
        /// </summary>
        private string[] arguments = null;
        private string installerFilePath = null;
        /// <summary>
        /// Second element of arguments. Pausing does not clear it, so it keeps the last value read
        /// and is passed to InstallerFactory and EsiReleaseChain by EsiNetworkInstallation.
        /// </summary>
        private string esiIkey = null;
        #endregion Variables

        #region Constructor

        /// <summary>
        /// Sets log and parameter-file paths under the machine-wide application data folder, makes
        /// sure the event source and its log exist, and initialises CommonMethods before any
        /// command arrives.
        /// </summary>
        public DdmService()
        {
            this.InitializeComponent();
            DdmEventLog = new EventLog();
            // Both paths are built by plain string concatenation, so the appended parts must begin
            // with a backslash.
            LogManager.LogFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Ixdalin\DownloadManager\Logs\InstallerLogs\";
            // GetArguments reads this file again on every Install command.
            installerFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Ixdalin\DownloadManager\InstallerParameter.txt";

            // The source only has to be registered once; later starts find it and skip creation.
            // Because the source and the log share one name, entries go to a dedicated log instead
            // of the Application log.
            if (!EventLog.SourceExists("Ixdalin DDM Installer Service"))
            {
                EventLog.CreateEventSource("Ixdalin DDM Installer Service", "Ixdalin DDM Installer Service");
            }

            // Source and Log have to be set before any WriteEntry call in Pause, Resume, Refresh
            // or the error handlers.
            DdmEventLog.Source = "Ixdalin DDM Installer Service";
            DdmEventLog.Log = "Ixdalin DDM Installer Service";
            CommonMethods.Initialize();
        }

        #endregion Constructor

        #region Service events

        /// <summary>
        /// OnCustomCommand - Listens for commands from custom commands as per start type
        /// </summary>
        /// <param name="command">command number which represents Service Command</param>
        protected override void OnCustomCommand(int command)
        {
            // The integer is cast without a range check. A value with no matching case goes to
            // default, which pauses the service.
            DdmServiceCommand serviceCommand = (DdmServiceCommand)command;
            LogManager.GetInstance().WriteLog(String.Format(">> On custom command - {0}", serviceCommand), LogLevelStates.Trace);

            // ServiceController caches Status until Refresh is called, so refreshing here lets the
            // Paused check in Resume see the current state.
            Refresh();
            // Cleared on every command, so only the EsiNetworkinstallation case runs with the flag
            // set.
            CommonMethods.IsNetworkInstallation = false;
            switch (serviceCommand)
            {
                case DdmServiceCommand.Install:
                    CommonMethods.ConfigureServiceProxy();
                    // When the file is missing or empty, arguments keeps the value it already had,
                    // which is null after a pause.
                    GetArguments();
                    // Example: file content "x;KEY" splits into ["x", "KEY"], so esiIkey becomes
                    // "KEY". A single value leaves esiIkey unchanged.
                    if (arguments != null && arguments.Length > 1)
                    {
                        esiIkey = arguments[1];
                    }

                    // The array is passed as is and can be null when no file was read.
                    InstallerInitiator installerInitiator = new InstallerInitiator(arguments);
                    // When no installation is under way, the service pauses itself and drops the
                    // arguments, so the next Install reads the file again.
                    if (!installerInitiator.DdmInstalling)
                    {
                        Pause();
                        arguments = null;
                    }

                    break;

                case DdmServiceCommand.Resume:
                    Resume();
                    break;

                case DdmServiceCommand.StartBits:
                    StartBitsService();
                    break;

                case DdmServiceCommand.StartDdmApplication:
                    StartDdmApplication("");
                    break;

                case DdmServiceCommand.ForceRelaunchDdmApplication:
                    StartDdmApplication("/forceexit");
                    break;

                case DdmServiceCommand.MinimizeOnStart:
                    StartDdmApplication("/minimized");
                    break;

                case DdmServiceCommand.LaunchESI:
                    string productName = "ESI[tronic] 2.0";
                    string installedPath = ReadInstalledPath(productName, false);
                    // The registry value can carry '/'-separated switches after the executable.
                    // LaunchApplication splits them off before launching.
                    LaunchApplication(productName, installedPath);
                    break;

                case DdmServiceCommand.EsiNetworkinstallation:
                    // Set before the call and left true until the next command clears it.
                    CommonMethods.IsNetworkInstallation = true;
                    EsiNetworkInstallation();
                    break;

                case DdmServiceCommand.LaunchESIUrl:
                    string productNameUrl = "ESI[tronic] 2.0";
                    string installedPathUrl = ReadInstalledPath(productNameUrl, true);
                    LaunchUrl(installedPathUrl);
                    break;

                case DdmServiceCommand.LaunchTruck:
                    // Reuses the productName declared in the LaunchESI section. All sections of a
                    // C# switch share one scope, so the variable is only assigned here.
                    productName = "ESITruck";
                    LaunchTruck(productName);
                    break;

                default:
                    // Unknown command numbers pause the service.
                    Pause();
                    break;
            }
            LogManager.GetInstance().WriteLog(String.Format("<< On custom command - {0}", serviceCommand), LogLevelStates.Trace);
        }

        #endregion Service events

        #region Helper methods

        /// <summary>
        /// Reads installation parameters from the file created at the service start
        /// </summary>
        private void GetArguments()
        {
            // A missing file only logs a warning; arguments is left as it was.
            if (File.Exists(installerFilePath))
            {
                ReadArguments();
            }
            else
            {
                LogManager.GetInstance().WriteLog(String.Format("{0} - file does not exists", installerFilePath), LogLevelStates.Warning);
            }
        }

        /// <summary>
        /// Reads arguments from - InstallerParameter.txt file
        /// </summary>
        private void ReadArguments()
        {
            LogManager.GetInstance().WriteLog(String.Format(">> Read arguments from - {0}", installerFilePath), LogLevelStates.Trace);
            try
            {
                using (StreamReader sr = new StreamReader(installerFilePath))
                {
                    string arg = sr.ReadToEnd();
                    LogManager.GetInstance().WriteLog(String.Format("File - {0}, content - {1}", installerFilePath, arg), LogLevelStates.Information);
                    // An empty file leaves arguments unchanged. Split keeps empty entries, so
                    // "a;;b" gives three elements.
                    if (!String.IsNullOrEmpty(arg))
                    {
                        arguments = arg.Split(';');
                    }
                }
            }
            catch (Exception ex)
            {
                // A read failure is written to both the log file and the event log but is not
                // rethrown, so the Install case carries on with the previous arguments.
                LogManager.GetInstance().WriteLog(String.Format("Reading arguments from - {0} - file failed - {1}", installerFilePath, ex.Message), LogLevelStates.Error);
                DdmEventLog.WriteEntry(String.Format("Reading arguments from - {0} - file failed - {1}", installerFilePath, ex.Message), EventLogEntryType.Error);
            }
            LogManager.GetInstance().WriteLog(String.Format("<< Read arguments from - {0}", installerFilePath), LogLevelStates.Trace);
        }

        /// <summary>
        /// This method is getting called when installation is not running. If the service status is set to start by customer. 
        /// Then whenever customer will reboot the PC it should be in pause state
        /// </summary>
        private void Pause()
        {
            // Does nothing when no shared controller is set. After the pause request, the
            // installer parameter file helper runs and an event is written.
            if (CommonMethods.DdmServiceController != null)
            {
                CommonMethods.DdmServiceController.Pause();
                CommonMethods.DeleteInstallerParameterFile();
                DdmEventLog.WriteEntry(String.Format("{0} - paused", "Ixdalin DDM Service"));
            }
        }

        private void Resume()
        {
            // Continue is tried only from the Paused state; in any other state the command is
            // ignored without a log entry.
            if (CommonMethods.DdmServiceController != null && CommonMethods.DdmServiceController.Status == ServiceControllerStatus.Paused)
            {
                try
                {
                    CommonMethods.DdmServiceController.Continue();
                    DdmEventLog.WriteEntry(String.Format("{0} - resumed", "Ixdalin DDM Service"), EventLogEntryType.Information);
                }
                catch (Exception ex)
                {
                    LogManager.GetInstance().WriteLog(String.Format("{0} - can not be resumed - {1}", "Ixdalin DDM Service", ex.Message), LogLevelStates.Error);
                    DdmEventLog.WriteEntry(String.Format("{0} - can not be resumed - {1}", "Ixdalin DDM Service", ex.Message), EventLogEntryType.Error);
                }
            }
        }

        private void Refresh()
        {
            if (CommonMethods.DdmServiceController != null)
            {
                try
                {
                    // A failure is logged and not rethrown, so the dispatch continues with a
                    // possibly stale Status.
                    CommonMethods.DdmServiceController.Refresh();
                    DdmEventLog.WriteEntry(String.Format("{0} - service status refreshed", "Ixdalin DDM Service"), EventLogEntryType.Information);
                }
                catch (Exception ex)
                {
                    LogManager.GetInstance().WriteLog(String.Format("{0} - can not be refreshed - {1}", "Ixdalin DDM Service", ex.Message), LogLevelStates.Error);
                    DdmEventLog.WriteEntry(String.Format("{0} - can not be refreshed - {1}", "Ixdalin DDM Service", ex.Message), EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Starts BITS service
        /// </summary>
        private void StartBitsService()
        {
            try
            {
                // Only a Stopped service is started; any other state is left alone. Start returns
                // without waiting for Running. Errors while reading the status are caught as well.
                if (CommonMethods.BitsController.Status == ServiceControllerStatus.Stopped)
                {
                    CommonMethods.BitsController.Start();
                    LogManager.GetInstance().WriteLog(String.Format("{0} - started", CommonMethods.BitsController.ServiceName), LogLevelStates.Information);
                }
            }
            catch (Exception ex)
            {
                LogManager.GetInstance().WriteLog(String.Format("Failed to start BITS service - {0}", ex.Message), LogLevelStates.Error);
                DdmEventLog.WriteEntry(String.Format("Failed to start BITS service - {0}", ex.Message), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Set logged in user context to start DDM
        /// </summary>
        private void StartDdmApplication(string installParameter)
        {
            LogManager.GetInstance().WriteLog(">> Create process for starting DDM", LogLevelStates.Trace);

            // Settings are read again on every launch, so a changed DdmInstallationPath takes
            // effect without restarting the service.
            Initialize();

            // The switch is appended directly to the path. Example: "C:\app\ddm.exe/minimized" is
            // split by GetInstallParameter into the path "C:\app\ddm.exe" and the parameter "
            // /minimized", so the installation path itself must not contain '/'.
            LaunchApplication("DDM", CommonMethods.Settings.DdmInstallationPath + installParameter);
            LogManager.GetInstance().WriteLog("<< Create process for starting DDM", LogLevelStates.Trace);
        }

        /// <summary>
        /// Initializes the CommonMethods properties
        /// </summary>
        private void Initialize()
        {
            CommonMethods.Initialize();
            CommonMethods.Settings.ReadSettings();
        }

        /// <summary>
        /// Identifies the installed path by - productName - using download history
        /// </summary>
        /// <param name="productName">Product name used for getting the installed path</param>
        private string ReadInstalledPath(string productName, bool isLaunchUrl)
        {
            LogManager.GetInstance().WriteLog(String.Format(">> Reading installed path for launching - {0}", productName), LogLevelStates.Trace);

            Initialize();
            string installedPath = String.Empty;

            // The URL flag chooses which registry value is read. Any product that no branch
            // matches returns an empty string.
            if (isLaunchUrl)
            {
                if ("ESI[tronic] 2.0".Equals(productName, StringComparison.OrdinalIgnoreCase))
                {
                    installedPath = CommonMethods.GetRegistryKeyValue
                        (@"SOFTWARE\Ixdalin\ESI[tronic]2.0", "URL", "");
                }
            }
            else
            {
                if ("ESI[tronic] 2.0".Equals(productName, StringComparison.OrdinalIgnoreCase))
                {
                    installedPath = CommonMethods.GetRegistryKeyValue
                        (@"SOFTWARE\Ixdalin\ESI[tronic]2.0", "postInstallAction", "");
                }
                else if ("ESITruck".Equals(productName, StringComparison.OrdinalIgnoreCase))
                {
                    // This value is a directory, not an executable; LaunchTruck appends the
                    // relative path of the executable to it.
                    installedPath = CommonMethods.GetRegistryKeyValue
                        (@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{D4D2BC35-0EDB-4E4E-BC60-E7F5E57947D7}_is1", "InstallLocation", "");
                }
            }
            LogManager.GetInstance().WriteLog(String.Format("<< Reading installed path for launching - {0} - {1}", productName, installedPath), LogLevelStates.Trace);
            return installedPath;
        }

        /// <summary>
        /// Launches the application based on the product name
        /// </summary>
        /// <param name="productName">ESI/TruckESI</param>
        /// <param name="installedPath">Product installed path</param>
        private void LaunchApplication(string productName, string installedPath)
        {
            LogManager.GetInstance().WriteLog(String.Format(">> Launch {0}", productName), LogLevelStates.Trace);

            CommonMethods.ConfigureServiceProxy();
            // installedPath is replaced through the out parameter by the text before the first
            // '/', with quotes removed. The existence and signature checks below use that stripped
            // path.
            string installParameter = GetInstallParameter(installedPath, out installedPath);
            ServiceLauncher.ProcessInformation processInformation = new ServiceLauncher.ProcessInformation();

            // A missing path is only logged, and nothing is launched.
            if (String.IsNullOrEmpty(installedPath) || !File.Exists(installedPath))
            {
                LogManager.GetInstance().WriteLog(String.Format("{0} - is not available in the path - {1}", productName, installedPath), LogLevelStates.Error);
            }
            else if (CommonMethods.FileDigitallySigned(installedPath, false))
            {
                // Reached only after FileDigitallySigned has returned true for the stripped path.
                try
                {
                    // The path is quoted again so that spaces survive. The parameter already
                    // starts with a space, e.g. "\"C:\a b\x.exe\"   /p". This call passes
                    // "explorer", whereas LaunchTruckDrivers passes "winlogon".
                    ServiceLauncher.LaunchApplication(String.Format("\"{0}\"  {1}", installedPath, installParameter), "explorer", ref processInformation);
                    LogManager.GetInstance().WriteLog(String.Format("{0} installed path - {1}, parameter - {2}", productName, installedPath, installParameter), LogLevelStates.Information);
                }
                catch (Exception ex)
                {
                    LogManager.GetInstance().WriteLog(String.Format("Application launching failed for file: {0} - {1} - {2}", productName, installedPath, ex.Message), LogLevelStates.Error);
                }
            }
            else
            {
                // On rejection, the localized message is appended to the path and logged as a
                // warning. Nothing is launched, and the caller is not told.
                string locMessageInvalidSignature = CommonMethods.GetLocalizedText("MessageInvalidSignature", "The setup is not trusted. Please contact support.");
                LogManager.GetInstance().WriteLog(installedPath + locMessageInvalidSignature, LogLevelStates.Warning);
            }
            LogManager.GetInstance().WriteLog(String.Format("<< Launch {0}", productName), LogLevelStates.Trace);
        }

        /// <summary>
        /// Launch truck service and truck drivers
        /// </summary>
        /// <param name="productName">ESITruck</param>
        private void LaunchTruck(string productName)
        {
            string installedPath;
            // The current user's InstallAction value takes priority over the install location read
            // from the uninstall registry key.
            string installAction = ServiceLauncher.AccessCurrentUserRegistry(@"SOFTWARE\Ixdalin\DDMService", "InstallAction", true);
            if (!String.IsNullOrEmpty(installAction))
            {
                LogManager.GetInstance().WriteLog("Launching Truck using InstallAction entry", LogLevelStates.Information);
                installedPath = installAction;
                // The InstallAction value is used as the full path of the executable.
                LaunchTruckDrivers(productName, installedPath);
                // Called again with false after the launch attempt, whatever its outcome.
                ServiceLauncher.AccessCurrentUserRegistry(@"SOFTWARE\Ixdalin\DDMService", "InstallAction", false);
            }
            else
            {
                LogManager.GetInstance().WriteLog("Launching Truck using InstallLocation entry", LogLevelStates.Information);
                installedPath = ReadInstalledPath(productName, false);
                // The relative path is concatenated with no separator, so InstallLocation must end
                // with a backslash, e.g. "C:\T\" gives "C:\T\ESItronic\truckax\...". When no
                // location is found, the relative path alone is checked against the service's
                // current directory.
                LaunchTruckDrivers(productName, installedPath + @"ESItronic\truckax\Support\KTS_v3 Package\inst_kts_v3.exe");
            }
        }

        /// <summary>
        /// Launch truck drivers
        /// </summary>
        /// <param name="productName">ESITruck</param>
        /// <param name="installedPath">Truck drivers path</param>
        private void LaunchTruckDrivers(string productName, string installedPath)
        {
            LogManager.GetInstance().WriteLog(String.Format(">> Launch Truck Drivers {0}", productName), LogLevelStates.Trace);

            CommonMethods.ConfigureServiceProxy();
            // Unlike LaunchApplication, the path is not split, so switches after the executable
            // cannot be passed.
            ServiceLauncher.ProcessInformation processInformation = new ServiceLauncher.ProcessInformation();

            if (String.IsNullOrEmpty(installedPath) || !File.Exists(installedPath))
            {
                LogManager.GetInstance().WriteLog(String.Format("{0} - is not available in the path - {1}", productName, installedPath), LogLevelStates.Error);
            }
            else if (CommonMethods.FileDigitallySigned(installedPath, false))
            {
                try
                {
                    ServiceLauncher.LaunchApplication(installedPath, "winlogon", ref processInformation);
                    LogManager.GetInstance().WriteLog(String.Format("{0} installed path - {1}", productName, installedPath), LogLevelStates.Information);
                }
                catch (Exception ex)
                {
                    LogManager.GetInstance().WriteLog(String.Format("Application-Truck Drivers launching failed for file: {0} - {1} - {2}", productName, installedPath, ex.Message), LogLevelStates.Error);
                }
            }
            else
            {
                string locMessageInvalidSignature = CommonMethods.GetLocalizedText("MessageInvalidSignature", "The setup is not trusted. Please contact support.");
                LogManager.GetInstance().WriteLog(installedPath + locMessageInvalidSignature, LogLevelStates.Warning);
            }
            LogManager.GetInstance().WriteLog(String.Format("<< Launch Truck Drivers {0}", productName), LogLevelStates.Trace);
        }

        /// <summary>
        /// Launches the URL in the default browser
        /// </summary>
        private void LaunchUrl(string installedPath)
        {
            LogManager.GetInstance().WriteLog(String.Format(">> Launch {0}", installedPath), LogLevelStates.Trace);
            bool launchResult = false;

            CommonMethods.ConfigureServiceProxy();
            ServiceLauncher.ProcessInformation processInformation = new ServiceLauncher.ProcessInformation();

            // Only a null or empty value is skipped. No existence or signature check applies,
            // because the value is a URL.
            if (String.IsNullOrEmpty(installedPath))
            {
                LogManager.GetInstance().WriteLog(String.Format("Is not available in the path - {0}", installedPath), LogLevelStates.Error);
            }
            else
            {
                try
                {
                    // SwShow is changed only for this launch. The finally block puts it back to 5
                    // even when the launch throws, so later launches do not inherit 0.
                    ServiceLauncher.SwShow = 0;
                    // Quotes are removed from the URL, which is then wrapped in a single pair. The
                    // empty "" argument fills the window-title slot of cmd's start command, so the
                    // quoted URL is not taken as the title.
                    launchResult = ServiceLauncher.LaunchApplication("cmd /c start \"\" \"" + installedPath.Replace("\"", "") + "\"", "explorer", ref processInformation);
                    LogManager.GetInstance().WriteLog(String.Format("installed path - {0}", installedPath), LogLevelStates.Information);
                }
                catch (Exception ex)
                {
                    LogManager.GetInstance().WriteLog(String.Format("Url launching failed: {0}, {1} ", installedPath, ex.Message), LogLevelStates.Error);
                }
                finally
                {
                    ServiceLauncher.SwShow = 5;
                }

                // launchResult stays false when LaunchApplication throws. The outcome is stored as
                // "Done" or "Failed" in URLResult, and nothing is written when the path was empty.
                string urlResult = launchResult ? "Done" : "Failed";
                CommonMethods.SetRegistryKeyValue(@"SOFTWARE\Ixdalin\ESI[tronic]2.0", "URLResult", urlResult);
            }

            LogManager.GetInstance().WriteLog(String.Format("<< Launch Url - {0}, Url Launch - {1} ", installedPath, launchResult), LogLevelStates.Trace);
        }

        /// <summary>
        /// Read install parameter from full path
        /// </summary>
        /// <param name="fullPath"></param>
        /// <param name="installedPath"></param>
        private static string GetInstallParameter(string fullPath, out string installedPath)
        {
            // Example: "\"C:\x\setup.exe\"/LANG=de" becomes "C:\x\setup.exe/LANG=de", then splits
            // into "C:\x\setup.exe" and "LANG=de".
            installedPath = fullPath.Replace("\"", "");
            string[] splitString = installedPath.Split('/');
            installedPath = splitString[0];
            string installParam = "";
            // Joins each piece after the first with " /", so "a.exe/x/y" gives " /x /y". Without a
            // '/', the result is an empty string.
            for (int i = 1; i < splitString.Length; i++)
            {
                installParam = installParam + " /" + splitString[i];
            }

            LogManager.GetInstance().WriteLog("GetInstallParameter : install parameters obtained", LogLevelStates.Trace);
            return installParam;
        }

        /// <summary>
        /// Call esi network installation setup in logged in user context
        /// </summary>
        private void EsiNetworkInstallation()
        {
            LogManager.GetInstance().WriteLog(">> Call ESI network installation setup in logged in user context", LogLevelStates.Trace);
            Initialize();

            // When Deserialize returns null, an empty history is used, so the queries below see no
            // entries.
            var downloadHistory = CommonMethods.Deserialize<DownloadHistory>(CommonMethods.Settings.DownloadHistoryFilePath) ?? new DownloadHistory();
            // Keeps only completed downloads of this product that have reached at least
            // ReleaseState.Ready and carry file information.
            var esiHistory = new System.Collections.ObjectModel.ObservableCollection<BITSWrapper.BitsJobWrapper>(downloadHistory.CompletedDownloads.Where(item => item.ProductName == "ESI[tronic] 2.0" && item.ReleaseState >= ReleaseState.Ready && item.FileInformation != null && item.FileInformation.Count > 0));

            ProductInfoHistoryDto esiProduct = downloadHistory.SelectedProducts.FirstOrDefault(item => "ESI[tronic] 2.0".Equals(item.ProductName, StringComparison.OrdinalIgnoreCase));
            if (esiProduct != null)
            {
                // Registers the selected product's GUID before GetProductVersion asks for the
                // installed version.
                ProductVersionReader.UpdateProductGuidToList("ESI[tronic] 2.0", esiProduct.ProductGuid);
            }

            Version esiInstalledVersion = ProductVersionReader.GetProductVersion("ESI[tronic] 2.0", esiHistory.ToList<JobWrapper>());
            // Downloaded installers are looked for under the folder that holds the history file.
            string ddmDownloadPath = Directory.GetParent(CommonMethods.Settings.DownloadHistoryFilePath).FullName;
            LogManager.GetInstance().WriteLog(String.Format("DDM download path - {0}, ESI[tronic]2.0 installed version - {1}", ddmDownloadPath, esiInstalledVersion), LogLevelStates.Information);

            BaseInstaller baseInstaller = InstallerFactory.CreateInstaller(ddmDownloadPath, "ESI[tronic] 2.0", esiIkey);
            EsiReleaseChain esiReleaseChain = new EsiReleaseChain("ESI[tronic] 2.0", baseInstaller.CompletedDownloads.ToList<JobWrapper>(), false, esiIkey);

            List<Version> linkedReleaseTags = esiReleaseChain.GetLinkedReleases(null);
            // First candidate: the first linked release newer than the installed version, in the
            // order GetLinkedReleases returns them. It stays null when there is none.
            Version latestCompatibleVersion = linkedReleaseTags.FirstOrDefault(item => item > esiInstalledVersion);

            // Each entry's Version is set from its ReleaseTag for the comparisons below. An empty
            // tag gives 0.0, and a non-empty tag must be a parsable version string such as
            // "2.3.1".
            esiHistory.ToList().ForEach(item => item.Version = !String.IsNullOrEmpty(item.ReleaseTag) ? new Version(item.ReleaseTag) : new Version());
            // Prefers the most recent download that is not of the IU release type, is not older
            // than the installed version and appears in the linked releases. The next query falls
            // back to one that is not newer.
            BITSWrapper.BitsJobWrapper bitsJobWrapper = esiHistory.LastOrDefault(item => !item.IsReleaseTypeIU && item.Version >= esiInstalledVersion && linkedReleaseTags.Contains(item.Version));
            if (bitsJobWrapper == null)
            {
                bitsJobWrapper = esiHistory.LastOrDefault(item => !item.IsReleaseTypeIU && item.Version <= esiInstalledVersion && linkedReleaseTags.Contains(item.Version));
            }

            if (bitsJobWrapper != null)
            {
                // A matching download replaces the candidate taken from the linked releases.
                latestCompatibleVersion = bitsJobWrapper.Version;
            }

            if (latestCompatibleVersion != null)
            {
                // Example: version 1.2.3 resolves to <download
                // folder>\<product>\1.2.3\ESItronic_20\Software\setup_unc.exe.
                string esiInstallerFilePath = Path.Combine(ddmDownloadPath, "ESI[tronic] 2.0", latestCompatibleVersion.ToString(), "ESItronic_20", @"Software\setup_unc.exe");
                string esiInstallParameter = "/LANG=" + CommonMethods.Settings.Language;
                LogManager.GetInstance().WriteLog(String.Format("Network installer file path - {0}, parameter - {1}", esiInstallerFilePath, esiInstallParameter), LogLevelStates.Information);
                // This local hides the arguments field, which is not changed. The "/LANG=" switch
                // follows the path with no space, so GetInstallParameter inside LaunchApplication
                // splits it back out as " /LANG=xx".
                string arguments = esiInstallerFilePath + esiInstallParameter;

                // Existence is checked here first; LaunchApplication repeats it and adds the
                // signature check before launching.
                if (File.Exists(esiInstallerFilePath))
                {
                    LaunchApplication("ESI[tronic] 2.0", arguments);
                }
                else
                {
                    LogManager.GetInstance().WriteLog(String.Format("Network installer file - {0}, does not exists", esiInstallerFilePath), LogLevelStates.Warning);
                }
            }
            else
            {
                LogManager.GetInstance().WriteLog("ESI network installation version could not be found", LogLevelStates.Warning);
            }
            LogManager.GetInstance().WriteLog("<< Call ESI network installation setup in logged in user context", LogLevelStates.Trace);
        }
        #endregion Helper methods
    }
}
