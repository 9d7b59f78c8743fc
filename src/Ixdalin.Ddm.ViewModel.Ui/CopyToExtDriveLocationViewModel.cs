using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Logger;

namespace Ixdalin.Ddm.ViewModel.Ui
{
    /// <summary>
    /// The second step of the copy to an external drive: the drive folder and the copy of the chosen
    /// releases' folders into &lt;folder&gt;\&lt;product&gt;\&lt;release&gt;.
    /// </summary>
    public class CopyToExtDriveLocationViewModel : ModalDialogViewModel, IDisposable
    {
        public CopyToExtDriveLocationViewModel(MainDto mainDto)
        {
            this.MainModel = mainDto;
            this.Header = CommonMethods.GetLocalizedText("lblCopyDriveHeader", "Copy to external drive");
            this.BackButtonContent = CommonMethods.GetLocalizedText("btnBack", "Back");
            this.NextButtonContent = CommonMethods.GetLocalizedText("btnCopyNow", "Copy now");
        }

        /// <summary>
        /// Tells the view that the user went back ("back") or that the copy ended ("copied").
        /// </summary>
        public delegate void CallMessageDialog(string eventName);

        public MainDto MainModel { get; private set; }

        /// <summary>
        /// Every release of the first step; those with IsChecked are copied.
        /// </summary>
        public List<DownloadedJobs> PackagesForCopy { get; set; }

        public string ProductName { get; set; }

        /// <summary>
        /// Cancels the copy.
        /// </summary>
        public CancellationToken Token { get; set; }

        public CallMessageDialog DelegateCallMessageDialog { get; set; }

        /// <summary>
        /// The drive folder (MainModel.CopytoExtDriveLocationModel.ExternalUsbPath), typed or browsed.
        /// </summary>
        public string ExternalUsbPath
        {
            get
            {
                return this.MainModel.CopytoExtDriveLocationModel?.ExternalUsbPath;
            }

            set
            {
                // Null until a location screen has set it, and again once the main model is disposed.
                if (this.MainModel.CopytoExtDriveLocationModel == null)
                {
                    this.MainModel.CopytoExtDriveLocationModel = new CopytoExtDriveLocationDto();
                }

                this.MainModel.CopytoExtDriveLocationModel.ExternalUsbPath = value;
                this.OnPropertyChanged("ExternalUsbPath");
            }
        }

        public void Dispose()
        {
            this.DelegateCallMessageDialog = null;
        }

        /// <summary>
        /// Copies the chosen releases' folders from their download folders to the drive folder,
        /// replacing files of the same name.
        /// </summary>
        internal static void CopyReleases(IEnumerable<DownloadedJobs> releases, string targetFolder, CancellationToken token)
        {
            foreach (var release in releases.Where(item => item.IsChecked))
            {
                string source = Path.Combine(release.DownloadDestination, release.ProductName, release.ReleaseTag);
                foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                {
                    token.ThrowIfCancellationRequested();
                    string target = Path.Combine(targetFolder, release.ProductName, release.ReleaseTag, file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, '\\'));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                }
            }
        }

        /// <summary>
        /// Back to the choice of the releases.
        /// </summary>
        protected override void Back()
        {
            this.DelegateCallMessageDialog?.Invoke("back");
        }

        /// <summary>
        /// Copy now: copies off the UI thread, then reports "copied" on the UI thread.
        /// </summary>
        protected override async void Next(object parameter)
        {
            string target = this.ExternalUsbPath;
            if (string.IsNullOrEmpty(target) || !this.PackagesForCopy.Any(item => item.IsChecked))
            {
                return;
            }

            LogManager.GetInstance().WriteLog(">> Copy to " + target, LogLevelStates.Information);
            this.DisableCloseAction = true;
            bool copied = false;
            try
            {
                await Task.Run(() => CopyReleases(this.PackagesForCopy, target, this.Token), this.Token);
                copied = true;
            }
            catch (Exception ex)
            {
                LogManager.GetInstance().WriteLog("Copy to external drive failed - " + ex.Message, LogLevelStates.Error);
            }

            this.DisableCloseAction = false;
            LogManager.GetInstance().WriteLog("<< Copy to " + target + " - " + copied, LogLevelStates.Information);
            if (copied)
            {
                this.DelegateCallMessageDialog?.Invoke("copied");
            }
        }
    }
}
