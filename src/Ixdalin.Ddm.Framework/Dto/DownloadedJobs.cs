using Ixdalin.Ddm.Framework;

namespace Ixdalin.Ddm.Dto
{
    /// <summary>
    /// A product whose downloaded releases are copied to an external drive.
    /// </summary>
    public class DownloadedJobs : BaseModel
    {
        private bool isChecked;

        public string ProductName { get; set; }

        public string ReleaseTag { get; set; }

        /// <summary>
        /// The download folder of the release.
        /// </summary>
        public string DownloadDestination { get; set; }

        /// <summary>
        /// Whether the user chose the release.
        /// </summary>
        public bool IsChecked
        {
            get
            {
                return this.isChecked;
            }

            set
            {
                this.isChecked = value;
                this.OnPropertyChanged("IsChecked");
            }
        }
    }

    /// <summary>
    /// The external drive that downloads are copied to.
    /// </summary>
    public class CopytoExtDriveLocationDto : BaseModel
    {
        private string externalUsbPath;

        public string ExternalUsbPath
        {
            get
            {
                return this.externalUsbPath;
            }

            set
            {
                this.externalUsbPath = value;
                this.OnPropertyChanged("ExternalUsbPath");
            }
        }
    }
}
