using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Ixdalin.Ddm.Dto.BITSWrapper;

namespace Ixdalin.Ddm.Dto
{
    /// <summary>
    /// The download history of this computer, kept as an XML file in the download folder.
    /// </summary>
    public class DownloadHistory
    {
        public DownloadHistory()
        {
            this.CompletedDownloads = new ObservableCollection<BitsJobWrapper>();
            this.SelectedProducts = new List<ProductInfoHistoryDto>();
        }

        public string CustomerNumber { get; set; }

        public bool DownloadCompleted { get; set; }

        public string ComputerName { get; set; }

        public string OperatingSystem { get; set; }

        public ObservableCollection<BitsJobWrapper> CompletedDownloads { get; set; }

        public List<ProductInfoHistoryDto> SelectedProducts { get; set; }

        /// <summary>
        /// Records which computer the history belongs to.
        /// </summary>
        public void ReadComputerStatistics()
        {
            this.ComputerName = Environment.MachineName;
            this.OperatingSystem = Environment.OSVersion.VersionString;
        }
    }

    /// <summary>
    /// A product that the customer chose to download.
    /// </summary>
    public class ProductInfoHistoryDto
    {
        public string ProductName { get; set; }

        /// <summary>
        /// The GUID of the product's installer, by which its installed version is found.
        /// </summary>
        public string ProductGuid { get; set; }
    }

    /// <summary>
    /// An installation of a release, kept in the installation history.
    /// </summary>
    public class InstallationDto
    {
        public string ProductName { get; set; }

        public string ReleaseTag { get; set; }

        /// <summary>
        /// One of the ReleaseState numbers.
        /// </summary>
        public int ReleaseState { get; set; }
    }
}
