using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Ixdalin.Ddm.Download;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Logger;

namespace Ixdalin.Ddm.ViewModel.Ui
{
    /// <summary>
    /// The download folder and the figures of its drive.
    /// </summary>
    public class DownloadFolderViewModel : INotifyPropertyChanged
    {
        public DownloadFolderViewModel(MainDto mainModel)
        {
            this.MainModel = mainModel;
            CommonMethods.DdmDelegates.DelegateUpdateDriveDetails = this.AssignDriveDetails;
            this.AssignDriveDetails();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public MainDto MainModel { get; private set; }

        /// <summary>
        /// The download folder (Settings.DownloadFolderPath); a new one is stored in the settings,
        /// and the history is saved there.
        /// </summary>
        public string DownloadFolderPath
        {
            get
            {
                return CommonMethods.Settings.DownloadFolderPath;
            }

            set
            {
                LogManager.GetInstance().WriteLog("Download folder - " + value, LogLevelStates.Information);
                CommonMethods.Settings.DownloadFolderPath = value;
                CommonMethods.Settings.WriteSettings();
                lock (DownloadManager.GetInstance().SyncRoot)
                {
                    CommonMethods.SaveHistory(CommonMethods.Settings.DownloadHistoryFilePath, this.MainModel.History);
                }

                CommonMethods.DdmDelegates.DelegateDownloadFolderChanged?.Invoke();
                this.AssignDriveDetails();
            }
        }

        /// <summary>
        /// The size of the drive of the download folder, in bytes.
        /// </summary>
        public long DriveSize { get; private set; }

        /// <summary>
        /// The bytes of the files in the download folder.
        /// </summary>
        public long DdmUsedSize { get; private set; }

        /// <summary>
        /// The bytes used on the drive by everything else.
        /// </summary>
        public long OtherUsedSize { get; private set; }

        public long AvailableSize { get; private set; }

        /// <summary>
        /// The used share of the drive, in percent.
        /// </summary>
        public double UsedPercent { get; private set; }

        public string DiskSpaceByOthers
        {
            get { return FormatSize("lblDiskSpaceByWindows", "Used by others", this.OtherUsedSize); }
        }

        public string DiskSpaceByDdm
        {
            get { return FormatSize("lblDiskSpaceByDdm", "Used by DDM", this.DdmUsedSize); }
        }

        public string AvailableDiskSpace
        {
            get { return FormatSize("lblFreeDiskSpace", "Available", this.AvailableSize); }
        }

        /// <summary>
        /// Recomputes the figures of the download folder's drive.
        /// </summary>
        public void AssignDriveDetails()
        {
            string folder = Path.GetFullPath(CommonMethods.Settings.DownloadFolderPath);
            var drive = new DriveInfo(Path.GetPathRoot(folder));
            this.DriveSize = drive.TotalSize;
            this.AvailableSize = drive.AvailableFreeSpace;
            this.DdmUsedSize = Directory.Exists(folder) ? new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories).Sum(file => file.Length) : 0;
            this.OtherUsedSize = Math.Max(0, this.DriveSize - this.AvailableSize - this.DdmUsedSize);
            this.UsedPercent = this.DriveSize == 0 ? 0 : (this.DriveSize - this.AvailableSize) * 100d / this.DriveSize;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        private static string FormatSize(string key, string defaultText, long bytes)
        {
            return string.Format("{0}: {1:0.##} GB", CommonMethods.GetLocalizedText(key, defaultText), bytes / 1073741824d);
        }
    }
}
