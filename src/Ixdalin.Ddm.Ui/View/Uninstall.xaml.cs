/*
 * Runs the uninstall cleanup for pending downloads. The constructor loads settings and the saved
 * download history. Once the window has loaded, a background task enumerates BITS jobs. For each
 * history entry whose job still exists, it cancels that job, deletes the entry's temporary files
 * and removes the entry from the history. It then saves the history, and a continuation closes the
 * window and logs the end.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Dto.BITSWrapper;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Logger;

namespace Ixdalin.Ddm.Ui.View
{
    public partial class Uninstall
    {
        /// <summary>
        /// Stays null if InitializeBitsManager fails, which makes the Loaded work skip all cleanup.
        /// </summary>
        private SharpBits.Base.BitsManager downloadManager;
        private readonly DownloadHistory history;

        public Uninstall()
        {
            LogManager.GetInstance().WriteLog(">> Uninstall DDM", LogLevelStates.Information);
            this.InitializeComponent();
            CommonMethods.Initialize();
            CommonMethods.Settings.ReadSettings();
            // A null result here also makes the Loaded handler skip cleanup and saving.
            this.history = CommonMethods.Deserialize<DownloadHistory>(CommonMethods.Settings.DownloadHistoryFilePath);

            this.Loaded += this.Uninstall_Loaded;
        }
        private void Uninstall_Loaded(object sender, RoutedEventArgs e)
        {
            // Task.Run keeps BITS enumeration and file deletion off the UI thread.
            var task = Task.Run(() =>
            {
                this.InitializeBitsManager();
                if (this.history != null && this.downloadManager != null && this.downloadManager.Jobs != null)
                {
                    this.RemovePendingDownloads();
                    CommonMethods.SaveHistory(CommonMethods.Settings.DownloadHistoryFilePath, this.history);
                }
            });

            // OnCompleted resumes on the captured WPF dispatcher context, so Close runs on the UI
            // thread. It runs whether the task succeeded or faulted.
            task.GetAwaiter().OnCompleted(() =>
            {
                this.Close();
                LogManager.GetInstance().WriteLog("<< Uninstall DDM", LogLevelStates.Information);
            });
        }

        private void InitializeBitsManager()
        {
            try
            {
                LogManager.GetInstance().WriteLog("Initialize BITS jobs", LogLevelStates.Information);
                this.downloadManager = new SharpBits.Base.BitsManager();
                // EnumJobs fills Jobs, which is looked up below by job id.
                this.downloadManager.EnumJobs();
            }
            catch (Exception ex)
            {
                LogManager.GetInstance().WriteLog($"Error in uninstall: {ex.Message}", LogLevelStates.Error);
                // downloadManager stays null and later cleanup is skipped; the continuation closes
                // the window on the UI thread.
            }
        }

        private void RemovePendingDownloads()
        {
            // The loop walks cloned copies, so entries can be removed from CompletedDownloads
            // without changing the collection being enumerated.
            var originalHistory = new ObservableCollection<BitsJobWrapper>();
            this.history.CompletedDownloads.ToList().ForEach(download =>
            {
                originalHistory.Add((BitsJobWrapper)download.Clone());
            });
        
            foreach (var download in originalHistory)
            {
                // Only entries whose BITS job still exists are handled; entries without a live job
                // stay in the history.
                if (this.downloadManager.Jobs.ContainsKey(download.JobId))
                {
                    LogManager.GetInstance().WriteLog($"Removed pending download: {download.ProductName}-{download.FileName}-{download.ReleaseTag}", LogLevelStates.Information);
                    try
                    {
                        // The steps run in order; if one throws, the rest and the file removal are
                        // skipped, but the entry is still dropped from history below.
                        this.downloadManager.Jobs[download.JobId].TakeOwnership();
                        this.downloadManager.Jobs[download.JobId].Complete();
                        this.downloadManager.Jobs[download.JobId].Cancel();
                        // The folder is destination\product\release, e.g. D:\Downloads plus Foo
                        // and 1.2 gives D:\Downloads\Foo\1.2.
                        CommonMethods.RemoveTemporaryFiles(Path.Combine(download.DownloadDestination, download.ProductName, download.ReleaseTag));
                    }
                    catch (Exception ex)
                    {
                        LogManager.GetInstance().WriteLog($"Error in taking ownership for: {download.JobId} - {ex.Message}", LogLevelStates.Error);
                    }

                    // Matching is by JobId because the clones are separate instances from the
                    // history items. Only the first matching entry is removed.
                    if (this.history.CompletedDownloads.Count(item => item.JobId == download.JobId) > 0)
                    {
                        this.history.CompletedDownloads.Remove(this.history.CompletedDownloads.First(item => item.JobId == download.JobId));
                    }
                }
            }
        }
    }
}
