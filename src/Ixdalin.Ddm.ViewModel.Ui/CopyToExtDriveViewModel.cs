using System;
using System.Collections.Generic;
using System.Linq;
using Ixdalin.Ddm.Download;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;

namespace Ixdalin.Ddm.ViewModel.Ui
{
    /// <summary>
    /// The first step of the copy to an external drive: the choice of a product's downloaded releases.
    /// </summary>
    public class CopyToExtDriveViewModel : ModalDialogViewModel, IDisposable
    {
        /// <summary>
        /// The product's downloaded (validated) releases, none chosen yet.
        /// </summary>
        public CopyToExtDriveViewModel(MainDto mainDto, string productSelected)
            : this(mainDto, ReadDownloadedJobs(mainDto, productSelected))
        {
        }

        /// <summary>
        /// The releases and choices handed back by the drive step.
        /// </summary>
        public CopyToExtDriveViewModel(MainDto mainDto, List<DownloadedJobs> downloadedJobList)
        {
            this.MainModel = mainDto;
            this.DownloadedJobList = downloadedJobList;
            this.Header = CommonMethods.GetLocalizedText("lblCopyDriveHeader", "Copy to external drive");
            this.BackButtonContent = CommonMethods.GetLocalizedText("btnCancel", "Cancel");
            this.NextButtonContent = CommonMethods.GetLocalizedText("btnContinue", "Continue");
        }

        /// <summary>
        /// Opens the drive step.
        /// </summary>
        public delegate void Continue();

        public MainDto MainModel { get; private set; }

        public Continue DelegateContinue { get; set; }

        /// <summary>
        /// The releases with the user's choice; handed on whole to the drive step.
        /// </summary>
        public List<DownloadedJobs> DownloadedJobList { get; private set; }

        /// <summary>
        /// A row chosen in the grid toggles its release's choice.
        /// </summary>
        public void ModifyIsCheckedData(object selectedValue, string eventName)
        {
            ToggleChecked(selectedValue);
        }

        /// <summary>
        /// Leaves DownloadedJobList alone: the drive step holds it.
        /// </summary>
        public void Dispose()
        {
            this.DelegateContinue = null;
        }

        /// <summary>
        /// Toggles the choice of a DownloadedJobs row; other values are ignored.
        /// </summary>
        internal static void ToggleChecked(object selectedValue)
        {
            if (selectedValue is DownloadedJobs job)
            {
                job.IsChecked = !job.IsChecked;
            }
        }

        /// <summary>
        /// Continue goes on to the drive step once a release is chosen.
        /// </summary>
        protected override void Next(object parameter)
        {
            if (this.DownloadedJobList.Any(item => item.IsChecked))
            {
                this.DelegateContinue?.Invoke();
            }
        }

        private static List<DownloadedJobs> ReadDownloadedJobs(MainDto mainDto, string productSelected)
        {
            lock (DownloadManager.GetInstance().SyncRoot)
            {
                return mainDto.History.CompletedDownloads
                    .Where(item => item.ProductName == productSelected && item.ReleaseState >= ReleaseState.VerificationCompleted)
                    .Select(item => new DownloadedJobs { ProductName = item.ProductName, ReleaseTag = item.ReleaseTag, DownloadDestination = item.DownloadDestination })
                    .ToList();
            }
        }
    }
}
