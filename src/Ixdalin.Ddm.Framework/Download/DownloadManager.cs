using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Dto.BITSWrapper;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Framework.DownloadWrapper;
using Ixdalin.Ddm.Logger;
using SharpBits.Base;

namespace Ixdalin.Ddm.Download
{
    /// <summary>
    /// Finds the new releases of the selected products on the DDM server and downloads them through
    /// BITS into the download folder, one job a release, and records them in the download history.
    /// </summary>
    public class DownloadManager : BaseCore
    {
        private static readonly object InstanceLock = new object();
        private static DownloadManager instance;

        /// <summary>
        /// The BITS jobs of the active downloads, by job id.
        /// </summary>
        private readonly Dictionary<Guid, BitsJob> jobs = new Dictionary<Guid, BitsJob>();

        private BitsManager bitsManager;

        private DownloadManager()
        {
            this.SyncRoot = new object();
            this.ActiveDownloads = new ObservableCollection<BitsJobWrapper>();
        }

        /// <summary>
        /// Raised with the results of searches and downloads, for the information bar of the Downloads tab.
        /// </summary>
        public event Action<InformationBarModel> OnCompleted;

        public MainDto MainModel { get; set; }

        /// <summary>
        /// The information bar text of the Downloads tab.
        /// </summary>
        public string DefaultMessage { get; set; }

        public string InsufficientDiskMessage { get; set; }

        public string BitsNotRunningMessage { get; set; }

        /// <summary>
        /// The releases being downloaded. They and MainModel.History.CompletedDownloads change on worker
        /// threads while SyncRoot is held.
        /// </summary>
        public ObservableCollection<BitsJobWrapper> ActiveDownloads { get; private set; }

        public object SyncRoot { get; private set; }

        /// <summary>
        /// Whether BITS could be reached by InitializeBitsManager.
        /// </summary>
        public bool IsBitsRunning
        {
            get
            {
                return this.bitsManager != null;
            }
        }

        /// <summary>
        /// The one download manager of the program.
        /// </summary>
        public static DownloadManager GetInstance()
        {
            lock (InstanceLock)
            {
                return instance ?? (instance = new DownloadManager());
            }
        }

        /// <summary>
        /// Connects to BITS; raises OnCompleted with BitsNotRunningMessage when it can't.
        /// </summary>
        public void InitializeBitsManager()
        {
            LogManager.GetInstance().WriteLog(">> Initialize BITS manager", LogLevelStates.Debug);
            try
            {
                var manager = new BitsManager();
                manager.EnumJobs();
                this.bitsManager = manager;
            }
            catch (Exception ex)
            {
                LogManager.GetInstance().WriteLog("BITS is not running - " + ex.Message, LogLevelStates.Error);
                this.bitsManager = null;
                this.Raise(this.BitsNotRunningMessage, MessageType.High);
            }

            LogManager.GetInstance().WriteLog("<< Initialize BITS manager", LogLevelStates.Debug);
        }

        /// <summary>
        /// Searches the new releases of the selected products and downloads them.
        /// </summary>
        /// <returns>The number of new releases; the task ends when their downloads have ended</returns>
        public async Task<int> SearchAndDownloadUpdates()
        {
            List<BitsJobWrapper> releases;
            try
            {
                releases = await Task.Run(() => this.SearchUpdates()).ConfigureAwait(false);
            }
            catch (WebException ex)
            {
                LogManager.GetInstance().WriteLog("Search of updates failed - " + ex.Message, LogLevelStates.Error);
                this.Raise(CommonMethods.GetLocalizedText("MessageServiceNotAvailable", "The DDM server is not available."), MessageType.High);
                return 0;
            }

            await this.DownloadUpdates(releases).ConfigureAwait(false);
            return releases.Count;
        }

