namespace Ixdalin.Ddm.Ui.View
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Ixdalin.Ddm.Dto;
    using Ixdalin.Ddm.Logger;
    using ViewModel = Ixdalin.Ddm.ViewModel.Ui;

    /// <summary>
    /// Interaction logic for CopytoExtDrive.xaml.
    /// </summary>
    public partial class CopyToExtDrive : UserControl
    {
        private ViewModel.CopyToExtDriveViewModel copytoExtDriveVM;
        private MainDto mainWindowModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="CopyToExtDrive" /> class.
        /// </summary>
        /// <param name="mainDto">Reference to common data that is used for model to view and view to model.</param>
        /// <param name="productSelected">Name of product selected by user on previous screen.</param>
        public CopyToExtDrive(MainDto mainDto, string productSelected)
        {
            this.InitializeComponent();
            this.mainWindowModel = mainDto;
            // Both constructors wire the same continue delegate and unload handler; they differ
            // only in how the view model is seeded.
            this.copytoExtDriveVM = new ViewModel.CopyToExtDriveViewModel(mainDto, productSelected);
            this.DataContext = this.copytoExtDriveVM;
            this.copytoExtDriveVM.DelegateContinue = new ViewModel.CopyToExtDriveViewModel.Continue(this.Continue);
            this.Unloaded += new RoutedEventHandler(this.CopytoExtDrive_Unloaded);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CopyToExtDrive"/> class.
        /// </summary>
        /// <param name="mainDto">Variable holds mainDto.</param>
        /// <param name="downloadedJobList">Variable to hold list of downloaded job.</param>
        public CopyToExtDrive(MainDto mainDto, List<DownloadedJobs> downloadedJobList)
        {
            this.InitializeComponent();
            this.mainWindowModel = mainDto;
            this.copytoExtDriveVM = new ViewModel.CopyToExtDriveViewModel(mainDto, downloadedJobList);
            this.DataContext = this.copytoExtDriveVM;
            this.copytoExtDriveVM.DelegateContinue = new ViewModel.CopyToExtDriveViewModel.Continue(this.Continue);
            this.Unloaded += new RoutedEventHandler(this.CopytoExtDrive_Unloaded);
        }

        /// <summary>
        /// Disposes the view model; a failure is logged. The shared main model stays in use by the
        /// next step and the rest of the program, so it is only let go. Both fields are nulled
        /// even when disposal throws.
        /// </summary>
        private void CopytoExtDrive_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                this.copytoExtDriveVM.Dispose();
            }
            catch (Exception exception)
            {
                LogManager.GetInstance().WriteLog(string.Format("Copy to external drive unload : {0}", exception.Message), LogLevelStates.Error);
            }
            finally
            {
                this.copytoExtDriveVM = null;
            }

            this.mainWindowModel = null;
        }

        /// <summary>
        /// Opens the drive location step with the jobs chosen here and the same main model.
        /// </summary>
        private void Continue()
        {
            ModalDialog.GetInstance().ShowHandlerDialog(new CopyToExtDriveLocation(this.mainWindowModel, this.copytoExtDriveVM.DownloadedJobList));
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Scrolls the outer viewer itself so the wheel still moves the page while the grid
            // holds focus. Delta is divided by three, so one standard notch of 120 moves 40 units.
            this.scrollViewer.ScrollToVerticalOffset(this.scrollViewer.VerticalOffset - (e.Delta / 3));
        }

        /// <summary>
        /// Skips the update once the view has unloaded and the view model has been released.
        /// </summary>
        private void Dg_PackageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.copytoExtDriveVM != null)
            {
                this.copytoExtDriveVM.ModifyIsCheckedData(((DataGrid)sender).SelectedValue, "SelectionChanged");
            }
        }
    }
}
