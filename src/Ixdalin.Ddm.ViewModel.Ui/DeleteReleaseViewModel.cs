using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixdalin.Ddm.Download;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Logger;

namespace Ixdalin.Ddm.ViewModel.Ui
{
    /// <summary>
    /// The clean-up of the download folder: the chosen releases' folders and history entries are deleted.
    /// </summary>
    public class DeleteReleaseViewModel : ModalDialogViewModel, IDisposable
    {
        public DeleteReleaseViewModel(MainDto mainModel)
        {
            this.MainModel = mainModel;
            lock (DownloadManager.GetInstance().SyncRoot)
            {
                // Releases being downloaded can't be deleted.
                this.ReleaseList = mainModel.History.CompletedDownloads
                    .Where(item => item.ReleaseState != ReleaseState.Downloading)
                    .Select(item => new DownloadedJobs { ProductName = item.ProductName, ReleaseTag = item.ReleaseTag, DownloadDestination = item.DownloadDestination })
                    .ToList();
            }

            this.Header = CommonMethods.GetLocalizedText("btnCleanUpDisk", "Clean up disk");
            this.BackButtonContent = CommonMethods.GetLocalizedText("btnCancel", "Cancel");
            this.NextButtonContent = CommonMethods.GetLocalizedText("btnDelete", "Delete");
        }

        public MainDto MainModel { get; private set; }

        /// <summary>
        /// The releases of the download history; those with IsChecked are deleted.
        /// </summary>
        public List<DownloadedJobs> ReleaseList { get; private set; }

        /// <summary>
        /// A row chosen in the grid toggles its release's choice.
        /// </summary>
        public void ModifyIsCheckedData(object selectedValue, string eventName)
        {
            CopyToExtDriveViewModel.ToggleChecked(selectedValue);
        }

        public void Dispose()
        {
            this.ReleaseList = null;
        }

        /// <summary>
        /// Delete: removes the chosen releases' folders and history entries, saves the history,
        /// refreshes the badge and the drive figures and closes.
        /// </summary>
        protected override void Next(object parameter)
        {
            var chosen = this.ReleaseList.Where(item => item.IsChecked).ToList();
            LogManager.GetInstance().WriteLog(">> Delete releases - " + chosen.Count, LogLevelStates.Information);
            var manager = DownloadManager.GetInstance();
            lock (manager.SyncRoot)
            {
                foreach (var release in chosen)
                {
                    string folder = Path.Combine(release.DownloadDestination, release.ProductName, release.ReleaseTag);
                    try
                    {
                        if (Directory.Exists(folder))
                        {
                            Directory.Delete(folder, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A file in use keeps the release and its entry.
                        LogManager.GetInstance().WriteLog(string.Format("Deleting {0} failed - {1}", folder, ex.Message), LogLevelStates.Error);
                        continue;
                    }

                    foreach (var entry in this.MainModel.History.CompletedDownloads.Where(item => item.ProductName == release.ProductName && item.ReleaseTag == release.ReleaseTag && item.ReleaseState != ReleaseState.Downloading).ToList())
                    {
                        this.MainModel.History.CompletedDownloads.Remove(entry);
                    }
                }

                CommonMethods.SaveHistory(CommonMethods.Settings.DownloadHistoryFilePath, this.MainModel.History);
            }

            manager.UpdateNoOfInstallableUpdates();

            CommonMethods.DdmDelegates.DelegateUpdateDriveDetails?.Invoke();
            this.Close();
            LogManager.GetInstance().WriteLog("<< Delete releases", LogLevelStates.Information);
        }
    }
}
