using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Dto.BITSWrapper;
using Ixdalin.Ddm.Download;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Framework.Creator;
using Ixdalin.Ddm.Framework.DownloadWrapper;
using Ixdalin.Ddm.Framework.VersionReader;
using Ixdalin.Ddm.Logger;

namespace Ixdalin.Ddm.ViewModel.Ui
{
    /// <summary>
    /// The dialog of the downloaded releases that are not installed: install now or later.
    /// </summary>
    public class InstallableUpdatesViewModel : ModalDialogViewModel
    {
        /// <summary>
        /// The box's Visibility, kept as its number so that the class loads where WPF is missing.
        /// </summary>
        private int dontShowCheckBoxVisibility = (int)Visibility.Collapsed;

        public InstallableUpdatesViewModel(MainDto mainModel)
        {
            this.MainModel = mainModel;
            this.Products = new List<BitsJobWrapper>();
            this.BackButtonContent = CommonMethods.GetLocalizedText("btnInstallLater", "Later");
            this.NextButtonContent = CommonMethods.GetLocalizedText("btnInstallNow", "Install now");
        }

        public MainDto MainModel { get; private set; }

        /// <summary>
        /// The newest installable release of each product.
        /// </summary>
        public List<BitsJobWrapper> Products { get; private set; }

        /// <summary>
        /// The "don't show on start" box; shown only when the dialog opens on start.
        /// </summary>
        public Visibility DontShowCheckBoxVisibility
        {
            get { return (Visibility)this.dontShowCheckBoxVisibility; }
            set { this.SetProperty(ref this.dontShowCheckBoxVisibility, (int)value); }
        }

        /// <summary>
        /// Whether the dialog stays closed on start (Settings.DontShowInstallOnStart).
        /// </summary>
        public bool DontShowOnStart
        {
            get
            {
                return CommonMethods.Settings.DontShowInstallOnStart;
            }

            set
            {
                CommonMethods.Settings.DontShowInstallOnStart = value;
                CommonMethods.Settings.WriteSettings();
                this.OnPropertyChanged("DontShowOnStart");
            }
        }

        /// <summary>
        /// Fills Products with the newest release of each product that is downloaded and validated
        /// but not installed (or whose installation failed).
        /// </summary>
        public void GetProductList()
        {
            lock (DownloadManager.GetInstance().SyncRoot)
            {
                this.Products = this.MainModel.History.CompletedDownloads
                    .Where(DownloadManager.IsInstallable)
                    .GroupBy(item => item.ProductName)
                    .Select(group => group.OrderByDescending(item => new System.Version(item.ReleaseTag)).First())
                    .ToList();
            }

            this.OnPropertyChanged("Products");
        }

        /// <summary>
        /// Later: closes the dialog.
        /// </summary>
        protected override void Back()
        {
            this.MainModel.InstallDialogVisible = false;
            this.Close();
        }

        /// <summary>
        /// Install now: writes the installer parameters and sends the service the Install command.
        /// </summary>
        protected override void Next(object parameter)
        {
            LogManager.GetInstance().WriteLog(">> Install now", LogLevelStates.Information);
            var esiReleases = this.MainModel.History.CompletedDownloads.Where(item => item.ProductName == "ESI[tronic] 2.0").ToList<JobWrapper>();
            InstallerParameterCreator.WriteInstallerParameters(
                this.Products.Select(item => item.ProductName),
                CommonMethods.ContractIkey ?? string.Empty,
                CommonMethods.Settings.Language,
                CommonMethods.SmartiKey,
                ProductVersionReader.GetProductVersion("ESI[tronic] 2.0", esiReleases));
            if (CommonMethods.DdmServiceController != null)
            {
                CommonMethods.DdmServiceController.ExecuteCommand((int)DdmServiceCommand.Install);
            }

            this.MainModel.InstallDialogVisible = false;
            this.Close();
            LogManager.GetInstance().WriteLog("<< Install now", LogLevelStates.Information);
        }
    }
}
