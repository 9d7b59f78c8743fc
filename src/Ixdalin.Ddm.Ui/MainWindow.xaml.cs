/*
 * Runs the application's main window, which hosts a modal dialog layer, a tray icon and a tabbed
 * content pane. The constructor shows the EULA dialog when the stored checksum is missing or
 * differs from the current one, fits the window to the screen and wires the main model's, the
 * application's and the shared static delegates to handlers here. It then loads or creates the
 * download history and starts the BITS manager, the polling worker, the network-change listener
 * and the file watcher. Tab changes go through menuItem_Selected, which builds the view by
 * reflection, and through UpdateNavigation, which the view model calls back to refresh tabs,
 * history and the tray icon. Closing confirms with the user unless the application set
 * CloseApplication, then disposes the view models.
 */
namespace Ixdalin.Ddm.Ui
{
    using System;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.ServiceProcess;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;
    using Ixdalin.Ddm.ViewModel.Ui;

    using Application = System.Windows.Application;
    using BitsJobWrapper = Ixdalin.Ddm.Dto.BITSWrapper.BitsJobWrapper;
    using DownloadHistory = Ixdalin.Ddm.Dto.DownloadHistory;
    using DownloadManager = Ixdalin.Ddm.Download.DownloadManager;
    using EventHandler = System.EventHandler;
    using InformationBarModel = Ixdalin.Ddm.Framework.InformationBarModel;
    using LogManager = Ixdalin.Ddm.Logger.LogManager;
    using MenuItem = Ixdalin.Ddm.Dto.MenuItem;
    using MessageBox = System.Windows.MessageBox;
    using Path = System.IO.Path;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The menu item tagged "Downloads", looked up once in the constructor; it may be null, and
        /// its ShowBadge is set whenever NoOfInstallableUpdates is above zero.
        /// </summary>
        private readonly MenuItem downloadsMenu;

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow" /> class.
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();
            // The ModalDialog instance is added to the layout grid before any ShowHandlerDialog
            // call, including the EULA dialog a few lines below, so dialogs appear over this
            // window.
            this.grdLayout.Children.Add(ModalDialog.GetInstance());
            // Creates app.NotifyIcon, which ChangeIconOnStatus and the tray click handler depend
            // on.
            this.InitSystrayIcon();
            if (this.mainWindowViewModel == null)
            {
                this.mainWindowViewModel = new MainWindowViewModel();
            }

            EulaViewModel viewModel = new EulaViewModel(this.mainWindowViewModel.MainModel);

            // The checksum comparison ignores case. Resetting EulaAccepted to false means the
            // first UpdateNavigation call afterwards marks it accepted and runs
            // AutomaticPageNavigation.
            if (string.IsNullOrEmpty(Framework.Common.CommonMethods.Settings.EulaChecksum) || !Framework.Common.CommonMethods.Settings.EulaChecksum.Equals(Framework.Common.CommonMethods.Settings.CurrentEulaChecksum, StringComparison.OrdinalIgnoreCase))
            {
                Framework.Common.CommonMethods.Settings.EulaAccepted = false;
                ModalDialog.GetInstance().ShowHandlerDialog(new View.Eula(viewModel), true);
            }

            Logger.LogManager.GetInstance().WriteLog(string.Format("Primary screen height - {0}, work area height - {1}", SystemParameters.PrimaryScreenHeight, SystemParameters.WorkArea.Height), Logger.LogLevelStates.Information);

            // The part of the primary screen height outside the work area. For example, a 1080
            // screen with a 1040 work area gives 40, and a too-tall window then gets Height and
            // MinHeight of 1080 - 40 = 1040.
            var workAreaTop = SystemParameters.PrimaryScreenHeight - SystemParameters.WorkArea.Height;