        /// <summary>
        /// The releases of the selected products (MainModel.Products, IsSelected) for their selected
        /// contracts that are new (IsNewRelease); records the selected products in the history.
        /// </summary>
        /// <exception cref="WebException">The server was not reached or refused the call</exception>
        public List<BitsJobWrapper> SearchUpdates()
        {
            LogManager.GetInstance().WriteLog(">> Search updates", LogLevelStates.Debug);
            var selected = this.MainModel.Products.Where(item => item.IsSelected).ToList();
            this.MainModel.History.CustomerNumber = CommonMethods.Settings.CustomerNumber;
            this.MainModel.History.SelectedProducts = selected.Select(item => new ProductInfoHistoryDto { ProductName = item.Name, ProductGuid = item.ProductGuid }).ToList();
            var releases = new List<BitsJobWrapper>();
            foreach (var product in selected)
            {
                var contract = product.SelectedContract ?? product.Contracts.FirstOrDefault();
                string ikey = contract == null ? string.Empty : contract.IKey ?? string.Empty;
                var answer = CallServer("releases?product=" + Uri.EscapeDataString(product.Name) + "&ikey=" + Uri.EscapeDataString(ikey));
                foreach (var element in answer.Elements("Release"))
                {
                    var release = new BitsJobWrapper
                    {
                        ProductName = product.Name,
                        ReleaseTag = (string)element.Attribute("Tag"),
                        IsReleaseTypeIU = (bool?)element.Attribute("IsIU") ?? false,
                        DependsOn = ((string)element.Attribute("DependsOn") ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                        DownloadedPackages = contract == null ? string.Empty : string.Join(",", contract.ContractedProduct.Qualifiers),
                        FileInformation = element.Elements("File").Select(file => new FileInformationDto
                        {
                            FileName = (string)file.Attribute("Name"),
                            Url = (string)file.Attribute("Url"),
                            Size = (long?)file.Attribute("Size") ?? 0,
                            Checksum = (string)file.Attribute("Checksum")
                        }).ToList()
                    };
                    release.FileName = release.FileInformation.Select(file => file.FileName).FirstOrDefault();
                    if (this.IsNewRelease(release))
                    {
                        releases.Add(release);
                    }
                }
            }

            LogManager.GetInstance().WriteLog("<< Search updates - " + releases.Count, LogLevelStates.Debug);
            return releases;
        }

        /// <summary>
        /// A release is new when it is neither being downloaded nor in the history as downloaded and validated.
        /// </summary>
        public bool IsNewRelease(JobWrapper release)
        {
            lock (this.SyncRoot)
            {
                return !this.ActiveDownloads.Any(item => item.ProductName == release.ProductName && item.ReleaseTag == release.ReleaseTag)
                    && !this.MainModel.History.CompletedDownloads.Any(item => item.ProductName == release.ProductName && item.ReleaseTag == release.ReleaseTag && item.ReleaseState >= ReleaseState.VerificationCompleted);
            }
        }

        /// <summary>
        /// A release is installable when it is validated and not yet installed, or when its installation failed.
        /// </summary>
        public static bool IsInstallable(JobWrapper release)
        {
            return (release.ReleaseState >= ReleaseState.VerificationCompleted && release.ReleaseState < ReleaseState.Installing) || release.ReleaseState == ReleaseState.InstallationFailed;
        }

        /// <summary>
        /// Downloads the releases into &lt;download folder&gt;\&lt;product&gt;\&lt;release&gt;, checks each
        /// file's checksum and records each release's state in the history. Reports too little disk space
        /// through DdmDelegates.DelegateUpdateInfoBarOnLessDisk and the end through OnCompleted.
        /// </summary>
        /// <returns>A task that ends when every download has ended</returns>
        public Task DownloadUpdates(IEnumerable<BitsJobWrapper> releases)
        {
            var list = releases.ToList();
            if (list.Count == 0)
            {
                this.Raise(CommonMethods.GetLocalizedText("lblNoUpdates", "No new updates available."), MessageType.Low);
                return Task.FromResult(0);
            }

            if (this.bitsManager == null)
            {
                this.Raise(this.BitsNotRunningMessage, MessageType.High);
                return Task.FromResult(0);
            }

            string downloadFolder = CommonMethods.Settings.DownloadFolderPath;
            Directory.CreateDirectory(downloadFolder);
            long needed = list.SelectMany(item => item.FileInformation).Sum(file => file.Size);
            if (needed > new DriveInfo(Path.GetPathRoot(Path.GetFullPath(downloadFolder))).AvailableFreeSpace)
            {
                LogManager.GetInstance().WriteLog("Insufficient disk space for downloads of " + needed + " bytes", LogLevelStates.Warning);
                CommonMethods.DdmDelegates.DelegateUpdateInfoBarOnLessDisk?.Invoke(new InformationBarModel { Message = this.InsufficientDiskMessage, Type = MessageType.High });
                return Task.FromResult(0);
            }

            this.MainModel.IsDownloadInitialized = true;
            this.MainModel.DelegateChangeIconStatus?.Invoke();
            var downloads = list.Select(release => this.StartDownload(release, downloadFolder)).ToList();
            return Task.WhenAll(downloads.Select(job => Task.Run(() => this.WaitForDownload(job.Item1, job.Item2)))).ContinueWith(task => this.DownloadsEnded(list));
        }

        /// <summary>
        /// Asks the user through MainModel.DelegateUpdateScreen to confirm cancelling the product's download.
        /// </summary>
        public void RequestCancel(string productName)
        {
            this.MainModel.DelegateUpdateScreen?.Invoke(productName, this, "Cancel");
        }

        /// <summary>
        /// Cancels the active downloads of the product; they are recorded as Cancelled.
        /// </summary>
        public void CancelDownload(string productName)
        {
            LogManager.GetInstance().WriteLog(">> Cancel download - " + productName, LogLevelStates.Information);
            // Under the lock, so a download either ends before or is cancelled (WaitForDownload).
            lock (this.SyncRoot)
            {
                foreach (var release in this.ActiveDownloads.Where(item => item.ProductName == productName && this.jobs.ContainsKey(item.JobId)))
                {
                    this.jobs[release.JobId].Cancel();
                }
            }

            LogManager.GetInstance().WriteLog("<< Cancel download - " + productName, LogLevelStates.Information);
        }

        /// <summary>
        /// The share of an active release's bytes that are transferred, in percent.
        /// </summary>
        public int GetProgress(BitsJobWrapper release)
        {
            BitsJob job;
            lock (this.SyncRoot)
            {
                this.jobs.TryGetValue(release.JobId, out job);
            }

            long total = release.FileInformation.Sum(file => file.Size);
            return job == null || total == 0 ? 0 : (int)Math.Min(100, job.BytesTransferred * 100 / total);
        }

        /// <summary>
        /// Counts the downloaded releases that are not installed into MainModel.NoOfInstallableUpdates
        /// and refreshes the badge.
        /// </summary>
        public int UpdateNoOfInstallableUpdates()
        {
            lock (this.SyncRoot)
            {
                this.MainModel.NoOfInstallableUpdates = this.MainModel.History.CompletedDownloads.Count(IsInstallable);
            }

            CommonMethods.DdmDelegates.DelegateShowInstallableUpdateBadge?.Invoke();
            return this.MainModel.NoOfInstallableUpdates;
        }

        private Tuple<BitsJobWrapper, BitsJob> StartDownload(BitsJobWrapper release, string downloadFolder)
        {
            string folder = Path.Combine(downloadFolder, release.ProductName, release.ReleaseTag);
            var job = this.bitsManager.CreateJob(release.ProductName + " " + release.ReleaseTag);
            string cookies = Cookies?.GetCookieHeader(GetServerUri(string.Empty));
            job.CustomHeaders = string.IsNullOrEmpty(cookies) ? null : "Cookie: " + cookies;
            foreach (var file in release.FileInformation)
            {
                job.AddFile(GetServerUri(file.Url).AbsoluteUri, Path.Combine(folder, file.FileName));
            }

            release.JobId = job.JobId;
            release.DownloadDestination = downloadFolder;
            release.ReleaseState = ReleaseState.Downloading;
            lock (this.SyncRoot)
            {
                this.jobs[job.JobId] = job;
                this.ActiveDownloads.Add(release);
                foreach (var old in this.MainModel.History.CompletedDownloads.Where(item => item.ProductName == release.ProductName && item.ReleaseTag == release.ReleaseTag).ToList())
                {
                    this.MainModel.History.CompletedDownloads.Remove(old);
                }

                this.MainModel.History.CompletedDownloads.Add(release);
                this.SaveHistory();
            }

            job.Resume();
            return Tuple.Create(release, job);
        }

        private void WaitForDownload(BitsJobWrapper release, BitsJob job)
        {
            while (job.State != BitsJobState.Transferred && job.State != BitsJobState.Error && job.State != BitsJobState.Cancelled)
            {
                Thread.Sleep(100);
            }

            string folder = Path.Combine(release.DownloadDestination, release.ProductName, release.ReleaseTag);
            int state = ReleaseState.Cancelled;
            lock (this.SyncRoot)
            {
                // A job cancelled by CancelDownload is in the state Cancelled here.
                this.jobs.Remove(job.JobId);
                if (job.State == BitsJobState.Transferred)
                {
                    job.Complete();
                    state = ReleaseState.Downloading;
                }
                else if (job.State == BitsJobState.Error)
                {
                    LogManager.GetInstance().WriteLog(string.Format("Download of {0} {1} failed - {2}", release.ProductName, release.ReleaseTag, job.ErrorDescription), LogLevelStates.Error);
                    job.Cancel();
                    state = ReleaseState.DownloadFailed;
                }
            }

            if (state == ReleaseState.Downloading)
            {
                state = release.FileInformation.All(file => IsChecksumValid(Path.Combine(folder, file.FileName), file.Checksum)) ? ReleaseState.VerificationCompleted : ReleaseState.ChecksumFailed;
            }

            CommonMethods.RemoveTemporaryFiles(folder);
            LogManager.GetInstance().WriteLog(string.Format("Download of {0} {1} ended - state {2}", release.ProductName, release.ReleaseTag, state), LogLevelStates.Information);
            lock (this.SyncRoot)
            {
                release.ReleaseState = state;
                this.ActiveDownloads.Remove(release);
                this.SaveHistory();
            }
        }

        private void DownloadsEnded(List<BitsJobWrapper> releases)
        {
            lock (this.SyncRoot)
            {
                this.MainModel.IsDownloadInitialized = this.ActiveDownloads.Count > 0;
                if (releases.Any(item => item.ReleaseState == ReleaseState.VerificationCompleted))
                {
                    this.MainModel.IsDownloadCompleted = true;
                    this.MainModel.History.DownloadCompleted = true;
                    this.SaveHistory();
                }
            }

            this.UpdateNoOfInstallableUpdates();
            this.MainModel.DelegateChangeIconStatus?.Invoke();
            if (releases.Any(item => item.ReleaseState == ReleaseState.ChecksumFailed))
            {
                this.Raise(CommonMethods.GetLocalizedText("lblChecksumValidationFailed", "Checksum validation failed."), MessageType.High);
            }
            else if (releases.Any(item => item.ReleaseState == ReleaseState.DownloadFailed))
            {
                this.Raise(CommonMethods.GetLocalizedText("MessageFailure", "The download failed."), MessageType.High);
            }
            else if (releases.All(item => item.ReleaseState == ReleaseState.Cancelled))
            {
                this.Raise(CommonMethods.GetLocalizedText("lblDownloadCancel", "The download was cancelled."), MessageType.Medium);
            }
            else
            {
                this.Raise(CommonMethods.GetLocalizedText("lblFinished", "Finished"), MessageType.Low);
            }
        }

        /// <summary>
        /// Whether the file's SHA-256 hash is the checksum (hex, any case).
        /// </summary>
        private static bool IsChecksumValid(string filePath, string checksum)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }

            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).Equals(checksum, StringComparison.OrdinalIgnoreCase);
            }
        }

        private void SaveHistory()
        {
            CommonMethods.SaveHistory(CommonMethods.Settings.DownloadHistoryFilePath, this.MainModel.History);
        }

        private void Raise(string message, MessageType type)
        {
            this.OnCompleted?.Invoke(new InformationBarModel { Message = message, Type = type, TabName = "Downloads" });
        }
    }
}
