using System;
using System.Diagnostics;
using System.Linq;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Download;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Logger;

namespace Ixdalin.Ddm.ViewModel.Ui
{
    /// <summary>
    /// The confirmations of the dialog: "Cancel" (a product's download), "ReInstall" (a product's
    /// installed release), "Contract" (a changed contract) and "ShowSuccessfulMessage" (a copy to a
    /// drive). The screens configure it by object initializers.
    /// </summary>
    public class ConfirmationViewModel : ModalDialogViewModel
    {
        public ConfirmationViewModel()
        {
            this.BackButtonContent = CommonMethods.GetLocalizedText("btnNo", "No");
            this.NextButtonContent = CommonMethods.GetLocalizedText("btnYes", "Yes");
        }

        /// <summary>
        /// "Cancel", "ReInstall", "Contract" or "ShowSuccessfulMessage".
        /// </summary>
        public string ScreenName { get; set; }

        /// <summary>
        /// The product whose download is cancelled or whose release is reinstalled.
        /// </summary>
        public string ProductName { get; set; }

        public DownloadManager ProductDownloader { get; set; }

        public MainDto MainModel { get; set; }

        /// <summary>
        /// The folder that the releases were copied to.
        /// </summary>
        public string UsbCopyPath { get; set; }

        /// <summary>
        /// A clone of the product whose contract changed.
        /// </summary>
        public ProductInfoDto ProductInfo { get; set; }

        /// <summary>
        /// The contract that was selected before the change; restored when the change is cancelled.
        /// </summary>
        public ContractDto PreviousContract { get; set; }

        /// <summary>
        /// Cancelling a contract change gives the product its previous contract back.
        /// </summary>
        protected override void Back()
        {
            if (this.ScreenName == "Contract" && this.ProductInfo != null)
            {
                var product = this.MainModel.Products.FirstOrDefault(item => item.Name == this.ProductInfo.Name);
                if (product != null)
                {
                    product.SelectedContract = this.PreviousContract;
                }
            }

            this.Close();
        }

        protected override void Next(object parameter)
        {
            LogManager.GetInstance().WriteLog(string.Format(">> Confirm {0} - {1}", this.ScreenName, this.ProductName), LogLevelStates.Debug);
            switch (this.ScreenName)
            {
                case "Cancel":
                    this.ProductDownloader?.CancelDownload(this.ProductName);
                    break;
                case "Contract":
                    this.KeepContract();
                    break;
                case "ShowSuccessfulMessage":
                    try
                    {
                        Process.Start("explorer.exe", "\"" + this.UsbCopyPath + "\"");
                    }
                    catch (Exception ex)
                    {
                        LogManager.GetInstance().WriteLog(string.Format("Opening {0} failed - {1}", this.UsbCopyPath, ex.Message), LogLevelStates.Error);
                    }

                    break;
            }

            // Closed before the reinstallation, which may open the installable updates dialog.
            this.Close();
            if (this.ScreenName == "ReInstall")
            {
                this.ReInstall();
            }

            LogManager.GetInstance().WriteLog("<< Confirm " + this.ScreenName, LogLevelStates.Debug);
        }

        /// <summary>
        /// Makes the product's newest installed release installable again: its history entry goes
        /// back to VerificationCompleted, the history is saved, and the installable updates are
        /// counted and offered.
        /// </summary>
        private void ReInstall()
        {
            var manager = this.ProductDownloader;
            lock (manager.SyncRoot)
            {
                var release = this.MainModel.History.CompletedDownloads
                    .Where(item => item.ProductName == this.ProductName && item.ReleaseState == ReleaseState.Installed)
                    .OrderByDescending(item => new Version(item.ReleaseTag)).FirstOrDefault();
                if (release == null)
                {
                    return;
                }

                release.ReleaseState = ReleaseState.VerificationCompleted;
                CommonMethods.SaveHistory(CommonMethods.Settings.DownloadHistoryFilePath, this.MainModel.History);
            }

            manager.UpdateNoOfInstallableUpdates();

            CommonMethods.DdmDelegates.DelegateShowInstallUpdates?.Invoke();
        }

        /// <summary>
        /// Keeps the new contract with the archives and languages chosen on the screen, and lets
        /// the main window refresh the contract details.
        /// </summary>
        private void KeepContract()
        {
            var product = this.ProductInfo == null ? null : this.MainModel.Products.FirstOrDefault(item => item.Name == this.ProductInfo.Name);
            if (product != null)
            {
                product.SelectedArchivals = this.ProductInfo.SelectedArchivals;
                product.LanguageCollection = this.ProductInfo.LanguageCollection;
            }

            this.MainModel.DelegateUpdateContractDetails?.Invoke();
        }
    }
}
