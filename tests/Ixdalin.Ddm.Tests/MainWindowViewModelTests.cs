/*
 * Checks MainWindowViewModel's tab navigation, information bar messages, polling worker and
 * history reload, together with the connection and login view models. The constructor points the
 * shared settings at a loopback port that was free when chosen and is then closed, so every server
 * request is refused. Dispose closes the window and clears the static delegate and the singleton
 * DownloadManager's active downloads, so state does not leak into later tests. Connection and
 * login checks end on another thread. Tests therefore wait for DelegateUpdateNavigation or
 * LoginTask, with a limit of 15 seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Ddm.Contracts;
using Ixdalin.Ddm.Download;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.ViewModel.Ui;
using Xunit;

namespace Ixdalin.Ddm.Tests
{
    /// <summary>
    /// The main window's navigation, polling and history, and the connection and login tabs, with
    /// the DDM server setting pointing at a loopback port where nothing listens.
    /// </summary>
    public class MainWindowViewModelTests : IDisposable
    {
        /// <summary>
        /// The folder is not created here; Dispose deletes it only if a test caused it to exist.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ddm-vm-" + Guid.NewGuid().ToString("N"));
        private readonly string savedSettings;
        private readonly MainWindowViewModel viewModel;

        public MainWindowViewModelTests()
        {
            CommonMethods.Initialize();
            // The settings file's text is kept so Dispose can put it back after tests that save
            // settings.
            this.savedSettings = File.Exists(DdmSettings.SettingsFilePath) ? File.ReadAllText(DdmSettings.SettingsFilePath) : null;
            // Port 0 lets the system pick a free port; stopping the listener right after leaves
            // that port with nothing listening, so requests to it are refused quickly.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            CommonMethods.Settings.DdmServerUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/ddm/";
            listener.Stop();
            CommonMethods.Settings.DownloadFolderPath = this.folder;
            CommonMethods.Settings.UseProxy = false;
            // The EULA is marked as not accepted and the proxy is switched off before the view
            // model is created, so construction sees these settings.
            CommonMethods.Settings.EulaAccepted = false;
            this.viewModel = new MainWindowViewModel();
        }

        public void Dispose()
        {
            // WindowClosing comes before Dispose; it also ends the polling worker, as the polling
            // test checks.
            this.viewModel.WindowClosing();
            this.viewModel.Dispose();
            // The delegate is static, so clearing it stops a later folder change from reaching
            // this disposed view model.
            CommonMethods.DdmDelegates.DelegateDownloadFolderChanged = null;
            // DownloadManager is a singleton shared by all tests, so its active downloads are
            // cleared by hand.
            DownloadManager.GetInstance().ActiveDownloads.Clear();
            CommonMethods.Settings.UseProxy = false;
            if (this.savedSettings != null)
            {
                File.WriteAllText(DdmSettings.SettingsFilePath, this.savedSettings);
            }

            if (Directory.Exists(this.folder))
            {
                Directory.Delete(this.folder, true);
            }
        }

        [Fact]
        public void NavigationGoesNoFurtherThanConnectionAndLoginAllow()
        {
            var model = this.viewModel.MainModel;
            // At the start only Welcome and InternetConnection are enabled, and Welcome has no
            // previous tab.
            Assert.Equal("Welcome", this.viewModel.SelectedMenuItem.Tag);
            Assert.Equal(new[] { "Welcome", "InternetConnection" }, this.EnabledTabs());
            Assert.Null(this.viewModel.PreviousTab);
            Assert.Equal("InternetConnection", this.viewModel.NextTab);

            // A request for Downloads stops at the first tab the state does not let it pass:
            // without a connection, that is InternetConnection, which then has no next tab.
            this.viewModel.NavigationScreenUpdate("DownloadsViewModel");
            Assert.Equal("InternetConnection", this.viewModel.SelectedMenuItem.Tag);
            Assert.Null(this.viewModel.NextTab);

            model.IsInternetConnectionSuccess = true;
            this.viewModel.NavigationScreenUpdate("DownloadsViewModel");
            Assert.Equal("Login", this.viewModel.SelectedMenuItem.Tag);
            Assert.Equal(new[] { "Welcome", "InternetConnection", "Login" }, this.EnabledTabs());

            model.IsLoginSuccess = true;
            this.viewModel.NavigationScreenUpdate("DownloadsViewModel");
            Assert.Equal("Downloads", this.viewModel.SelectedMenuItem.Tag);
            // Once connected and logged in, all six tabs are enabled; Downloads sits between
            // DownloadContent and DownloadFolder.
            Assert.Equal(6, this.EnabledTabs().Length);
            Assert.Equal("DownloadContent", this.viewModel.PreviousTab);
            Assert.Equal("DownloadFolder", this.viewModel.NextTab);

            // A tab the state still allows is kept: the Back button's Welcome while disconnected.
            model.IsInternetConnectionSuccess = false;
            this.viewModel.NavigationScreenUpdate("WelcomeViewModel");
            Assert.Equal("Welcome", this.viewModel.SelectedMenuItem.Tag);

            // A failed login test leads back to Login, and the caller need not navigate.
            model.IsInternetConnectionSuccess = true;
            // With the connection and login flags still true, UpdateTabBasedOnLogin returns true;
            // after the login flag is cleared it returns false and selects Login itself.
            Assert.True(this.viewModel.UpdateTabBasedOnLogin(true));
            model.IsLoginSuccess = false;
            Assert.False(this.viewModel.UpdateTabBasedOnLogin(true));
            Assert.Equal("Login", this.viewModel.SelectedMenuItem.Tag);
        }

        [Fact]
        public void EachTabHasItsInformationBarMessage()
        {
            this.viewModel.DownloadManager = DownloadManager.GetInstance();
            this.viewModel.DownloadManager.DefaultMessage = "Downloads default";
            // Every menu item is selected in turn and its message is read, so the list follows
            // menu order.
            var messages = this.viewModel.MenuNavigator.MenuItems.Select(item =>
            {
                this.viewModel.SelectedMenuItem = item;
                return this.viewModel.InfoMessageOnPageLoad();
            }).ToList();
            // All six messages differ; the fifth, Downloads, shows the download manager's
            // DefaultMessage.
            Assert.Equal(6, messages.Distinct().Count());
            Assert.Equal("Downloads default", messages[4]);
        }

        [Fact]
        public void AutomaticNavigationChecksTheConnectionFirst()
        {
            var model = this.viewModel.MainModel;
            // Both flags start as true, so the connection check alone must turn navigation back.
            model.IsInternetConnectionSuccess = model.IsLoginSuccess = true;
            var navigated = new TaskCompletionSource<string>();
            // The delegate is called from another thread; it navigates and then completes the task
            // the test waits on.
            model.DelegateUpdateNavigation = name =>
            {
                this.viewModel.NavigationScreenUpdate(name);
                navigated.SetResult(name);
            };
            this.viewModel.AutomaticPageNavigation();
            Assert.True(navigated.Task.Wait(15000));
            Assert.Equal("DownloadContentViewModel", navigated.Task.Result);
            // The refused loopback server makes the recheck clear the connection flag, so the
            // request for DownloadContent stops at InternetConnection.
            Assert.False(model.IsInternetConnectionSuccess);
            Assert.Equal("InternetConnection", this.viewModel.SelectedMenuItem.Tag);
        }

        [Fact]
        public void ConnectionTestSavesAndUsesTheProxySettings()
        {
            var model = this.viewModel.MainModel;
            // A one-shot fake proxy: it accepts one client, reads only the request line and
            // answers 200 with an empty body.
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            var requestLine = Task.Run(() =>
            {
                using (var client = proxy.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    string line = new StreamReader(stream, Encoding.ASCII).ReadLine();
                    byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(answer, 0, answer.Length);
                    return line;
                }
            });
            try
            {
                // Loopback addresses bypass a proxy, so the server gets a name only the proxy knows.
                CommonMethods.Settings.DdmServerUrl = "http://ddm.test:8085/ddm/";
                var connection = new InternetConnectionViewModel(model, CancellationToken.None)
                {
                    NoProxy = false,
                    ProxyHost = "127.0.0.1",
                    ProxyPort = ((IPEndPoint)proxy.LocalEndpoint).Port,
                };
                // Clearing NoProxy is what turns UseProxy on.
                Assert.True(connection.UseProxy);
                var navigated = new TaskCompletionSource<string>();
                model.DelegateUpdateNavigation = navigated.SetResult;
                connection.TestConnectionCommand.Execute(null);

                Assert.True(navigated.Task.Wait(15000));
                Assert.Equal("InternetConnectionViewModel", navigated.Task.Result);
                Assert.True(model.IsInternetConnectionSuccess);
                // The request line carries the absolute server URL with "ping" appended, which
                // shows the request went through the proxy.
                Assert.Equal("GET " + CommonMethods.Settings.DdmServerUrl + "ping HTTP/1.1", requestLine.Result);
                // The proxy choice and port were saved to the settings file during the connection
                // check, not only kept in memory.
                var saved = CommonMethods.Deserialize<DdmSettings>(DdmSettings.SettingsFilePath);
                Assert.True(saved.UseProxy);
                Assert.Equal(connection.ProxyPort, saved.ProxyPort);
            }
            finally
            {
                // The listener is stopped even when an assertion fails, which frees its port.
                proxy.Stop();
            }
        }

        [Fact]
        public void ProxySettingsThatFormNoAddressEndTheConnectionTestAsDisconnectedAndTheLoginAsFailed()
        {
            var model = this.viewModel.MainModel;
            var messages = new List<InformationBarModel>();
            // Both models' OnCompleted events feed one list, so the last entry is the most recent
            // message from either model.
            model.InternetConnectionModel.OnCompleted += messages.Add;
            model.LoginModel.OnCompleted += messages.Add;
            // An empty proxy host with proxy use on cannot form an address, and the connection
            // check ends as "Disconnected".
            var connection = new InternetConnectionViewModel(model, CancellationToken.None) { NoProxy = false, ProxyHost = string.Empty, ProxyPort = 8080 };
            var navigated = new TaskCompletionSource<string>();
            model.DelegateUpdateNavigation = navigated.SetResult;
            connection.TestConnectionCommand.Execute(null);

            Assert.True(navigated.Task.Wait(15000));
            Assert.False(model.IsInternetConnectionSuccess);
            Assert.Equal("Disconnected", messages.Last().Message);

            connection.ProxyHost = "127.0.0.1";
            // 70000 is beyond the highest TCP port, 65535, so the proxy again forms no address and
            // Login returns false.
            connection.ProxyPort = 70000;
            Assert.False(model.LoginModel.Login());
            Assert.Equal("Login failed.", messages.Last().Message);
        }

        [Fact]
        public void LoginTestSetsTheLoginTask()
        {
            var model = this.viewModel.MainModel;
            var messages = new List<InformationBarModel>();
            model.LoginModel.OnCompleted += messages.Add;
            var serviceInfoShown = new List<bool>();
            var navigations = new List<string>();
            model.DelegateUpdateNavigation = navigations.Add;
            model.LoginModel.CustomerNumber = "1001";
            model.LoginModel.Password = "secret";
            // The service-info callback is recorded; LoginTask is static and already set once the
            // view model is built.
            var login = new LoginViewModel(model, new ContractInfo { MainModel = model }, CancellationToken.None, serviceInfoShown.Add);
            Assert.NotNull(LoginViewModel.LoginTask);

            login.TestLoginCommand.Execute(null);
            Assert.True(LoginViewModel.LoginTask.Wait(15000));
            Assert.False(model.IsLoginSuccess);
            // The refused loopback server gives exactly one message, the service-info callback is
            // never called, and navigation is requested once with null.
            Assert.Equal("The DDM server is not available.", messages.Single().Message);
            Assert.Empty(serviceInfoShown);
            Assert.Equal(new string[] { null }, navigations);

            // Leaving the tab starts the test too; the main window then navigates itself.
            var leaving = login.TestLogin(true);
            // TestLogin returns the same task it stores in LoginTask.
            Assert.Same(leaving, LoginViewModel.LoginTask);
            Assert.True(leaving.Wait(15000));
            // Leaving the tab does not call the navigation delegate again; the list still holds
            // only the first call.
            Assert.Single(navigations);
        }

        [Fact]
        public void PollingSearchesAtTheIntervalOnlyWhileAutomatic()
        {
            var model = this.viewModel.MainModel;
            var manager = DownloadManager.GetInstance();
            // The singleton manager is given this view model's main model, and each completed
            // search raises its OnCompleted, which the counter below records.
            manager.MainModel = model;
            this.viewModel.DownloadManager = manager;
            model.History = new DownloadHistory();
            model.Products.Add(new ProductInfoDto { Name = "ESI[tronic] 2.0", IsSelected = true });
            model.IsInternetConnectionSuccess = model.IsLoginSuccess = model.IsAutomaticDownload = true;
            int searches = 0;
            Action<InformationBarModel> count = information => Interlocked.Increment(ref searches);
            manager.OnCompleted += count;
            try
            {
                CommonMethods.Settings.AutomaticSearchIntervalMinutes = 10;
                var worker = this.viewModel.PollingWorker();
                // At a ten-minute interval no search runs within 600 ms, so the worker does not
                // search the moment it starts.
                Thread.Sleep(600);
                Assert.Equal(0, searches);

                // A new interval counts from the reset.
                CommonMethods.Settings.AutomaticSearchIntervalMinutes = 0.004;
                this.viewModel.ResetPollingWorkerInterval();
                Thread.Sleep(1500);
                Assert.InRange(searches, 2, 8);

                model.IsAutomaticDownload = false;
                // The 400 ms wait lets a search already in progress finish before the count is
                // taken.
                Thread.Sleep(400);
                int stopped = searches;
                Thread.Sleep(800);
                Assert.Equal(stopped, searches);

                // WindowClosing makes the worker task end within five seconds.
                this.viewModel.WindowClosing();
                Assert.True(worker.Wait(5000));
            }
            finally
            {
                // The handler is removed because the singleton manager lives on into other tests.
                manager.OnCompleted -= count;
            }
        }

        [Fact]
        public void HistoryIsReadAgainWhenAnotherProgramChangesItButNotAfterItsOwnSaves()
        {
            var history = new DownloadHistory { CustomerNumber = "1001" };
            // Each release's tag is its state number, so the three tags differ.
            foreach (int state in new[] { ReleaseState.VerificationCompleted, ReleaseState.InstallationFailed, ReleaseState.Installed })
            {
                history.CompletedDownloads.Add(new Dto.BITSWrapper.BitsJobWrapper { ProductName = "P", ReleaseTag = state.ToString(), ReleaseState = state });
            }

            CommonMethods.SaveHistory(CommonMethods.Settings.DownloadHistoryFilePath, history);
            this.viewModel.DownloadManager = DownloadManager.GetInstance();
            this.viewModel.DownloadManager.MainModel = this.viewModel.MainModel;
            this.viewModel.ReadAndInitializeDownloadHistory();
            Assert.Equal("1001", this.viewModel.MainModel.History.CustomerNumber);
            // Of the three releases, the VerificationCompleted and InstallationFailed ones count
            // as installable; the Installed one does not.
            Assert.Equal(2, this.viewModel.MainModel.NoOfInstallableUpdates);
            // The file watcher starts only after the first read, so that read does not raise a
            // reload.
            this.viewModel.FileWatcherInitialization();

            // The program's own save, overtaken by a change in memory, is not read back.
            history = this.viewModel.MainModel.History;
            CommonMethods.SaveHistory(CommonMethods.Settings.DownloadHistoryFilePath, history);
            history.CustomerNumber = "3003";
            Thread.Sleep(1500);
            // The same object is still there after the watcher had time to react, so the program's
            // own save was not read back over the in-memory change to "3003".
            Assert.Same(history, this.viewModel.MainModel.History);

            // Another program's change is read in, from a new download folder too; an active download
            // stays the release whose end is recorded.
            new DownloadFolderViewModel(this.viewModel.MainModel).DownloadFolderPath = Path.Combine(this.folder, "new");
            // The active download has the same product and tag as the release in the file written
            // below.
            var active = new Dto.BITSWrapper.BitsJobWrapper { ProductName = "KTS", ReleaseTag = "3.1.0.0", ReleaseState = ReleaseState.Downloading };
            this.viewModel.DownloadManager.ActiveDownloads.Add(active);
            using (var stream = File.Create(CommonMethods.Settings.DownloadHistoryFilePath))
            {
                // The file is written with XmlSerializer directly, not with SaveHistory, so the
                // view model treats it as a change by another program; it goes to the new folder's
                // history path.
                new System.Xml.Serialization.XmlSerializer(typeof(DownloadHistory)).Serialize(stream, new DownloadHistory { CustomerNumber = "2002", CompletedDownloads = { new Dto.BITSWrapper.BitsJobWrapper { ProductName = "KTS", ReleaseTag = "3.1.0.0", ReleaseState = ReleaseState.Downloading } } });
            }

            // The loop polls for up to ten seconds, until the watcher has read the new customer
            // number.
            for (int i = 0; i < 100 && this.viewModel.MainModel.History.CustomerNumber != "2002"; i++)
            {
                Thread.Sleep(100);
            }

            Assert.Equal("2002", this.viewModel.MainModel.History.CustomerNumber);
            // The release read from the file is replaced by the matching active download object,
            // so both views share one instance.
            Assert.Same(active, this.viewModel.MainModel.History.CompletedDownloads.Single());
        }

        /// <summary>
        /// Returns the tags of the enabled menu items in menu order.
        /// </summary>
        private string[] EnabledTabs()
        {
            return this.viewModel.MenuNavigator.MenuItems.Where(item => item.IsEnabled).Select(item => item.Tag).ToArray();
        }
    }
}
