/*
 * Lets the user pick a folder on an external drive for the downloaded jobs and hands the jobs and
 * a cancellation token to its view model. The view model reports back through a delegate that is
 * wired on load. The "back" event disposes the view model and reopens the job selection screen
 * with the same jobs. Any other event shows a success message, but only when a USB path has been
 * stored. Unloading cancels the token so that a running copy can stop.
 */
namespace Ixdalin.Ddm.Ui.View
{
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using Ixdalin.Ddm.Dto;
    using Ixdalin.Ddm.Framework.Common;
    using Ixdalin.Ddm.Logger;
    using ViewModel = Ixdalin.Ddm.ViewModel.Ui;

    /// <summary>
    /// Interaction logic for CopytoExtDrivelocation.xaml.
    /// </summary>
    public partial class CopyToExtDriveLocation : UserControl
    {
        /// <summary>
        /// Reference to mainWindowModel.
        /// </summary>
        private readonly MainDto mainWindowModel;

        /// <summary>
        /// Stops a running copy; cancelled and disposed when the view unloads.
        /// </summary>
        private readonly CancellationTokenSource tokenSource = new CancellationTokenSource();

        /// <summary>
        /// Variable to hold jobToCopy.
        /// </summary>
        private readonly List<DownloadedJobs> jobToCopy;

        /// <summary>
        /// Reference to ViewModel.
        /// </summary>
        private ViewModel.CopyToExtDriveLocationViewModel copytoExtDriveLocationVM;

        /// <summary>
        /// Initializes a new instance of the <see cref="CopyToExtDriveLocation" /> class.
        /// </summary>
        /// <param name="mainDto">Reference to common data that is used for model to view and view to model data binding.</param>
        /// <param name="downloadedJobs">Variable holds the list of downloadedJob.</param>
        public CopyToExtDriveLocation(MainDto mainDto, List<DownloadedJobs> downloadedJobs)
        {
            this.InitializeComponent();
            this.mainWindowModel = mainDto;
            // A fresh location model replaces whatever an earlier visit stored there.
            // DelegateCallMessageDialog later reads ExternalUsbPath from this object.
            this.mainWindowModel.CopytoExtDriveLocationModel = new CopytoExtDriveLocationDto();
            this.jobToCopy = downloadedJobs;
            // downloadedJobs must hold at least one job, because the product name is taken from
            // its first entry and an empty list throws here. The token lets the unload handler
            // stop work that the view model is running.
            this.copytoExtDriveLocationVM = new ViewModel.CopyToExtDriveLocationViewModel(mainDto)
            {
                PackagesForCopy = downloadedJobs,
                ProductName = downloadedJobs[0].ProductName,
                Token = this.tokenSource.Token,
            };

            this.DataContext = this.copytoExtDriveLocationVM;
            this.Loaded += (sender, e) =>
            {
                // This routes view model events to DelegateCallMessageDialog, which uses the event
                // name to choose the next dialog.
                this.copytoExtDriveLocationVM.DelegateCallMessageDialog = new ViewModel.CopyToExtDriveLocationViewModel.CallMessageDialog(this.DelegateCallMessageDialog);
            };
            this.Unloaded += (sender, e) =>
            {
                // Cancel runs before Dispose so that holders of the token observe the request.
                // Both calls are skipped once cancellation has already been requested.
                if (!this.tokenSource.IsCancellationRequested)
                {
                    this.tokenSource.Cancel();
                    this.tokenSource.Dispose();
                }
            };
        }

        private void DelegateCallMessageDialog(string eventName)
        {
            LogManager.GetInstance().WriteLog(string.Format("Call message dialog for event - {0}", eventName), LogLevelStates.Debug);
            // For example, "back" disposes and drops the view model and then opens CopyToExtDrive
            // with the same job list so the user can change the selection. Any other name reaches
            // the success branch, which does nothing when the stored path is null or empty.
            if (eventName == "back")
            {
                this.copytoExtDriveLocationVM.Dispose();
                this.copytoExtDriveLocationVM = null;
                ModalDialog.GetInstance().ShowHandlerDialog(new CopyToExtDrive(this.mainWindowModel, this.jobToCopy));
            }
            else if (!string.IsNullOrEmpty(this.mainWindowModel.CopytoExtDriveLocationModel.ExternalUsbPath))
            {
                // The success screen points at a folder named after the product inside the chosen
                // path, so E:\Backup with product X gives E:\Backup\X.
                string usbProductPath = Path.Combine(this.mainWindowModel.CopytoExtDriveLocationModel.ExternalUsbPath, this.copytoExtDriveLocationVM.ProductName);
                ViewModel.ConfirmationViewModel confirmationViewModel = new ViewModel.ConfirmationViewModel()
                {
                    ScreenName = "ShowSuccessfulMessage",
                    UsbCopyPath = usbProductPath,
                    Header = this.copytoExtDriveLocationVM.Header,
                    BackButtonContent = CommonMethods.GetLocalizedText("btnOK", "OK"),
                    NextButtonContent = CommonMethods.GetLocalizedText("btnOpenFolder", "Open folder"),
                };

                ModalDialog.GetInstance().ShowHandlerDialog(new ShowSuccessfulMessage(confirmationViewModel));
            }
        }

        /// <summary>
        /// Browses for the folder on the external drive.
        /// </summary>
        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // The folder dialog is disposed when the block exits. Closing the dialog without OK
            // leaves the current path unchanged.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.copytoExtDriveLocationVM.ExternalUsbPath = dialog.SelectedPath;
                }
            }
        }
    }
}
