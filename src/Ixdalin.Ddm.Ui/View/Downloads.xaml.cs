/*
 * Hosts the downloads screen. It builds a DownloadsViewModel as DataContext and hands it a
 * cancellation token owned here, then opens modal dialogs for the view model and for other code.
 * Construction runs Initialize, which may show the installable-updates dialog on first load. It
 * then publishes ShowInstallUpdatesDialog through a shared delegate so the dialog can be raised
 * later. The MainDto flags OnLoad, Installing and InstallDialogVisible are state shared with the
 * rest of the app, and they decide when that dialog appears. Unloading cancels and disposes the
 * token, closes the shared BitsController while a polling task exists, then disposes and clears
 * the view model.
 */
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Logger;
using Ixdalin.Ddm.ViewModel.Ui;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Ixdalin.Ddm.Ui.View
{
    /// <summary>
    /// Interaction logic for Downloads.xaml
    /// </summary>
    public partial class Downloads : UserControl
    {
        /// <summary>
        /// Shared application state whose flags are read and set here to decide whether and how the
        /// install dialog is shown.
        /// </summary>
        private MainDto mainWindowModel;
        /// <summary>
        /// Set in Initialize and nulled on unload; ShowInstallUpdatesDialog treats null as an
        /// unloaded control and does nothing.
        /// </summary>
        private DownloadsViewModel downloadsVm;
        /// <summary>
        /// Its token goes to the view model, so cancelling it on unload stops the view model's
        /// token-aware work.
        /// </summary>
        private CancellationTokenSource tokenSource;

        public Downloads(MainDto mainDto)
        {
            InitializeComponent();

            // Clamps both lists to the screen width minus 100 units, but only when the active
            // list's minimum is wider than that; e.g. on a 1366-wide screen with MinWidth 1400,
            // both lists get 1266.
            if (lstActiveDownloads.MinWidth > SystemParameters.PrimaryScreenWidth - 100d)
            {
                lstActiveDownloads.MinWidth = SystemParameters.PrimaryScreenWidth - 100d;
                lstDownloaded.MinWidth = SystemParameters.PrimaryScreenWidth - 100d;
            }

            mainWindowModel = mainDto;
            tokenSource = new CancellationTokenSource();
            // Must follow the mainWindowModel assignment, because Initialize reads its flags.
            Initialize();
            // Registered after Initialize, so the first-load prompt comes from Initialize itself
            // and only later requests arrive through this delegate.
            CommonMethods.DdmDelegates.DelegateShowInstallUpdates = ShowInstallUpdatesDialog;
            this.Unloaded += Downloads_Unloaded;
        }

        /// <summary>
        /// Unloads the User control.
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">RoutedEvent arguments.</param>
        private void Downloads_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (tokenSource != null)
                {
                    // Cancel after Dispose throws ObjectDisposedException, which the first catch
                    // logs as a warning.
                    tokenSource.Cancel();
                    if (CommonMethods.ServicePollingTask != null && CommonMethods.BitsController != null)
                    {
                        CommonMethods.BitsController.Close();
                    }

                    tokenSource.Dispose();
                }
            }
            catch (ObjectDisposedException ode)
            {
                LogManager.GetInstance().WriteLog(string.Format("Downloads unload cancellation token: {0}", ode.Message), LogLevelStates.Warning);
            }
            catch (Exception ex)
            {
                LogManager.GetInstance().WriteLog(string.Format("Downloads unload: {0}", ex.Message), LogLevelStates.Error);
            }

            try
            {
                // Kept in its own try so that a token or controller error above does not skip
                // disposing the view model.
                downloadsVm.Dispose();
            }
            catch (Exception ex)
            {
                LogManager.GetInstance().WriteLog(string.Format("Downloads unload dispose: {0}", ex.Message), LogLevelStates.Error);
            }

            // Clearing the field turns any later call through the shared install-dialog delegate
            // into a no-op.
            downloadsVm = null;
        }

        /// <summary>
        /// Initialize the screen layout and controls.
        /// </summary>
        private void Initialize()
        {
            try
            {
                // The constructor already creates a source; this branch only covers a call when
                // the field holds none.
                if (tokenSource == null)
                {
                    tokenSource = new CancellationTokenSource();
                }

                downloadsVm = new DownloadsViewModel(tokenSource.Token, ((App)Application.Current).ProductDownloadManager, ((App)Application.Current).Contracts);
                DataContext = downloadsVm;

                // The startup prompt appears only while OnLoad is still false, the user has not
                // turned it off in settings, and the download was not started automatically;
                // OnLoad is set right after, so later Downloads instances skip it.
                if (!mainWindowModel.OnLoad && !CommonMethods.Settings.DontShowInstallOnStart && !mainWindowModel.IsAutomaticDownload)
                {
                    ShowInstallUpdatesDialog();
                }

                mainWindowModel.OnLoad = true;
                // The view model calls this back with a product name to open the copy-to-drive
                // dialog.
                downloadsVm.DelegateCopyToUsb = CallCopyToUsb;
            }
            catch (Exception ex)
            {
                LogManager.GetInstance().WriteLog(string.Format("Downloads initialize event: {0}", ex.Message), LogLevelStates.Error);
            }
        }

        /// <summary>
        /// Call copy to usb screen.
        /// </summary>
        /// <param name="productName">Name of the product.</param>
        private void CallCopyToUsb(string productName)
        {
            CopyToExtDrive copyToExtDrive = new CopyToExtDrive(mainWindowModel, productName);
            ModalDialog.GetInstance().ShowHandlerDialog(copyToExtDrive);
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Moves by a third of the wheel delta; one standard notch of 120 moves 40 units, and a
            // positive (upward) delta lowers the offset.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - (e.Delta / 3));
        }

        /// <summary>
        /// Shows install updates dialog.
        /// </summary>
        private void ShowInstallUpdatesDialog()
        {
            // Three guards: no install in progress, no install dialog already open, and the
            // control not unloaded (downloadsVm still set).
            if (!mainWindowModel.Installing)
            {
                if (!mainWindowModel.InstallDialogVisible)
                {
                    if (downloadsVm != null)
                    {
                        LogManager.GetInstance().WriteLog(">> Show install updates dialog", LogLevelStates.Information);
                        InstallableUpdatesViewModel installableUpdatesViewModel = new InstallableUpdatesViewModel(mainWindowModel);
                        installableUpdatesViewModel.GetProductList();
                        // When reached from Initialize on first load, OnLoad is still false, so
                        // the "don't show" check box appears only on that startup prompt.
                        if (!mainWindowModel.OnLoad)
                        {
                            installableUpdatesViewModel.DontShowCheckBoxVisibility = Visibility.Visible;
                        }

                        installableUpdatesViewModel.Header = CommonMethods.GetLocalizedText("lblInstallableUpdate", "Installable updates");
                        // With no installable product nothing is shown and InstallDialogVisible
                        // stays false, so the next call checks again.
                        if (installableUpdatesViewModel.Products.Count > 0)
                        {
                            // Set before the dialog opens so further requests are turned away by
                            // the guard above.
                            mainWindowModel.InstallDialogVisible = true;
                            LogManager.GetInstance().WriteLog("DDM is popped up as installable updates are available", LogLevelStates.Functional);
                            if (CommonMethods.DdmDelegates.DelegateShowDdmUi != null)
                            {
                                CommonMethods.DdmDelegates.DelegateShowDdmUi();
                            }

                            // Invoke runs the dialog creation synchronously on the UI thread,
                            // which lets callers reach this method from another thread.
                            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                            {
                                InstallableUpdates installableUpdates = new InstallableUpdates(installableUpdatesViewModel);
                                ModalDialog.GetInstance().ShowHandlerDialog(installableUpdates, true);
                            }));
                        }

                        // The logged flag shows whether a dialog is open, whether this call or an
                        // earlier one opened it.
                        LogManager.GetInstance().WriteLog(string.Format("<< Show install updates dialog - {0}", mainWindowModel.InstallDialogVisible), LogLevelStates.Information);
                    }
                }
            }
        }
    }
}
