using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Logger;

namespace Ixdalin.Ddm.ViewModel.Ui
{
    /// <summary>
    /// The main window's state: the menu and its navigation, the information bar, the polling for
    /// updates and the download history.
    /// </summary>
    public class MainWindowViewModel : INotifyPropertyChanged, IDisposable
    {
        private readonly CancellationTokenSource stopSource = new CancellationTokenSource();
        private CancellationTokenSource intervalSource = new CancellationTokenSource();
        private FileSystemWatcher historyWatcher;
        private Dto.MenuItem selectedMenuItem;
        private InformationBarModel informationBar;
        private string previousTab;
        private string nextTab;

        public MainWindowViewModel()
        {
            this.MainModel = new MainDto();
            this.MenuNavigator = new MenuNavigator();
            this.selectedMenuItem = this.MenuNavigator.MenuItems[0];
            this.NavigationScreenUpdate(null);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public MainDto MainModel { get; set; }

        public MenuNavigator MenuNavigator { get; private set; }

        public Download.DownloadManager DownloadManager { get; set; }

        public Dto.MenuItem SelectedMenuItem
        {
            get
            {
                return this.selectedMenuItem;
            }

            set
            {
                this.selectedMenuItem = value;
                this.OnPropertyChanged("SelectedMenuItem");
                this.UpdateBackAndNext();
            }
        }

        public InformationBarModel InformationBar
        {
            get
            {
                return this.informationBar;
            }

            set
            {
                this.informationBar = value;
                this.OnPropertyChanged("InformationBar");
            }
        }

        /// <summary>
        /// The Tag of the enabled tab before the selected one (the Back button); null when there is none.
        /// </summary>
        public string PreviousTab
        {
            get
            {
                return this.previousTab;
            }

            private set
            {
                this.previousTab = value;
                this.OnPropertyChanged("PreviousTab");
            }
        }

        /// <summary>
        /// The Tag of the enabled tab after the selected one (the Next button); null when there is none.
        /// </summary>
        public string NextTab
        {
            get
            {
                return this.nextTab;
            }

            private set
            {
                this.nextTab = value;
                this.OnPropertyChanged("NextTab");
            }
        }

        /// <summary>
        /// Brings the connection and login state up to date once, then searches for updates and
        /// downloads them every AutomaticSearchIntervalMinutes while the program is connected,
        /// logged in and automatic download is on. Ends with WindowClosing.
        /// </summary>
        public async Task PollingWorker()
        {
            LogManager.GetInstance().WriteLog(">> Polling worker", LogLevelStates.Debug);

            // With the EULA accepted earlier, no acceptance starts the automatic navigation, so
            // the worker started with the window does.
            if (CommonMethods.Settings.EulaAccepted)
            {
                this.AutomaticPageNavigation();
            }

            while (!this.stopSource.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromMinutes(CommonMethods.Settings.AutomaticSearchIntervalMinutes), this.intervalSource.Token);
                }
                catch (TaskCanceledException)
                {
                    // The interval was reset or the window closes: the wait starts again or the loop ends.
                    continue;
                }

                var mainModel = this.MainModel;
                if (mainModel != null && mainModel.IsInternetConnectionSuccess && mainModel.IsLoginSuccess && mainModel.IsAutomaticDownload)
                {
                    try
                    {
                        LogManager.GetInstance().WriteLog("Automatic search for updates", LogLevelStates.Information);
                        await this.DownloadManager.SearchAndDownloadUpdates();
                    }
                    catch (Exception ex)
                    {
                        LogManager.GetInstance().WriteLog("Automatic search for updates failed - " + ex.Message, LogLevelStates.Error);
                    }
                }
            }

            LogManager.GetInstance().WriteLog("<< Polling worker", LogLevelStates.Debug);
        }

        /// <summary>
        /// Starts the polling worker's wait anew, with the interval of the settings.
        /// </summary>
        public void ResetPollingWorkerInterval()
        {
            LogManager.GetInstance().WriteLog("Automatic search interval reset", LogLevelStates.Debug);
            Interlocked.Exchange(ref this.intervalSource, new CancellationTokenSource()).Cancel();
        }

