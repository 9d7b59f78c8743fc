namespace Ixdalin.Ddm.Ui.View
{
    using Ixdalin.Ddm.Contracts;
    using Ixdalin.Ddm.Dto;
    using Ixdalin.Ddm.Dto.BITSWrapper;
    using Ixdalin.Ddm.Dto.Service;
    using Ixdalin.Ddm.Framework.Common;
    using Ixdalin.Ddm.Framework.DownloadWrapper;
    using Ixdalin.Ddm.Logger;
    using Ixdalin.Ddm.ViewModel.Ui;
    using System;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for DownloadContent.xaml
    /// </summary>
    public partial class DownloadContent : UserControl
    {
        #region Private Members
        /// <summary>
        /// Main window model reference
        /// </summary>
        private readonly MainDto mainWindowModel;

        /// <summary>
        /// DownloadContentViewModel variable
        /// </summary>
        private DownloadContentViewModel downloadContentViewModel;

        /// <summary>
        /// Download cancellation token source
        /// </summary>
        private CancellationTokenSource tokenSource;

        #endregion
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DownloadContent" /> class
        /// </summary>
        /// <param name="mainModel">MainWindow model reference</param>
        public DownloadContent(MainDto mainModel)
        {
            this.InitializeComponent();

            this.mainWindowModel = mainModel;
            this.Initialize(true);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DownloadContent" /> class
        /// </summary>
        /// <param name="mainModel">MainWindow model reference</param>
        /// <param name="isFromContractsTab">Checks if the Download Content is from Contracts tab</param>
        public DownloadContent(MainDto mainModel, bool isFromContractsTab)
        {
            this.InitializeComponent();

            this.mainWindowModel = mainModel;
            this.Initialize(isFromContractsTab);
        }

        /// <summary>
        /// Initializes the DownloadContent
        /// </summary>
        /// <param name="isFromContractsTab">Checks if the Download Content is from Contracts tab</param>
        private void Initialize(bool isFromContractsTab)
        {
            this.tokenSource = new CancellationTokenSource();
            if (!isFromContractsTab)
            {
                // Outside the contracts tab, only the ESI[tronic] 2.0 contracts are shown. If that
                // product is absent, the view model stays null, and the handlers that check for
                // null return early.
                var esiProduct = this.mainWindowModel.Products.FirstOrDefault(item => "ESI[tronic] 2.0".Equals(item.Name, StringComparison.OrdinalIgnoreCase));
                if (esiProduct != null)
                {
                    var esiContracts = esiProduct.Contracts;
                    this.downloadContentViewModel = new DownloadContentViewModel((Application.Current as App).Contracts, esiContracts)
                    {
                        Token = this.tokenSource.Token,
                        IsFromContractsTab = false
                    };
                }
            }
            else
            {
                this.downloadContentViewModel = new DownloadContentViewModel((Application.Current as App).Contracts)
                {
                    Token = this.tokenSource.Token
                };
            }

            this.DataContext = this.downloadContentViewModel;

            this.Unloaded += this.DownloadContent_Unloaded;
        }
        #endregion

        #region Events

        /// <summary>
        /// Download content view unload event
        /// </summary>
        /// <param name="sender">event sender object</param>
        /// <param name="e">RoutedEventArgs variable</param>
        private void DownloadContent_Unloaded(object sender, RoutedEventArgs e)
        {
            // The main window is notified first so it can refresh contract details even if the
            // cleanup below fails.
            if (this.mainWindowModel.DelegateUpdateContractDetails != null)
            {
                this.mainWindowModel.DelegateUpdateContractDetails();
            }

            try
            {
                if (this.tokenSource != null)
                {
                    // Cancel throws ObjectDisposedException when the source was already
                    // disposed, as on a second Unloaded. That path is logged as a warning and
                    // never cancels twice.
                    this.tokenSource.Cancel();
                    this.tokenSource.Dispose();
                }
            }
            catch (ObjectDisposedException exception)
            {
                LogManager.GetInstance().WriteLog(string.Format("Download content unload cancellation token : {0}", exception.Message), LogLevelStates.Warning);
            }
            catch (Exception exception)
            {
                LogManager.GetInstance().WriteLog(string.Format("Download content unload cancellation token : {0}", exception.Message), LogLevelStates.Error);
            }

            try
            {
                // This uses the null-conditional form only implicitly: a null view model throws
                // here, the exception is logged, and the field is cleared anyway.
                this.downloadContentViewModel.Dispose();
            }
            catch (Exception exception)
            {
                LogManager.GetInstance().WriteLog(string.Format("Download content unload : {0}", exception.Message), LogLevelStates.Error);
            }
            finally
            {
                this.downloadContentViewModel = null;
            }
        }

        /// <summary>
        /// To Scroll the content properly while mouse wheel scrolling
        /// </summary>
        /// <param name="sender"> Represents the object of the event handler</param>
        /// <param name="e"> Represents the Mouse wheel event</param>
        private void scrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e != null)
            {
                // The wheel delta is divided by 3 so scrolling moves in smaller pixel steps. A
                // standard notch of 120 scrolls 40.
                this.scrollViewer.ScrollToVerticalOffset(this.scrollViewer.VerticalOffset - (e.Delta / 3));
            }
        }

        /// <summary>
        /// Method to enable updateIkey
        /// </summary>
        /// <param name="sender">The sender object</param>
        /// <param name="e">Selection changed event args</param>
        private void dgContracts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.downloadContentViewModel == null)
            {
                return;
            }

            var productDetail = this.GetProductDetail(e);

            if (productDetail == null)
            {
                return;
            }

            // All infotype "Select All Infotypes" selected
            if (productDetail.IsAllInfoType && e.AddedItems.Count > 0 && e.RemovedItems.Count == 0 && (e.Source as DataGrid).SelectedItems.Count == 1)
            {
                // Setting the first contract as SelectedContract and then adding every contract to
                // the grid's selection makes the grid show all rows as selected. The condition
                // only matches the first single selection, so the adds that follow, each of which
                // raises SelectionChanged again, have SelectedItems.Count greater than one and
                // fall through.
                productDetail.SelectedContract = productDetail.Contracts[0];
                productDetail.Contracts.ForEach(item => (e.Source as DataGrid).SelectedItems.Add(item));
            }

            // If selected contract is changed, then update packages are enabled 
            if (e.RemovedItems.Count > 0 && e.AddedItems.Count > 0 && this.downloadContentViewModel.IsFromContractsTab)
            {
                var addedItem = (ContractDto)e.AddedItems[0];
                if (addedItem == null)
                {
                    return;
                }

                var productName = addedItem.ContractedProduct.Name;
                LogManager.GetInstance().WriteLog(string.Format("Product - {0}, Contract - {1}, IKey - {2}", productName, addedItem.ContractId, addedItem.IKey), LogLevelStates.Debug);

                // This is the newest completed download of this product that depends on nothing
                // else. It is ordered by ReleaseTag, which is a string compare when the tag is
                // text. It stays null when nothing matches, and that skips the update-IKey logic
                // further down.
                var downloadedData = this.mainWindowModel.History.CompletedDownloads
                    .Where(item => item.ProductName == productName && (item.DependsOn == null || item.DependsOn.Count == 0))
                    .OrderByDescending(item => item.ReleaseTag).FirstOrDefault();

                // If all infotype not selected - Fix for 559296
                if (long.TryParse(addedItem.ContractId, out long id))
                {
                    // A numeric contract id of 0 is the all-infotype contract. A non-numeric id is
                    // never treated as all-infotype.
                    productDetail.IsAllInfoType = id == 0;
                }
                else
                {
                    productDetail.IsAllInfoType = false;
                }

                // Checking for all infotype
                if (productDetail.IsAllInfoType)
                {
                    productDetail.SelectedContract = productDetail.Contracts[0];
                    (e.Source as DataGrid).SelectedItems.Clear();
                    productDetail.Contracts.ForEach(item => (e.Source as DataGrid).SelectedItems.Add(item));
                }

                // This reads SelectedContract after the all-infotype branch may have replaced it
                // with Contracts[0]. The restriction therefore comes from the contract that is
                // finally selected.
                productDetail.DownloadRestricted = productDetail.SelectedContract.ContractedProduct.DownloadRestricted;

                if ("ESI[tronic] 2.0".Equals(productDetail.Name, StringComparison.OrdinalIgnoreCase))
                {
                    // Disable full release (selective) for restricted download files
                    if (productDetail.DownloadRestricted)
                    {
                        productDetail.IsFullRelease = false;
                    }

                    // Smart installation check
                    productDetail = this.SetSmartInstallation(productDetail);

                    // Select Archives for ESI
                    productDetail = this.GetArchivalsForEsi(productDetail);
                }

                // To restrict update IKEY for Instance 0 contract
                if (downloadedData != null && !string.IsNullOrEmpty(downloadedData.DownloadedPackages))
                {
                    productDetail.CanUpdateIkey = true;

                    // Count archival not in data, if count is > 0 then there are new archive.
                    var count = addedItem.ContractedProduct.Qualifiers.Where(item => !string.IsNullOrEmpty(item)).Count(item => !downloadedData.DownloadedPackages.ToUpper().Contains(item.ToUpper()));

                    if (count > 0)
                    {
                        productDetail.CanUpdateIkey = false;

                        // The dialog gets a clone of the product, so edits made in it do not touch
                        // productDetail directly. RemovedItems[0] is passed so the previous
                        // contract can be restored.
                        ModalDialog.GetInstance().ShowHandlerDialog(new ChangeContract(new ConfirmationViewModel()
                        {
                            ScreenName = "Contract",
                            MainModel = this.mainWindowModel,
                            ProductInfo = (ProductInfoDto)productDetail.Clone(),
                            PreviousContract = (ContractDto)e.RemovedItems[0],
                            BackButtonContent = CommonMethods.GetLocalizedText("btnCancel", "Cancel"),
                            NextButtonContent = CommonMethods.GetLocalizedText("btnOK", "OK"),
                        }), true);
                    }
                }
            }
            else if (!long.TryParse(productDetail.SelectedContract.ContractId, out long id) || id > 0)
            {
                productDetail.IsAllInfoType = false;
                if ("ESI[tronic] 2.0".Equals(productDetail.Name, StringComparison.OrdinalIgnoreCase))
                {
                    // Smart installation check
                    productDetail = this.SetSmartInstallation(productDetail);
                }
            }

            // To restrict Ikey in Search archive tab
            if ("ESI[tronic] 2.0".Equals(productDetail.Name, StringComparison.OrdinalIgnoreCase))
            {
                // Contract 0 (all-infotype) never overwrites the shared ContractIkey. Only a real
                // contract's IKey is published for the archive search.
                if (!long.TryParse(productDetail.SelectedContract.ContractId, out long id) || id > 0)
                {
                    CommonMethods.ContractIkey = productDetail.SelectedContract.IKey;
                }
            }
        }

        /// <summary>  
        /// Event method to assign the selected contract.
        /// </summary> 
        /// <param name="sender">The sender object</param>
        /// <param name="e">Selection changed event args</param>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            var productDetail = this.GetProductDetail(e);
            if (productDetail == null)
            {
                return;
            }

            if (productDetail.IsAllInfoType)
            {
                productDetail.SelectedContract = productDetail.Contracts[0];
            }
            else
            {
                // When no contract is selected, or the all-infotype contract is still selected,
                // this preselects the contract whose NepName matches this machine. Failing that,
                // it takes the first real contract at index 1. With a single contract, the
                // selection stays as it is.
                if (productDetail.SelectedContract == null || productDetail.SelectedContract.ContractId == productDetail.Contracts[0].ContractId)
                {
                    var productBasedOnMachine = productDetail.Contracts.FirstOrDefault(item => Environment.MachineName.Equals(item.NepName, StringComparison.OrdinalIgnoreCase));
                    if (productBasedOnMachine != null)
                    {
                        productDetail.SelectedContract = productBasedOnMachine;
                    }
                    else if (productDetail.Contracts.Count > 1)
                    {
                        productDetail.SelectedContract = productDetail.Contracts[1];
                    }
                }
                else
                {
                    if ("ESI[tronic] 2.0".Equals(productDetail.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        productDetail = this.GetArchivalsForEsi(productDetail);
                    }
                }
            }

            // SelectedContract can still be null here when no contract existed. The Unchecked
            // event is also routed here.
            LogManager.GetInstance().WriteLog(string.Format("All infotype checked? {0}, Product - {1}, Contrat - {2}", productDetail.IsAllInfoType, productDetail.Name, productDetail.SelectedContract?.ContractId), LogLevelStates.Debug);
        }

        /// <summary>
        /// Select the archives for esi
        /// </summary>
        /// <param name="productDetail">The product details dto</param>
        /// <returns>The updated product detail dto</returns>
        private ProductInfoDto GetArchivalsForEsi(ProductInfoDto productDetail)
        {
            // All archives are unchecked and disabled before SelectArchive runs, so none from the
            // previous contract stay selected. Only the ones returned for the new qualifiers are
            // set.
            productDetail.SelectedArchivals.ForEach(item =>
            {
                item.IsChecked = false;
                item.IsEnabled = false;
            });
            productDetail = new EsiContract(this.mainWindowModel).SelectArchive(productDetail, productDetail.SelectedContract.ContractedProduct.Qualifiers);
            return productDetail;
        }

        /// <summary>
        /// Get the product detail from the selection event
        /// </summary>
        /// <param name="e">The event arguments</param>
        /// <returns>The Product detail dto</returns>
        private ProductInfoDto GetProductDetail(RoutedEventArgs e)
        {
            ProductInfoDto productDetail = null;

            if (((FrameworkElement)e.Source).DataContext is ProductInfoDto dataRow)
            {
                var productName = dataRow.Name;
                // The product is looked up by name in the main model so that changes land on the
                // shared instance and not on the row's DataContext. It returns null when the
                // source has no ProductInfoDto or no product matches.
                productDetail = this.mainWindowModel.Products.FirstOrDefault(product => product.Name == productName);
            }

            return productDetail;
        }

        /// <summary>
        /// Event to restrict control + click selection
        /// </summary>
        /// <param name="sender">The sender object</param>
        /// <param name="e">The mouse button event args</param>
        private void dgContracts_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Ctrl+click is swallowed so the user cannot build a multi-selection by hand.
            // Multi-selection is only created in code for all-infotype.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                ////Ctrl key is being pressed
                e.Handled = true;
            }
        }

        /// <summary>
        /// To set the SMART installation capability
        /// </summary>
        /// <param name="productDetail">The product INFO dto</param>
        /// <returns>The updated product dto</returns>
        private ProductInfoDto SetSmartInstallation(ProductInfoDto productDetail)
        {
            // Smart installation check - Task number - 569132
            if (!productDetail.IsAllInfoType && !string.IsNullOrEmpty(productDetail.SelectedContract.SmartIKey))
            {
                // Smart installation is offered only when the smart key differs from the normal
                // key. Both keys are compared through GetHexValue rather than as raw strings. This
                // leaves HasSmartInfotype unchanged for all-infotype or when there is no smart
                // key.
                if (CommonMethods.GetHexValue(productDetail.SelectedContract.SmartIKey) == CommonMethods.GetHexValue(productDetail.SelectedContract.IKey))
                {
                    productDetail.HasSmartInfotype = false;
                }
                else
                {
                    productDetail.HasSmartInfotype = true;
                }
            }

            return productDetail;
        }
        #endregion
    }
}
