using System;
using System.Collections.ObjectModel;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;

namespace Ixdalin.Ddm.Dto
{
    /// <summary>
    /// The state that the DDM program's views share: connection, login, products, history and the
    /// callbacks into the main window.
    /// </summary>
    public class MainDto : BaseModel, IDisposable
    {
        private ObservableCollection<ProductInfoDto> products;
        private bool isInternetConnectionSuccess;
        private bool isLoginSuccess;
        private bool isDownloadInitialized;
        private bool isAutomaticDownload;
        private int noOfInstallableUpdates;
        private bool capsLock;

        public MainDto()
        {
            // The main window subscribes to both models right after the model is built.
            this.LoginModel = new LoginDto(this);
            this.InternetConnectionModel = new InternetConnectionDto(this);
            this.products = new ObservableCollection<ProductInfoDto>();
            this.isAutomaticDownload = CommonMethods.Settings != null && CommonMethods.Settings.IsAutomaticDownload;
        }

        /// <summary>
        /// Navigates to the tab whose MenuItem.ViewModel is the given name.
        /// </summary>
        public Action<string> DelegateUpdateNavigation { get; set; }

        /// <summary>
        /// Shows a confirmation screen ("Cancel", "Contract" or "ReInstall") for a product; the
        /// object is the download manager.
        /// </summary>
        public Action<string, object, string> DelegateUpdateScreen { get; set; }

        public Action DelegateChangeIconStatus { get; set; }

        public Action DelegateUpdateContractDetails { get; set; }

        public DownloadHistory History { get; set; }

        public ObservableCollection<ProductInfoDto> Products
        {
            get
            {
                return this.products;
            }

            set
            {
                this.products = value;
                this.OnPropertyChanged("Products");
            }
        }

        public LoginDto LoginModel { get; private set; }

        public InternetConnectionDto InternetConnectionModel { get; private set; }

        public bool IsInternetConnectionSuccess
        {
            get
            {
                return this.isInternetConnectionSuccess;
            }

            set
            {
                this.isInternetConnectionSuccess = value;
                this.OnPropertyChanged("IsInternetConnectionSuccess");
            }
        }

        public bool IsLoginSuccess
        {
            get
            {
                return this.isLoginSuccess;
            }

            set
            {
                this.isLoginSuccess = value;
                this.OnPropertyChanged("IsLoginSuccess");
            }
        }

        /// <summary>
        /// Set when a search and download run has ended.
        /// </summary>
        public bool IsDownloadCompleted { get; set; }

        /// <summary>
        /// Set while releases are being downloaded.
        /// </summary>
        public bool IsDownloadInitialized
        {
            get
            {
                return this.isDownloadInitialized;
            }

            set
            {
                this.isDownloadInitialized = value;
                this.OnPropertyChanged("IsDownloadInitialized");
            }
        }

        /// <summary>
        /// Whether updates are searched for and downloaded without the user.
        /// </summary>
        public bool IsAutomaticDownload
        {
            get
            {
                return this.isAutomaticDownload;
            }

            set
            {
                this.isAutomaticDownload = value;
                this.OnPropertyChanged("IsAutomaticDownload");
            }
        }

        /// <summary>
        /// The downloaded releases that are not installed yet.
        /// </summary>
        public int NoOfInstallableUpdates
        {
            get
            {
                return this.noOfInstallableUpdates;
            }

            set
            {
                this.noOfInstallableUpdates = value;
                this.OnPropertyChanged("NoOfInstallableUpdates");
            }
        }

        public bool CapsLock
        {
            get
            {
                return this.capsLock;
            }

            set
            {
                this.capsLock = value;
                this.OnPropertyChanged("CapsLock");
            }
        }

        /// <summary>
        /// Whether the Downloads tab was shown once.
        /// </summary>
        public bool OnLoad { get; set; }

        /// <summary>
        /// Set while a release is being installed.
        /// </summary>
        public bool Installing { get; set; }

        public bool InstallDialogVisible { get; set; }

        public CopytoExtDriveLocationDto CopytoExtDriveLocationModel { get; set; }

        /// <summary>
        /// Releases only transient state: the views dispose the shared model and keep using it,
        /// so this may run more than once and leaves the session intact.
        /// </summary>
        public void Dispose()
        {
            this.CopytoExtDriveLocationModel = null;
        }
    }
}