        /// <summary>
        /// Reads the download history file into MainModel.History; a new history when it can't be read.
        /// </summary>
        public void ReadAndInitializeDownloadHistory()
        {
            var history = CommonMethods.Deserialize<DownloadHistory>(CommonMethods.Settings.DownloadHistoryFilePath);
            if (history == null)
            {
                history = new DownloadHistory();
                history.ReadComputerStatistics();
            }

            this.MainModel.History = history;
            this.CountInstallableUpdates(this.MainModel);
        }

        /// <summary>
        /// Watches the download history file, so a change by another program (the service, the
        /// /deletedownloads run) is read into MainModel.History; follows a new download folder.
        /// </summary>
        public void FileWatcherInitialization()
        {
            this.historyWatcher?.Dispose();
            CommonMethods.DdmDelegates.DelegateDownloadFolderChanged = this.FileWatcherInitialization;
            string filePath = CommonMethods.Settings.DownloadHistoryFilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            this.historyWatcher = new FileSystemWatcher(Path.GetDirectoryName(filePath), Path.GetFileName(filePath));
            this.historyWatcher.Changed += this.HistoryFileChanged;
            this.historyWatcher.Created += this.HistoryFileChanged;
            this.historyWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Enables the tabs that the connection and login allow (without connection Welcome and
        /// InternetConnection, without login also Login, else all), selects the tab whose ViewModel
        /// is given (null: the selected one) or, when it isn't enabled, InternetConnection without
        /// connection and Login without login, and sets the Back and Next targets.
        /// </summary>
        public void NavigationScreenUpdate(string selectedTabName)
        {
            var mainModel = this.MainModel;
            bool connected = mainModel.IsInternetConnectionSuccess;
            bool loggedIn = connected && mainModel.IsLoginSuccess;
            foreach (var item in this.MenuNavigator.MenuItems)
            {
                item.IsEnabled = item.Tag == "Welcome" || item.Tag == "InternetConnection" || (connected && item.Tag == "Login") || loggedIn;
            }

            var asked = selectedTabName == null ? this.SelectedMenuItem : this.MenuNavigator.MenuItems.Find(item => item.ViewModel == selectedTabName);
            if (asked == null || !asked.IsEnabled)
            {
                asked = !connected ? this.FindTab("InternetConnection") : !loggedIn ? this.FindTab("Login") : this.SelectedMenuItem;
            }

            if (asked != this.SelectedMenuItem)
            {
                this.SelectedMenuItem = asked;
            }
            else
            {
                this.UpdateBackAndNext();
            }
        }

        /// <summary>
        /// Checks the connection, then goes through MainModel.DelegateUpdateNavigation as far as the
        /// connection and login allow: InternetConnection, Login or DownloadContent.
        /// </summary>
        public void AutomaticPageNavigation()
        {
            Task.Run(() =>
            {
                LogManager.GetInstance().WriteLog(">> Automatic page navigation", LogLevelStates.Debug);
                var mainModel = this.MainModel;
                mainModel.InternetConnectionModel.CheckInternetConnection();
                mainModel.InternetConnectionModel.SetInformation();
                mainModel.DelegateUpdateNavigation?.Invoke(this.FindTab("DownloadContent").ViewModel);
                LogManager.GetInstance().WriteLog("<< Automatic page navigation", LogLevelStates.Debug);
            });
        }

        /// <summary>
        /// After a login test: without login the Login tab is selected and the caller need not
        /// navigate; else the caller's choice stands.
        /// </summary>
        /// <returns>Whether the caller should still navigate</returns>
        public bool UpdateTabBasedOnLogin(bool changeTab)
        {
            if (this.MainModel.IsLoginSuccess)
            {
                return changeTab;
            }

            this.SelectedMenuItem = this.FindTab("Login");
            this.NavigationScreenUpdate(null);
            return false;
        }

        /// <summary>
        /// The information bar's text for the selected tab.
        /// </summary>
        public string InfoMessageOnPageLoad()
        {
            switch (this.SelectedMenuItem == null ? null : this.SelectedMenuItem.Tag)
            {
                case "InternetConnection":
                    return CommonMethods.GetLocalizedText("lblInternetHeader", "Check the connection to the DDM server. Set a proxy if your network needs one.");
                case "Login":
                    return CommonMethods.GetLocalizedText("lblLoginHeader", "Log in with your customer number and password.");
                case "DownloadContent":
                    return CommonMethods.GetLocalizedText("lblDownloadContentHeader", "Select which info types and additional packages you wish to download to your computer.");
                case "Downloads":
                    return this.DownloadManager != null && this.DownloadManager.DefaultMessage != null ? this.DownloadManager.DefaultMessage : CommonMethods.GetLocalizedText("lblDownloadsHeader", "Find an overview of current and older updates here");
                case "DownloadFolder":
                    return CommonMethods.GetLocalizedText("lblDownloadFolderHeader", "See where the updates are stored and how much space they take.");
                default:
                    return CommonMethods.GetLocalizedText("lblWelcomeHeader", "Welcome to the DDM download manager.");
            }
        }

        /// <summary>
        /// Stops the polling worker and the history watcher before the window closes.
        /// </summary>
        public void WindowClosing()
        {
            LogManager.GetInstance().WriteLog(">> Window closing", LogLevelStates.Debug);
            this.stopSource.Cancel();
            this.intervalSource.Cancel();
            if (this.historyWatcher != null)
            {
                this.historyWatcher.EnableRaisingEvents = false;
                this.historyWatcher.Changed -= this.HistoryFileChanged;
                this.historyWatcher.Created -= this.HistoryFileChanged;
            }

            LogManager.GetInstance().WriteLog("<< Window closing", LogLevelStates.Debug);
        }

        public void Dispose()
        {
            this.historyWatcher?.Dispose();
            this.historyWatcher = null;
            this.stopSource.Dispose();
            this.intervalSource.Dispose();
        }

        private static string ToXml(DownloadHistory history)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(DownloadHistory)).Serialize(writer, history);
                return writer.ToString();
            }
        }

        private void HistoryFileChanged(object sender, FileSystemEventArgs e)
        {
            var mainModel = this.MainModel;

            // This program's own saves are not read back, and none comes between the read and the
            // replacement; the active downloads stand in the stored history as the same objects, so
            // their ends are recorded in the history that is saved.
            var downloadManager = Download.DownloadManager.GetInstance();
            lock (downloadManager.SyncRoot)
            {
                var stored = CommonMethods.DeserializeOutsideChange<DownloadHistory>(e.FullPath);
                if (mainModel == null || stored == null || (mainModel.History != null && ToXml(stored) == ToXml(mainModel.History)))
                {
                    return;
                }

                var releases = stored.CompletedDownloads;
                foreach (var active in downloadManager.ActiveDownloads)
                {
                    int index = releases.IndexOf(releases.FirstOrDefault(item => item.ProductName == active.ProductName && item.ReleaseTag == active.ReleaseTag));
                    if (index >= 0)
                    {
                        releases[index] = active;
                    }
                }

                LogManager.GetInstance().WriteLog("Download history changed by another program, read again", LogLevelStates.Information);
                mainModel.History = stored;
            }

            this.CountInstallableUpdates(mainModel);
        }

        /// <summary>
        /// Counts the installable releases of the history that was read, once the download manager has the model.
        /// </summary>
        private void CountInstallableUpdates(MainDto mainModel)
        {
            if (this.DownloadManager != null && this.DownloadManager.MainModel == mainModel)
            {
                this.DownloadManager.UpdateNoOfInstallableUpdates();
            }
        }

        private Dto.MenuItem FindTab(string tag)
        {
            return this.MenuNavigator.MenuItems.Find(item => item.Tag == tag);
        }

        /// <summary>
        /// Back and Next go to the nearest enabled tab before and after the selected one.
        /// </summary>
        private void UpdateBackAndNext()
        {
            var items = this.MenuNavigator.MenuItems;
            int index = items.IndexOf(this.SelectedMenuItem);
            var previous = index < 0 ? null : items.Take(index).LastOrDefault(item => item.IsEnabled);
            var next = index < 0 ? null : items.Skip(index + 1).FirstOrDefault(item => item.IsEnabled);
            this.PreviousTab = previous == null ? null : previous.Tag;
            this.NextTab = next == null ? null : next.Tag;
        }

        private void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
