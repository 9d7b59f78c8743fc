using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Ddm.Contracts;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Download;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Logger;

namespace Ixdalin.Ddm.ViewModel.Ui
{
    /// <summary>
    /// The products and contracts of the customer (contracts tab), or the ESI[tronic] 2.0
    /// contracts (dialog), and the automatic download switch.
    /// </summary>
    public class DownloadContentViewModel : ModalDialogViewModel, IDisposable
    {
        private readonly ContractInfo contracts;

        private bool isFromContractsTab = true;

        /// <summary>
        /// The contracts tab: fetches the products and contracts off the UI thread.
        /// </summary>
        public DownloadContentViewModel(ContractInfo contracts)
        {
            this.contracts = contracts;
            this.MainModel = contracts.MainModel;
            this.MainModel.PropertyChanged += this.MainModel_PropertyChanged;
            this.FetchTask = Task.Run(() => this.FetchContracts());
        }

        /// <summary>
        /// The dialog of the ESI[tronic] 2.0 contracts.
        /// </summary>
        public DownloadContentViewModel(ContractInfo contracts, List<ContractDto> esiContracts)
        {
            this.contracts = contracts;
            this.MainModel = contracts.MainModel;
            this.EsiContracts = esiContracts;
            this.Header = CommonMethods.GetLocalizedText("lblSelectContractTitle", "Contract selection");
            this.BackButtonContent = CommonMethods.GetLocalizedText("btnOK", "OK");
        }

        public MainDto MainModel { get; private set; }

        public CancellationToken Token { get; set; }

        public bool IsFromContractsTab
        {
            get
            {
                return this.isFromContractsTab;
            }

            set
            {
                this.isFromContractsTab = value;
                this.OnPropertyChanged("IsFromContractsTab");
                this.OnPropertyChanged("Products");
            }
        }

        /// <summary>
        /// The customer's products (the instances of MainModel.Products); none outside the contracts tab.
        /// </summary>
        public ObservableCollection<ProductInfoDto> Products
        {
            get
            {
                return this.IsFromContractsTab ? this.MainModel.Products : null;
            }
        }

        /// <summary>
        /// The ESI[tronic] 2.0 contracts shown by the dialog.
        /// </summary>
        public List<ContractDto> EsiContracts { get; private set; }

        /// <summary>
        /// The fetch of the contracts started by the contracts tab.
        /// </summary>
        public Task FetchTask { get; private set; }

        /// <summary>
        /// Whether updates are searched for and downloaded without the user; kept in the settings.
        /// Switching it on starts a search and download, and the polling interval anew.
        /// </summary>
        public bool IsAutomaticDownload
        {
            get
            {
                return this.MainModel.IsAutomaticDownload;
            }

            set
            {
                LogManager.GetInstance().WriteLog("Automatic download - " + value, LogLevelStates.Information);
                this.MainModel.IsAutomaticDownload = value;
                CommonMethods.Settings.IsAutomaticDownload = value;
                CommonMethods.Settings.WriteSettings();
                this.OnPropertyChanged("IsAutomaticDownload");
                this.MainModel.DelegateChangeIconStatus?.Invoke();
                if (value)
                {
                    _ = DownloadManager.GetInstance().SearchAndDownloadUpdates();
                    // The next automatic search is one whole interval after this one.
                    CommonMethods.DdmDelegates.DelegateResetAutomaticSearchInterval?.Invoke();
                }
            }
        }

        public void Dispose()
        {
            this.MainModel.PropertyChanged -= this.MainModel_PropertyChanged;
        }

        private void FetchContracts()
        {
            LogManager.GetInstance().WriteLog(">> Fetch contracts", LogLevelStates.Debug);
            bool fetched = !this.Token.IsCancellationRequested && this.contracts.GetContracts();
            LogManager.GetInstance().WriteLog("<< Fetch contracts - " + fetched, LogLevelStates.Debug);
        }

        private void MainModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Products")
            {
                this.OnPropertyChanged("Products");
            }
        }
    }
}