            // A window taller than the work area is pinned to the top and centred horizontally
            // within the work area width.
            if (this.Height > SystemParameters.WorkArea.Height)
            {
                this.WindowStartupLocation = WindowStartupLocation.Manual;
                this.Top = 0;
                this.Left = (SystemParameters.WorkArea.Width - this.Width) / 2;
                this.MinHeight = SystemParameters.PrimaryScreenHeight - workAreaTop;
                this.Height = SystemParameters.PrimaryScreenHeight - workAreaTop;
                Logger.LogManager.GetInstance().WriteLog(string.Format("Modified screen MinHeight: {0}, Height - {1}", this.MinHeight, this.Height), Logger.LogLevelStates.Information);
            }

            // A window wider than the screen is fixed to the screen width and the menu labels
            // share that width equally. For example, 1280 / 5 items gives each a Width of "256".
            if (this.Width > SystemParameters.PrimaryScreenWidth)
            {
                this.MaxWidth = SystemParameters.PrimaryScreenWidth;
                this.MinWidth = SystemParameters.PrimaryScreenWidth;
                double lblWidth = this.MaxWidth / this.mainWindowViewModel.MenuNavigator.MenuItems.Count;
                foreach (MenuItem menuItem in this.mainWindowViewModel.MenuNavigator.MenuItems)
                {
                    menuItem.Width = lblWidth.ToString();
                }

                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                Logger.LogManager.GetInstance().WriteLog(string.Format("Modified screen width: {0}", this.MaxWidth), Logger.LogLevelStates.Information);
            }

            // With a null sender and null args this takes the reflection branch and loads the view
            // for the current selection without the login check. It returns at once if nothing is
            // selected.
            this.menuItem_Selected(null, null);
            // These delegates let the main model call back into this window for navigation,
            // confirmation dialogs and tray icon updates.
            this.mainWindowViewModel.MainModel.DelegateUpdateNavigation = this.UpdateNavigation;
            this.mainWindowViewModel.MainModel.DelegateUpdateScreen = this.UpdateScreen;
            this.mainWindowViewModel.MainModel.DelegateChangeIconStatus = this.ChangeIconOnStatus;

            this.mainWindowViewModel.MainModel.InternetConnectionModel.OnCompleted += this.UpdateInformationBar;
            this.mainWindowViewModel.MainModel.LoginModel.OnCompleted += this.UpdateInformationBar;

            // The application-wide download manager and contracts object share this window's main
            // model, and their completion messages feed the information bar.
            this.mainWindowViewModel.DownloadManager = ((App)Application.Current).ProductDownloadManager;
            ((App)Application.Current).ProductDownloadManager.MainModel = this.mainWindowViewModel.MainModel;
            ((App)Application.Current).Contracts.MainModel = this.mainWindowViewModel.MainModel;
            ((App)Application.Current).ProductDownloadManager.OnCompleted += this.UpdateInformationBar;
            ((App)Application.Current).Contracts.OnCompleted += this.UpdateInformationBar;

            // Subscriptions to static delegates, so code with no reference to this window can
            // update the bar, show the window, toggle the badge or reset the polling interval.
            Framework.Common.CommonMethods.DdmDelegates.DelegateUpdateInfoBarOnLessDisk += this.UpdateInformationBar;
            Framework.Common.CommonMethods.DdmDelegates.DelegateShowDdmUi += this.PopUpDdm;
            Framework.Common.CommonMethods.DdmDelegates.DelegateShowInstallableUpdateBadge += this.ShowOrHideBadge;
            Framework.Common.CommonMethods.DdmDelegates.DelegateResetAutomaticSearchInterval += this.mainWindowViewModel.ResetPollingWorkerInterval;
            this.downloadsMenu = this.mainWindowViewModel.MenuNavigator.MenuItems.FirstOrDefault(item => item.Tag == "Downloads");
            // When a history file exists it is read. A first command-line argument of "/minimized"
            // (any case) hides the window, but only once the EULA has been accepted. Without a
            // file, an empty history is created and filled with computer statistics.
            if (File.Exists(Framework.Common.CommonMethods.Settings.DownloadHistoryFilePath))
            {
                if (Framework.Common.CommonMethods.Settings.EulaAccepted && Framework.Common.CommonMethods.CommandLineArgs != null && Framework.Common.CommonMethods.CommandLineArgs.Length > 0 && Framework.Common.CommonMethods.CommandLineArgs[0].Equals("/minimized", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.LogManager.GetInstance().WriteLog("DDM window will not be displayed as /minimized parameter is passed, available only in systray", Logger.LogLevelStates.Warning);
                    this.Hide();
                }

                this.mainWindowViewModel.ReadAndInitializeDownloadHistory();
            }
            else
            {
                this.mainWindowViewModel.MainModel.History = new DownloadHistory();
                this.mainWindowViewModel.MainModel.History.ReadComputerStatistics();
            }

            this.mainWindowViewModel.DownloadManager.InitializeBitsManager();
            // The polling worker task is started and not awaited here. ConfigureAwait(true) keeps
            // its continuations on the captured context.
            _ = this.mainWindowViewModel.PollingWorker().ConfigureAwait(true);
            // The network handler blocks with Thread.Sleep, so it runs on whichever thread raises
            // this event.
            NetworkChange.NetworkAddressChanged += this.NetworkChange_NetworkAddressChanged;
            this.mainWindowViewModel.FileWatcherInitialization();
        }

