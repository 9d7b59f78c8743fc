using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Ixdalin.Ddm.Contracts;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Dto.BITSWrapper;
using Ixdalin.Ddm.Download;

namespace Ixdalin.Ddm.ViewModel.Ui
{
    /// <summary>
    /// The active and the completed downloads with their actions: cancel, reinstall, copy to a
    /// drive, and search now.
    /// </summary>
    public class DownloadsViewModel : INotifyPropertyChanged, IDisposable
    {
        private readonly DownloadManager downloadManager;

        private readonly ObservableCollection<BitsJobWrapper> completedDownloads;

        public DownloadsViewModel(CancellationToken token, DownloadManager downloadManager, ContractInfo contracts)
        {
            this.Token = token;
            this.downloadManager = downloadManager;
            this.MainModel = downloadManager.MainModel ?? contracts.MainModel;
            this.completedDownloads = this.MainModel.History.CompletedDownloads;

            // Both collections change on the download threads; the lists are copied under the
            // manager's lock, and a change only tells the bindings to read them again.
            this.downloadManager.ActiveDownloads.CollectionChanged += this.Downloads_CollectionChanged;
            this.completedDownloads.CollectionChanged += this.Downloads_CollectionChanged;
            this.CancelCommand = new DelegateCommand(product => this.downloadManager.RequestCancel((string)product));
            this.ReInstallCommand = new DelegateCommand(product => this.MainModel.DelegateUpdateScreen?.Invoke((string)product, this.downloadManager, "ReInstall"));
            this.CopyToUsbCommand = new DelegateCommand(product => this.DelegateCopyToUsb?.Invoke((string)product));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public MainDto MainModel { get; private set; }

        public CancellationToken Token { get; private set; }

        /// <summary>
        /// Opens the copy to a drive for a product; set by the view.
        /// </summary>
        public Action<string> DelegateCopyToUsb { get; set; }

        /// <summary>
        /// The releases being downloaded.
        /// </summary>
        public List<BitsJobWrapper> ActiveDownloads
        {
            get
            {
                lock (this.downloadManager.SyncRoot)
                {
                    return this.downloadManager.ActiveDownloads.ToList();
                }
            }
        }

        /// <summary>
        /// The releases of the download history that are not being downloaded.
        /// </summary>
        public List<BitsJobWrapper> CompletedDownloads
        {
            get
            {
                lock (this.downloadManager.SyncRoot)
                {
                    return this.completedDownloads.Where(item => !this.downloadManager.ActiveDownloads.Contains(item)).ToList();
                }
            }
        }

        /// <summary>
        /// Asks to cancel the download of the product (parameter).
        /// </summary>
        public ICommand CancelCommand { get; private set; }

        /// <summary>
        /// Asks to reinstall the product (parameter).
        /// </summary>
        public ICommand ReInstallCommand { get; private set; }

        /// <summary>
        /// Copies releases of the product (parameter) to a drive.
        /// </summary>
        public ICommand CopyToUsbCommand { get; private set; }

        public void Dispose()
        {
            this.downloadManager.ActiveDownloads.CollectionChanged -= this.Downloads_CollectionChanged;
            this.completedDownloads.CollectionChanged -= this.Downloads_CollectionChanged;
            this.DelegateCopyToUsb = null;
        }

        private void Downloads_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ActiveDownloads"));
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CompletedDownloads"));
        }
    }
}
