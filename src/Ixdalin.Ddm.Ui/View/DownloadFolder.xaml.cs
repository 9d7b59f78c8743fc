namespace Ixdalin.Ddm.Ui.View
{
    using Ixdalin.Ddm.Dto;
    using Ixdalin.Ddm.ViewModel.Ui;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for DownloadFolder.xaml
    /// </summary>
    public partial class DownloadFolder : UserControl
    {
        #region private variables

        /// <summary>
        /// DownloadFolderViewModel variable
        /// </summary>
        private readonly DownloadFolderViewModel downloadFolderViewModel;
        #endregion private variables

        #region constructors 

        /// <summary>
        /// Initializes a new instance of the DownloadFolder class
        /// </summary>
        /// <param name="mainModel">Data transfer object from main window</param>
        public DownloadFolder(MainDto mainModel)
        {
            this.InitializeComponent();
            // The view model is built from the shared main model, so folder and drive details
            // reflect the main window's state.
            this.downloadFolderViewModel = new DownloadFolderViewModel(mainModel);
            this.DataContext = this.downloadFolderViewModel;
        }
        #endregion

        #region events

        /// <summary>
        /// Event to cleanup disk
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        private void btnCleanUpDisk_Click(object sender, RoutedEventArgs e)
        {
            // This assumes ShowHandlerDialog returns once the dialog closes. Drive details are
            // re-read afterwards so that freed space shows up.
            ModalDialog.GetInstance().ShowHandlerDialog(new DeleteRelease(this.downloadFolderViewModel.MainModel));
            this.downloadFolderViewModel.AssignDriveDetails();
        }

        /// <summary>
        /// Event to choose another download folder
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        private void btndownloadcontent_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = this.downloadFolderViewModel.DownloadFolderPath })
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.downloadFolderViewModel.DownloadFolderPath = dialog.SelectedPath;
                }
            }
        }
        #endregion
    }
}