        /// <summary>
        /// Marshals to the UI thread and blocks until done. A message is shown only when it has no
        /// TabName or its TabName matches the selected tab's Tag, ignoring case. For example, a
        /// "Downloads" message is dropped while "Login" is selected. The badge is refreshed either
        /// way, and nothing happens once the view model has been cleared on close.
        /// </summary>
        private void UpdateInformationBar(InformationBarModel information)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (this.mainWindowViewModel != null)
                {
                    information.SetTheme();
                    if (string.IsNullOrEmpty(information.TabName) || (this.mainWindowViewModel.SelectedMenuItem != null && !string.IsNullOrEmpty(this.mainWindowViewModel.SelectedMenuItem.Tag) && this.mainWindowViewModel.SelectedMenuItem.Tag.Equals(information.TabName, StringComparison.OrdinalIgnoreCase)))
                    {
                        this.mainWindowViewModel.InformationBar = information;
                    }

                    if (this.downloadsMenu != null)
                    {
                        this.downloadsMenu.ShowBadge = this.mainWindowViewModel.MainModel.NoOfInstallableUpdates > 0;
                    }
                }
            }));
        }

        /// <summary>
        /// Refreshes only the Downloads badge, on the UI thread, from the installable update count.
        /// </summary>
        private void ShowOrHideBadge()
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (this.mainWindowViewModel != null && this.downloadsMenu != null)
                {
                    this.downloadsMenu.ShowBadge = this.mainWindowViewModel.MainModel.NoOfInstallableUpdates > 0;
                }
            }));
        }

        /// <summary>
        /// Marks the connection failed at once if no network interface is up, then waits three
        /// seconds, rechecks the connection and picks a tab. Offline selects InternetConnection.
        /// Online with no LoginViewModel.LoginTask selects Login. An existing task gets a
        /// continuation that calls UpdateTabBasedOnLogin when it completes.
        /// </summary>
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            Logger.LogManager.GetInstance().WriteLog(">> In network address changed event", Logger.LogLevelStates.Information);

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                Logger.LogManager.GetInstance().WriteLog("Network is not available", Logger.LogLevelStates.Information);
                this.mainWindowViewModel.MainModel.IsInternetConnectionSuccess = false;
            }

            // Blocks the calling thread for three seconds before the connection check.
            Thread.Sleep(3000);
            this.mainWindowViewModel.MainModel.InternetConnectionModel.CheckInternetConnection();
            this.mainWindowViewModel.MainModel.InternetConnectionModel.SetInformation();
            bool changeTab = true;
            if (!this.mainWindowViewModel.MainModel.IsInternetConnectionSuccess)
            {
                this.mainWindowViewModel.SelectedMenuItem = this.mainWindowViewModel.MenuNavigator.MenuItems.Find(item => item.Tag == "InternetConnection");
            }
            else
            {
                // The Login tab is selected when no LoginViewModel has set LoginViewModel.LoginTask
                // yet.
                if (LoginViewModel.LoginTask == null)
                {
                    this.mainWindowViewModel.SelectedMenuItem = this.mainWindowViewModel.MenuNavigator.MenuItems.Find(item => item.Tag == "Login");
                }

                if (LoginViewModel.LoginTask != null)
                {
                    LoginViewModel.LoginTask.GetAwaiter().OnCompleted(() =>
                    {
                        changeTab = this.mainWindowViewModel.UpdateTabBasedOnLogin(changeTab);
                    });
                }
            }

            this.mainWindowViewModel.NavigationScreenUpdate(null);

            if (changeTab)
            {
                // Navigates using the ViewModel name of whichever tab is selected at this point.
                this.UpdateNavigation(this.mainWindowViewModel.SelectedMenuItem.ViewModel);
            }

            Logger.LogManager.GetInstance().WriteLog("<< In network address changed event", Logger.LogLevelStates.Information);
        }

        /// <summary>
        /// The tray icon is a Windows Forms NotifyIcon stored on App. Its Exit item calls Close, so
        /// tray exit still goes through the Window_Closing confirmation.
        /// </summary>
        private void InitSystrayIcon()
        {
            var menu = new System.Windows.Forms.ContextMenu();
            menu.MenuItems.Add(Framework.Common.CommonMethods.GetLocalizedText("lblExit", "Exit"), new EventHandler(this.TrayExit));
            var app = (App)Application.Current;
            app.NotifyIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = Properties.Resources.NDDM_Active,
                Visible = true,
                ContextMenu = menu,
                Text = "DDM",
            };

            // A tray click shows and activates the window, restores it if minimized and puts it
            // back in the taskbar, undoing a "/minimized" start.
            app.NotifyIcon.Click += (e, a) =>
            {
                this.Show();
                this.Activate();

                if (this.WindowState == WindowState.Minimized)
                {
                    System.Windows.SystemCommands.RestoreWindow(this);
                }

                this.ShowInTaskbar = true;
            };
        }

        /// <summary>
        /// The history is rebuilt when it has no customer number, or when the login model has one
        /// and the history's number differs from the one in Settings. Cookies and the
        /// contract-fetched flag are cleared, and the new history keeps only completed downloads
        /// whose JobId is not Guid.Empty. It is then saved to the history file.
        /// </summary>
        private void ResetDownloadHistory()
        {
            if (string.IsNullOrEmpty(this.mainWindowViewModel.MainModel.History.CustomerNumber) || (!string.IsNullOrEmpty(this.mainWindowViewModel.MainModel.LoginModel.CustomerNumber) && this.mainWindowViewModel.MainModel.History.CustomerNumber != Framework.Common.CommonMethods.Settings.CustomerNumber))
            {
                Framework.BaseCore.Cookies = null;
                this.mainWindowViewModel.MainModel.History = new Dto.DownloadHistory
                {
                    CustomerNumber = Framework.Common.CommonMethods.Settings.CustomerNumber,
                    CompletedDownloads = this.mainWindowViewModel.MainModel.History == null ? new ObservableCollection<BitsJobWrapper>() : new ObservableCollection<BitsJobWrapper>(this.mainWindowViewModel.MainModel.History.CompletedDownloads.Where(item => item.JobId != default(Guid)).ToList()),
                };

                this.mainWindowViewModel.MainModel.Products = new ObservableCollection<Dto.ProductInfoDto>();
                Framework.BaseCore.IsContractFetched = false;
                this.mainWindowViewModel.MainModel.History.ReadComputerStatistics();
                Framework.Common.CommonMethods.SaveHistory(Framework.Common.CommonMethods.Settings.DownloadHistoryFilePath, this.mainWindowViewModel.MainModel.History);
                this.mainWindowViewModel.MainModel.Products = new ObservableCollection<Dto.ProductInfoDto>();
            }
        }

        private void TrayExit(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Chooses the landing tab in priority order: InternetConnection when offline, Login when
        /// not logged in, otherwise the item whose ViewModel equals selectedTabName, which is also
        /// enabled. The window pops up if downloads completed, and both completion flags are then
        /// cleared.
        /// </summary>
        private void SetLandingPage(string selectedTabName)
        {
            if (!this.mainWindowViewModel.MainModel.IsInternetConnectionSuccess)
            {
                this.mainWindowViewModel.SelectedMenuItem = this.mainWindowViewModel.MenuNavigator.MenuItems.Find(item => item.Tag == "InternetConnection");
                return;
            }

            if (!this.mainWindowViewModel.MainModel.IsLoginSuccess)
            {
                this.mainWindowViewModel.SelectedMenuItem = this.mainWindowViewModel.MenuNavigator.MenuItems.Find(item => item.Tag == "Login");
                return;
            }

            this.mainWindowViewModel.SelectedMenuItem = this.mainWindowViewModel.MenuNavigator.MenuItems.Find(item => item.ViewModel == selectedTabName);
            this.mainWindowViewModel.SelectedMenuItem.IsEnabled = true;
            if (this.mainWindowViewModel.MainModel.IsDownloadCompleted)
            {
                Logger.LogManager.GetInstance().WriteLog(string.Format("DDM is poped up as all downloads are completed. Selected tab is - {0}", selectedTabName), Logger.LogLevelStates.Warning);

                this.PopUpDdm();
            }

            this.mainWindowViewModel.MainModel.IsDownloadCompleted = false;
            this.mainWindowViewModel.MainModel.History.DownloadCompleted = false;
        }

        /// <summary>
        /// Lets the user drag the window with the left mouse button.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        /// <summary>
        /// The prompt is skipped when the application set CloseApplication, which counts as Yes. On
        /// confirmation, WindowClosing runs first, then MainModel is disposed and cleared before
        /// the view model. Setting the field to null makes the null checks in UpdateInformationBar
        /// and ShowOrHideBadge skip later calls.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            string message = Framework.Common.CommonMethods.GetLocalizedText("MessageExitConfirmation", "Are you sure you want to exit?");
            string title = Framework.Common.CommonMethods.GetLocalizedText("MessageExitDDM", "Exit DDM");
            var messageBoxResult = System.Windows.MessageBoxResult.Yes;

            if (!((App)Application.Current).CloseApplication)
            {
                messageBoxResult = System.Windows.MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question);
            }

            if (messageBoxResult == System.Windows.MessageBoxResult.No)
            {
                e.Cancel = true;
            }
            else
            {
                if (this.mainWindowViewModel != null)
                {
                    this.mainWindowViewModel.WindowClosing();
                    this.mainWindowViewModel.MainModel.Dispose();
                    this.mainWindowViewModel.MainModel = null;
                    this.mainWindowViewModel.Dispose();
                    this.mainWindowViewModel = null;
                }
            }
        }

        /// <summary>
        /// A button click with a Tag only changes SelectedMenuItem. The other path resolves a view
        /// type named after the selected Tag in the View.Welcome namespace. For example, Tag
        /// "Downloads" gives "&lt;that namespace&gt;.Downloads". Type.GetType without an assembly
        /// name searches only the calling assembly and mscorlib, and an unresolved name does
        /// nothing.
        /// </summary>
        private void menuItem_Selected(object sender, RoutedEventArgs e)
        {
            if (this.menus.SelectedIndex == -1)
            {
                return;
            }

#pragma warning disable SA1008 // Opening parenthesis should be spaced correctly
            if (sender is System.Windows.Controls.Button button && button.Tag != null)
#pragma warning restore SA1008 // Opening parenthesis should be spaced correctly
            {
                this.mainWindowViewModel.SelectedMenuItem = this.mainWindowViewModel.MenuNavigator.MenuItems.Find(item => item.Tag == button.Tag.ToString());
            }
            else if (this.contentPane != null && this.grdContent != null && this.mainWindowViewModel.SelectedMenuItem != null && this.mainWindowViewModel.SelectedMenuItem.Tag != null)
            {
                Type viewType = Type.GetType(typeof(View.Welcome).Namespace + "." + this.mainWindowViewModel.SelectedMenuItem.Tag);
                if (viewType != null)
                {
                    var removedViews = e != null ? ((System.Windows.Controls.SelectionChangedEventArgs)e).RemovedItems : null;

                    // When the tab being left is Login, ValidateLogin must run before the content
                    // is replaced, because it reads the LoginViewModel from the current content's
                    // DataContext.
                    if (removedViews != null && removedViews.Count > 0 && "Login".Equals(((MenuItem)removedViews[0]).Tag, StringComparison.OrdinalIgnoreCase))
                    {
                        this.ValidateLogin();
                    }

                    this.UpdateInformationBar(new InformationBarModel { Message = this.mainWindowViewModel.InfoMessageOnPageLoad(), Type = Framework.MessageType.Low });
                    // The view is created with MainModel as its single constructor argument, and
                    // the settings are written after each view change.
                    this.contentPane.Content = Activator.CreateInstance(viewType, this.mainWindowViewModel.MainModel);
                    Framework.Common.CommonMethods.Settings.WriteSettings();
                }
            }
        }

        /// <summary>
        /// Uses the Login view's view model only if the current content's DataContext is a
        /// LoginViewModel. If a customer number was entered, it runs TestLogin(true) and refreshes
        /// navigation for the selected tab when that completes.
        /// </summary>
        private void ValidateLogin()
        {
            LoginViewModel viewModel = ((System.Windows.Controls.UserControl)this.contentPane.Content).DataContext is LoginViewModel ? ((System.Windows.Controls.UserControl)this.contentPane.Content).DataContext as LoginViewModel : null;
            LoginViewModel model = this.contentPane != null && viewModel != null ? viewModel : null;
            if (model != null && !string.IsNullOrEmpty(model.MainModel.LoginModel.CustomerNumber))
            {
                model.TestLogin(true).GetAwaiter().OnCompleted(() =>
                {
                    this.UpdateNavigation(this.mainWindowViewModel.SelectedMenuItem.ViewModel);
                });
            }
        }

        /// <summary>
        /// Picks the tray icon and tooltip by priority: disconnected, then login failed, then
        /// download in progress, then automatic download off (Inactive), otherwise Active. For
        /// example, online and logged in, with no download and automatic download off, shows
        /// Inactive.
        /// </summary>
        private void ChangeIconOnStatus()
        {
            var app = (App)Application.Current;
            if (!this.mainWindowViewModel.MainModel.IsInternetConnectionSuccess)
            {
                app.NotifyIcon.Icon = Properties.Resources.NDDM_Failure;
                app.NotifyIcon.Text = string.Format("{0} - {1}", "DDM", Framework.Common.CommonMethods.GetLocalizedText("MessageDisconnected", "Disconnected"));
            }
            else if (!this.mainWindowViewModel.MainModel.IsLoginSuccess)
            {
                app.NotifyIcon.Icon = Properties.Resources.NDDM_Failure;
                app.NotifyIcon.Text = string.Format("{0} - {1}", "DDM", Framework.Common.CommonMethods.GetLocalizedText("MessageLoginFailure", "Login failed."));
            }
            else if (this.mainWindowViewModel.MainModel.IsDownloadInitialized)
            {
                app.NotifyIcon.Icon = Properties.Resources.NDDM_Downloading;
                app.NotifyIcon.Text = string.Format("{0} - {1}", "DDM", Framework.Common.CommonMethods.GetLocalizedText("lblInProgress", "Performing download…"));
            }
            else if (!this.mainWindowViewModel.MainModel.IsAutomaticDownload)
            {
                app.NotifyIcon.Icon = Properties.Resources.NDDM_Inactive;
                app.NotifyIcon.Text = string.Format("{0} - {1}", "DDM", Framework.Common.CommonMethods.GetLocalizedText("MessageInactive", "Inactive"));
            }
            else
            {
                app.NotifyIcon.Icon = Properties.Resources.NDDM_Active;
                app.NotifyIcon.Text = string.Format("{0} - {1}", "DDM", Framework.Common.CommonMethods.GetLocalizedText("MessageActive", "Active"));
            }
        }

        /// <summary>
        /// Copies the keyboard Caps Lock state into the model.
        /// </summary>
        private void WindowActivateKeyDown(object sender, EventArgs e)
        {
            this.mainWindowViewModel.MainModel.CapsLock = Console.CapsLock;
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Opens the EULA text in a modal dialog marked FromHyperLink. Handled stops the
            // hyperlink's own navigation.
            ModalDialog.GetInstance().ShowHandlerDialog(new View.Eula2(new EulaViewModel(this.mainWindowViewModel.MainModel) { FromHyperLink = true }, false), true);
            e.Handled = true;
        }

        /// <summary>
        /// screenName selects the dialog: "Cancel" and "ReInstall" use confirmation views with
        /// localized headers, and "Contract" shows DownloadContent. Any other name is only logged.
        /// downloadManager becomes null when it is not a DownloadManager.
        /// </summary>
        private void UpdateScreen(string productName, object downloadManager, string screenName)
        {
            Logger.LogManager.GetInstance().WriteLog(string.Format("Screen name: {0}, Product name: {1}", screenName, productName), Logger.LogLevelStates.Information);

            ConfirmationViewModel viewModel = new ConfirmationViewModel
            {
                ProductName = productName,
                ProductDownloader = downloadManager as DownloadManager,
                ScreenName = screenName,
                MainModel = this.mainWindowViewModel.MainModel,
            };

            if (screenName == "Cancel")
            {
                viewModel.Header = Framework.Common.CommonMethods.GetLocalizedText("lblCancel", "Cancel download");
                ModalDialog.GetInstance().ShowHandlerDialog(new View.CancelConfirmation(viewModel), true);
            }
            else if (screenName == "Contract")
            {
                ModalDialog.GetInstance().ShowHandlerDialog(new View.DownloadContent(this.mainWindowViewModel.MainModel, false));
            }
            else if (screenName == "ReInstall")
            {
                viewModel.Header = Framework.Common.CommonMethods.GetLocalizedText("lblReInstallSoftware", "Reinstall the software");
                ModalDialog.GetInstance().ShowHandlerDialog(new View.ReInstallConfirmation(viewModel), true);
            }
        }

        /// <summary>
        /// The first call after an unaccepted EULA marks it accepted and runs
        /// AutomaticPageNavigation. Selecting the Login view may reset the history, a completed
        /// download selects the landing page, and the tray icon is refreshed. Any exception is
        /// logged as Fatal and not rethrown.
        /// </summary>
        private void UpdateNavigation(string selectedTabName)
        {
            try
            {
                if (!Framework.Common.CommonMethods.Settings.EulaAccepted)
                {
                    Framework.Common.CommonMethods.Settings.EulaAccepted = true;
                    this.mainWindowViewModel.AutomaticPageNavigation();
                }

                this.mainWindowViewModel.NavigationScreenUpdate(selectedTabName);

                if (selectedTabName == this.mainWindowViewModel.MenuNavigator.MenuItems.Find(item => item.Tag == "Login").ViewModel)
                {
                    this.ResetDownloadHistory();
                }

                if (this.mainWindowViewModel.MainModel.IsDownloadCompleted)
                {
                    // A null selectedTabName falls back to the ViewModel of the currently selected
                    // tab.
                    this.SetLandingPage(selectedTabName ?? this.mainWindowViewModel.SelectedMenuItem.ViewModel);
                }

                this.ChangeIconOnStatus();
            }
            catch (Exception e)
            {
                Logger.LogManager.GetInstance().WriteLog("Update Navigation: " + e.Message, Logger.LogLevelStates.Fatal);
            }
        }

        /// <summary>
        /// Shows and activates the window on the UI thread, so static delegates can call it from
        /// any thread.
        /// </summary>
        private void PopUpDdm()
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                this.Show();
                this.Activate();
            }));
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void btnMaximize_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between maximized and normal. The tooltip names the action the button
            // performs next.
            this.WindowState = this.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            this.btnMaximize.ToolTip = this.WindowState == WindowState.Maximized ? Framework.Common.CommonMethods.GetLocalizedText("btnRestoreTooltip", "Restore") : Framework.Common.CommonMethods.GetLocalizedText("btnMaximizeTooltip", "Maximize");
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
