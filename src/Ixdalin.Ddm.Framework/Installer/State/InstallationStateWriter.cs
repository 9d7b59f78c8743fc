using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Framework.DownloadWrapper;
using Ixdalin.Ddm.Logger;

namespace Ixdalin.Ddm.Installer.State
{
    /// <summary>
    /// Sets the state of a release in both history files of a download folder: the download
    /// history and the installation history.
    /// </summary>
    public class InstallationStateWriter
    {
        private readonly string downloadHistoryFile;
        private readonly string installationHistoryFile;

        /// <param name="historyFolder">The download folder, which holds both history files</param>
        public InstallationStateWriter(string historyFolder)
        {
            this.downloadHistoryFile = Path.Combine(historyFolder, Constants.DownloadHistoryFile);
            this.installationHistoryFile = Path.Combine(historyFolder, Constants.InstallationHistoryFile);
        }

        /// <summary>
        /// Gives the release the state, in memory and in both history files; the installation
        /// history gets an entry for the release when it has none.
        /// </summary>
        /// <param name="release">The release</param>
        /// <param name="state">One of the ReleaseState numbers</param>
        public void SetState(JobWrapper release, int state)
        {
            LogManager.GetInstance().WriteLog(string.Format("{0} {1} - release state {2}", release.ProductName, release.ReleaseTag, state), LogLevelStates.Information);
            release.ReleaseState = state;

            var downloadHistory = CommonMethods.Deserialize<DownloadHistory>(this.downloadHistoryFile);
            if (downloadHistory != null)
            {
                foreach (var download in downloadHistory.CompletedDownloads.Where(item => item.ProductName == release.ProductName && item.ReleaseTag == release.ReleaseTag))
                {
                    download.ReleaseState = state;
                }

                CommonMethods.SaveHistory(this.downloadHistoryFile, downloadHistory);
            }

            var installations = CommonMethods.Deserialize<ObservableCollection<InstallationDto>>(this.installationHistoryFile) ?? new ObservableCollection<InstallationDto>();
            var installation = installations.FirstOrDefault(item => item.ProductName == release.ProductName && item.ReleaseTag == release.ReleaseTag);
            if (installation == null)
            {
                installation = new InstallationDto { ProductName = release.ProductName, ReleaseTag = release.ReleaseTag };
                installations.Add(installation);
            }

            installation.ReleaseState = state;
            CommonMethods.SaveHistory(this.installationHistoryFile, installations);
        }
    }
}
