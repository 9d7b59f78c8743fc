namespace Ixdalin.Ddm.Ui
{
    using System;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using Ixdalin.Ddm.Contracts;
    using Ixdalin.Ddm.Download;
    using Ixdalin.Ddm.Framework;
    using Ixdalin.Ddm.Framework.Common;
    using Ixdalin.Ddm.Framework.Ui;
    using Interface;
    using Logger;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, IDdmInterface
    {
        #region Variables declaration

        #region private members

        /// <summary>
        /// Holds theInstance of Download Manager
        /// </summary>
        private DownloadManager productDownloadManager;

        /// <summary>
        /// Holds Instance of ContractInfo
        /// </summary>
        private ContractInfo contracts;
        #endregion

        #region public members
        /// <summary>
        /// Holds the application notify instance
        /// </summary>
        public System.Windows.Forms.NotifyIcon NotifyIcon { get; set; }

        /// <summary>
        /// Holds whether the application is closed or not
        /// </summary>
        public bool CloseApplication { get; set; }
        #endregion

        #endregion

        #region Public Property

        /// <summary>
        /// This will give ProductDownLoadManager instance to Hyperlinkbutton class
        /// </summary>
        public DownloadManager ProductDownloadManager
        {
            get
            {
                return this.productDownloadManager;
            }
        }

        /// <summary>
        /// This will give ProductInfo to Hyperlinkbutton class
        /// </summary>
        public ContractInfo Contracts
        {
            get
            {
                return this.contracts;
            }
        }

        #endregion

        #region On Startup

        /// <summary>
        /// Overrides the On Start up property for initializing the dependency while click on the dll.
        /// </summary>
        /// <param name="e">Passed through the Start up event.</param>
        protected override void OnStartup(StartupEventArgs e)
        {
            LogManager.GetInstance().WriteLog(String.Format("DDM startup parameter count: {0}", (e.Args == null ? 0 : e.Args.Length)), LogLevelStates.Information);
            if ((e.Args != null) && (e.Args.Length != 0))
            {
                // Arguments are passed to CommonMethods before the exit switches are checked, so
                // they are processed even when the process exits right after.
                CommonMethods.ReadArguments(e.Args, "DDM");
                // Only the first argument is matched against the switches, ignoring case.
                if (e.Args[0].Equals("/forceexit", StringComparison.OrdinalIgnoreCase))
                {
                    // Exits before settings, culture or any window are set up; the Exit handler
                    // does not run, so settings are not written.
                    Environment.Exit(0);
                }
                else if (e.Args[0].Equals("/deletedownloads", System.StringComparison.OrdinalIgnoreCase))
                {
                    // The delete path fixes English culture, because the saved language has not
                    // been read yet at this point.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("en");
                    CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture;

                    // DeleteDownloads shows its window modally and returns when it closes; the
                    // process then exits without opening the main window.
                    this.DeleteDownloads();
                    Environment.Exit(0);
                }
            }

            CommonMethods.Initialize();

            if (!CommonMethods.Settings.ReadSettings())
            {
                LogManager.GetInstance().WriteLog("Error in reading  setting file", LogLevelStates.Error);
            }

            this.ReadAndSetCulture();

            base.OnStartup(e);
            CommonMethods.CommandLineArgs = e.Args;
            // Registered with handledEventsToo set to true, so every TextBox is trimmed on focus
            // loss even when another handler already marked the event handled.
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.LostFocusEvent, new RoutedEventHandler(this.TrimString), true);

            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(this.CurrentDomain_UnhandledException);
            // The download manager and contracts must exist before UpdateDefaultResourceTexts,
            // which writes messages into both.
            this.productDownloadManager = this.GetDownloadManager();            
            this.contracts = this.GetContractInfo();
            this.UpdateDefaultResourceTexts();
            // Stored so the texts can be refreshed later, for example after the language changes.
            CommonMethods.DdmDelegates.DelegateUpdateDefaultResourceTexts = this.UpdateDefaultResourceTexts;
        }
        #endregion

        #region Activate

        /// <summary>
        /// Activate the DDM if any other instance launched in the system
        /// </summary>
        /// <param name="applicationArguments">Current Instance command line parameter</param>
        public void Activate(ReadOnlyCollection<string> applicationArguments)
        {
            // Requests that arrive before the main window exists are ignored.
            if (this.MainWindow != null)
            {
                if (applicationArguments != null && applicationArguments.Count > 0)
                {
                    CommonMethods.ReadArguments(applicationArguments.ToArray(), "DDM");
                    // With arguments other than /forceexit the window is not brought forward; only
                    // a launch with no arguments shows it again.
                    if (applicationArguments.First().Equals("/forceexit", StringComparison.OrdinalIgnoreCase))
                    {
                        LogManager.GetInstance().WriteLog("Force DDM exit", LogLevelStates.Debug);
                        // Marked before Close so closing handlers can tell a real exit from hiding
                        // the window to the tray.
                        this.CloseApplication = true;
                        this.MainWindow.Close();
                        return;
                    }
                }
                else
                {
                    this.MainWindow.Show();
                    this.MainWindow.Activate();
                    this.MainWindow.ShowInTaskbar = true;
                }
            }
        }

        #endregion

        /// <summary>
        /// Read Culture information from setting and try to set into application
        /// </summary>
        private void ReadAndSetCulture()
        {
            CultureInfo.CurrentCulture.ClearCachedData();
            // Creates the download folder here, as settings have been read by this point.
            if (!Directory.Exists(CommonMethods.Settings.DownloadFolderPath))
            {
                Directory.CreateDirectory(CommonMethods.Settings.DownloadFolderPath);
            }

            string languageCode = CommonMethods.Settings.Language;
            CultureInfo culture =
                    CultureInfo.GetCultures(
                        CultureTypes.AllCultures).FirstOrDefault(
                            item => item.Name.Equals(languageCode, StringComparison.OrdinalIgnoreCase));

            // An unknown or empty language code falls back to English, and so does a match on the
            // invariant culture, whose name is empty.
            if ((culture == null) || string.IsNullOrEmpty(culture.Name))
            {
                culture = new CultureInfo("en");
            }

            // Set UI culture to selected language, to make resource files work
            // Apply main thread culture for new threads
            // Because of strange issue in .net while set culture to spanish and default server culture is china..It always failed to convert string to time conversion..
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture.IetfLanguageTag);
            // The current thread parses and formats with English, and new threads get the same.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en");
            CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture;

            // The matched culture's own name is stored, so the letter case may differ from the
            // saved setting.
            CommonMethods.ApplicationLanguage = culture.Name;
            DdmHelp.ToolLanguage = culture.Name;

            foreach (string currentResourceFile in Constants.LocalizedResources)
            {
                CommonMethods.ReadResourceFile(culture, currentResourceFile);
            }
        }

        /// <summary>
        /// Delete Downloads
        /// </summary>
        private void DeleteDownloads()
        {
            LogManager.GetInstance().WriteLog(">> Delete downloads", LogLevelStates.Debug);

            Ddm.Ui.View.Uninstall window = new View.Uninstall();
            window.ShowDialog();

            LogManager.GetInstance().WriteLog("<< Delete downloads", LogLevelStates.Debug);
        }

        /// <summary>
        /// This method gets the localized text based on resource
        /// </summary>
        private void UpdateDefaultResourceTexts()
        {
            LogManager.GetInstance().WriteLog(">> Update default resource texts", LogLevelStates.Debug);
            Dto.InternetConnectionDto.MessageCheckConnection = CommonMethods.GetLocalizedText("MessageCheckingInternetConnection", "Checking internet connection...");

            this.contracts.DefaultMessage = CommonMethods.GetLocalizedText("lblDownloadContentHeader", "Select which info types and additional packages you wish to download to your computer.");
            this.productDownloadManager.DefaultMessage = CommonMethods.GetLocalizedText("lblDownloadsHeader", "Find an overview of current and older updates here");
            this.productDownloadManager.InsufficientDiskMessage = CommonMethods.GetLocalizedText("lblInsufficientSpace", "Insufficient storage space");

            this.productDownloadManager.BitsNotRunningMessage = CommonMethods.GetLocalizedText("MessageBitsNotRunning", "BITS service is not running.");

            LogManager.GetInstance().WriteLog("<< Update default resource texts", LogLevelStates.Debug);
        }

        /// <summary>
        /// Unhandled exception
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Unhandled exception occured</param>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            this.CleanUpTrayIcon();
            // Only terminating exceptions are logged and shown; the tray icon and mutex are still
            // cleaned up in every case.
            if (e.IsTerminating)
            {
                LogManager.GetInstance().WriteLog(e.ExceptionObject.ToString(), LogLevelStates.Error);
                MessageBox.Show(CommonMethods.GetLocalizedText("MessageUnhandledException", "Unhandled exception: Check log for more details"), "DDM", MessageBoxButton.OK, MessageBoxImage.Error);
                // Exit code 1 marks a failed run, unlike the code 0 used by the command-line
                // switches.
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// CleanUp work while application is exiting..
        /// </summary>
        /// <param name="sender">Application exist event sender object</param>
        /// <param name="e">Application exist event args</param>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            CommonMethods.Settings.WriteSettings();
            this.CleanUpTrayIcon();
        }

        /// <summary>
        /// Clean up Tray icon and File Mutex object
        /// </summary>
        private void CleanUpTrayIcon()
        {
            if (this.NotifyIcon != null)
            {
                this.NotifyIcon.Visible = false;
                this.NotifyIcon.Dispose();
            }

            // Called both on exit and on unhandled exceptions, so FileMutex may be closed twice
            // when a crash leads into Exit.
            CommonMethods.FileMutex.Close();
        }

        /// <summary>
        /// Trim the string
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event arguments</param>
        private void TrimString(object sender, RoutedEventArgs e)
        {
            var trimString = sender as TextBox;
            // Disabled boxes are left alone, so text in fields greyed out by the modal dialog
            // stays as it is.
            if ((trimString != null) && trimString.IsEnabled)
            {
                // Text is written back even if nothing changed, which still raises the TextBox
                // text-change handling.
                trimString.Text = !string.IsNullOrEmpty(trimString.Text) ? trimString.Text.Trim() : trimString.Text;
            }
        }

        #region Get Objects

        /// <summary>
        /// Get DownloadManager Class Object
        /// </summary>
        /// <returns>DownloadManager class object</returns>
        public DownloadManager GetDownloadManager()
        {
            return DownloadManager.GetInstance();
        }

        /// <summary>
        /// Get ContractInfo class Object
        /// </summary>
        /// <returns>Contract info object</returns>
        public ContractInfo GetContractInfo()
        {
            return new ContractInfo();
        }

        #endregion
    }
}
