/*
 * Tests the download-related view models: download content, contract confirmation, the downloads
 * list, reinstall, installable updates, copy to an external drive and download-folder clean-up.
 * Each is driven through its commands against one MainDto whose history is filled in memory. The
 * constructor binds the singleton DownloadManager to that model, and Dispose restores the settings
 * and static delegates that tests change, so they do not leak into later tests. Dialog counts each
 * dialog close in closed. History adds releases with DownloadDestination set to Folder.
 * ReleaseFile writes zero-filled files of a given size under Folder/product/tag, so folder sizes
 * can be checked exactly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using Ixdalin.Ddm.Contracts;
using Ixdalin.Ddm.Download;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Dto.BITSWrapper;
using Ixdalin.Ddm.Dto.Service;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Framework.Creator;
using Ixdalin.Ddm.ViewModel.Ui;
using Xunit;

namespace Ixdalin.Ddm.Tests
{
    public class DownloadViewModelTests : DownloadFolderTest, IDisposable
    {
        /// <summary>
        /// Holds the download folder as it was before ReadSettings, so Dispose can put it back.
        /// </summary>
        private readonly string savedFolder;

        private readonly MainDto main = new MainDto { History = new DownloadHistory() };

        /// <summary>
        /// Incremented each time a dialog wrapped by Dialog calls DelegateCancel; tests compare it
        /// with the number of dialogs expected to close.
        /// </summary>
        private int closed;

        public DownloadViewModelTests()
        {
            this.savedFolder = CommonMethods.Settings.DownloadFolderPath;
            CommonMethods.Settings.ReadSettings();
            DownloadManager.GetInstance().MainModel = this.main;
        }

        /// <summary>
        /// Hides the base Dispose; it calls the base first, then resets the shared settings,
        /// delegates and the static IsContractFetched flag.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
            CommonMethods.Settings.DownloadFolderPath = this.savedFolder;
            CommonMethods.Settings.IsAutomaticDownload = false;
            CommonMethods.Settings.DontShowInstallOnStart = false;
            CommonMethods.DdmDelegates.DelegateShowInstallUpdates = null;
            CommonMethods.DdmDelegates.DelegateUpdateDriveDetails = null;
            BaseCore.IsContractFetched = false;
        }

        private T Dialog<T>(T viewModel) where T : ModalDialogViewModel
        {
            viewModel.DelegateCancel = () => this.closed++;
            return viewModel;
        }

        private void History(params BitsJobWrapper[] releases)
        {
            foreach (var release in releases)
            {
                // Every release is recorded as downloaded into Folder, which the copy and clean-up
                // tests rely on to find files.
                release.DownloadDestination = this.Folder;
                this.main.History.CompletedDownloads.Add(release);
            }
        }

        private string ReleaseFile(string product, string tag, string name, int size)
        {
            string path = Path.Combine(this.Folder, product, tag, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Zero-filled content of exactly size bytes; e.g. the sizes 4000 and 1000 later add up
            // to DdmUsedSize 5000.
            File.WriteAllBytes(path, new byte[size]);
            return path;
        }

        [Fact]
        public void DownloadContentShowsTheCustomersProductsAndKeepsTheAutomaticDownloadSwitch()
        {
            // Marks the contracts as already fetched before the view model starts its fetch task.
            BaseCore.IsContractFetched = true;
            this.main.Products = new ObservableCollection<ProductInfoDto> { new ProductInfoDto { Name = "P" } };
            var contracts = new ContractInfo { MainModel = this.main };
            using (var viewModel = new DownloadContentViewModel(contracts) { Token = CancellationToken.None })
            {
                Assert.True(viewModel.FetchTask.Wait(10000));
                Assert.True(viewModel.IsFromContractsTab);
                Assert.Same(this.main.Products, viewModel.Products);
                var changed = new List<string>();
                viewModel.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
                // Replacing the collection on the model raises Products on the view model, which
                // then returns the new instance.
                this.main.Products = new ObservableCollection<ProductInfoDto>();
                Assert.Contains("Products", changed);
                Assert.Same(this.main.Products, viewModel.Products);

                var searched = new ManualResetEventSlim();
                Action<InformationBarModel> onCompleted = information => searched.Set();
                DownloadManager.GetInstance().OnCompleted += onCompleted;
                int intervalResets = 0;
                CommonMethods.DdmDelegates.DelegateResetAutomaticSearchInterval = () => intervalResets++;
                try
                {
                    // Turning automatic download on starts a search, whose completion arrives
                    // through OnCompleted, and resets the search interval exactly once.
                    viewModel.IsAutomaticDownload = true;
                    Assert.True(searched.Wait(10000));
                    Assert.Equal(1, intervalResets);
                }
                finally
                {
                    DownloadManager.GetInstance().OnCompleted -= onCompleted;
                    CommonMethods.DdmDelegates.DelegateResetAutomaticSearchInterval = null;
                }

                Assert.True(this.main.IsAutomaticDownload);
                // A brand-new MainDto also reports the switch, so it is persisted in the settings
                // and not only in this model.
                Assert.True(new MainDto().IsAutomaticDownload);
                viewModel.IsAutomaticDownload = false;
                Assert.False(new MainDto().IsAutomaticDownload);
            }

            var esiContracts = new List<ContractDto> { new ContractDto { ContractId = "0" } };
            // The constructor that takes ESI contracts leaves Products null and exposes the given
            // list as is.
            var dialog = new DownloadContentViewModel(contracts, esiContracts) { IsFromContractsTab = false };
            Assert.Null(dialog.Products);
            Assert.Same(esiContracts, dialog.EsiContracts);
        }

        [Fact]
        public void ContractChangeIsUndoneByCancelAndKeptByConfirm()
        {
            var previous = new ContractDto { ContractId = "0", ContractedProduct = new ContractedProductDto() };
            var changed = new ContractDto { ContractId = "7", ContractedProduct = new ContractedProductDto() };
            var product = new ProductInfoDto { Name = Esi, Contracts = new List<ContractDto> { previous, changed }, SelectedContract = changed };
            this.main.Products = new ObservableCollection<ProductInfoDto> { product };
            int updated = 0;
            this.main.DelegateUpdateContractDetails = () => updated++;

            // The dialog works on a clone. Back puts the previous contract back on the original
            // product and does not call DelegateUpdateContractDetails.
            var cancel = this.Dialog(new ConfirmationViewModel { ScreenName = "Contract", MainModel = this.main, ProductInfo = (ProductInfoDto)product.Clone(), PreviousContract = previous });
            cancel.BackCommand.Execute(null);
            Assert.Same(previous, product.SelectedContract);
            Assert.Equal(0, updated);

            product.SelectedContract = changed;
            var clone = (ProductInfoDto)product.Clone();
            clone.SelectedArchivals = new List<ArchivalInfoDto> { new ArchivalInfoDto { Qualifier = "K", IsChecked = true } };
            // Next keeps the changed contract, takes the clone's SelectedArchivals onto the
            // original product and calls the update delegate once.
            var confirm = this.Dialog(new ConfirmationViewModel { ScreenName = "Contract", MainModel = this.main, ProductInfo = clone, PreviousContract = previous });
            confirm.NextCommand.Execute(null);
            Assert.Same(changed, product.SelectedContract);
            Assert.Same(clone.SelectedArchivals, product.SelectedArchivals);
            Assert.Equal(1, updated);
            // Both the Back and the Next paths close their dialog.
            Assert.Equal(2, this.closed);
        }

        [Fact]
        public void DownloadsListTheActiveAndCompletedReleasesAndAskBeforeCancelOrReinstall()
        {
            var active = Release("P", "2.0", ReleaseState.Downloading);
            this.History(Release("P", "1.0", ReleaseState.Installed), active);
            var manager = DownloadManager.GetInstance();
            var screens = new List<string>();
            // Each entry records product, screen name and whether the downloader passed is this
            // manager.
            this.main.DelegateUpdateScreen = (product, downloader, screen) => screens.Add(product + " " + screen + " " + (downloader == manager));
            manager.ActiveDownloads.Add(active);
            try
            {
                using (var viewModel = new DownloadsViewModel(CancellationToken.None, manager, new ContractInfo { MainModel = this.main }))
                {
                    Assert.Same(active, viewModel.ActiveDownloads.Single());
                    Assert.Equal("1.0", viewModel.CompletedDownloads.Single().ReleaseTag);
                    var changed = new List<string>();
                    viewModel.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
                    manager.ActiveDownloads.Remove(active);
                    // Removing an active release raises both lists; the released entry then
                    // appears among the completed ones, giving 2.
                    Assert.Equal(new[] { "ActiveDownloads", "CompletedDownloads" }, changed);
                    Assert.Empty(viewModel.ActiveDownloads);
                    Assert.Equal(2, viewModel.CompletedDownloads.Count);

                    string copied = null;
                    viewModel.DelegateCopyToUsb = product => copied = product;
                    viewModel.CancelCommand.Execute("P");
                    viewModel.ReInstallCommand.Execute("P");
                    viewModel.CopyToUsbCommand.Execute("P");
                    // Cancel and ReInstall only open their screens through DelegateUpdateScreen;
                    // CopyToUsb goes to DelegateCopyToUsb instead.
                    Assert.Equal(new[] { "P Cancel True", "P ReInstall True" }, screens);
                    Assert.Equal("P", copied);
                }
            }
            finally
            {
                // The manager is a singleton, so the release is removed again even if an assertion
                // fails.
                manager.ActiveDownloads.Remove(active);
            }
        }

        [Fact]
        public void ReinstallMakesTheNewestInstalledReleaseInstallableAgain()
        {
            this.History(Release("P", "1.0", ReleaseState.Installed), Release("P", "2.0", ReleaseState.Installed), Release("Q", "1.0", ReleaseState.Installed));
            int offered = 0;
            CommonMethods.DdmDelegates.DelegateShowInstallUpdates = () => offered++;
            var viewModel = this.Dialog(new ConfirmationViewModel { ScreenName = "ReInstall", ProductName = "P", ProductDownloader = DownloadManager.GetInstance(), MainModel = this.main });
            viewModel.NextCommand.Execute(null);

            // Only P's newest installed release, 2.0, goes back to VerificationCompleted; P 1.0
            // and Q stay Installed.
            Assert.Equal(ReleaseState.VerificationCompleted, this.DownloadState("P", "2.0"));
            Assert.Equal(ReleaseState.Installed, this.DownloadState("P", "1.0"));
            Assert.Equal(ReleaseState.Installed, this.DownloadState("Q", "1.0"));
            Assert.Equal(1, this.main.NoOfInstallableUpdates);
            // The install offer is shown once, and the confirmation dialog closes.
            Assert.Equal(1, offered);
            Assert.Equal(1, this.closed);
        }

        [Fact]
        public void InstallableUpdatesInstallNowWritesTheParameterFileAndLaterOnlyCloses()
        {
            // Seven releases across five products in different states.
            this.History(Release("P", "1.0", ReleaseState.VerificationCompleted), Release("P", "1.10", ReleaseState.Ready), Release("P", "1.9", ReleaseState.Ready), Release("Q", "3.0", ReleaseState.InstallationFailed), Release("R", "1.0", ReleaseState.Installed), Release("S", "1.0", ReleaseState.ChecksumFailed), Release("T", "1.0", ReleaseState.InstallationFailed));
            CommonMethods.ContractIkey = "IKEY";
            var viewModel = this.Dialog(new InstallableUpdatesViewModel(this.main));
            viewModel.GetProductList();
            // One release per product. P shows 1.10 ahead of 1.9 and 1.0, so tags compare as
            // versions, not as text. R (Installed) and S (ChecksumFailed) are left out.
            Assert.Equal(new[] { "P 1.10", "Q 3.0", "T 1.0" }, viewModel.Products.Select(item => item.ProductName + " " + item.ReleaseTag));

            viewModel.DontShowOnStart = true;
            // Setting DontShowOnStart writes the settings file at once.
            Assert.True(CommonMethods.Deserialize<DdmSettings>(DdmSettings.SettingsFilePath).DontShowInstallOnStart);

            this.main.InstallDialogVisible = true;
            // Back hides the dialog without writing the installer parameter file.
            viewModel.BackCommand.Execute(null);
            Assert.False(this.main.InstallDialogVisible);
            Assert.False(File.Exists(InstallerParameterCreator.FilePath));

            this.main.InstallDialogVisible = true;
            try
            {
                viewModel.NextCommand.Execute(null);
                // The file lists the product names separated by commas, then the contract ikey,
                // followed by the remaining fields.
                Assert.Equal("P,Q,T;IKEY;en;0;0.0", File.ReadAllText(InstallerParameterCreator.FilePath));
            }
            finally
            {
                // Deleted in finally so later tests never find a parameter file left behind.
                CommonMethods.DeleteInstallerParameterFile();
                CommonMethods.ContractIkey = null;
            }

            Assert.False(this.main.InstallDialogVisible);
            Assert.Equal(2, this.closed);
        }

        [Fact]
        public void CopyToDriveCopiesTheChosenReleasesFolders()
        {
            this.History(Release("P", "1.0", ReleaseState.Installed), Release("P", "2.0", ReleaseState.VerificationCompleted), Release("P", "3.0", ReleaseState.Downloading), Release("Q", "1.0", ReleaseState.VerificationCompleted));
            this.ReleaseFile("P", "1.0", "setup.exe", 3);
            this.ReleaseFile("P", "2.0", Path.Combine("sub", "data.bin"), 5);
            var choice = new CopyToExtDriveViewModel(this.main, "P");
            int continued = 0;
            choice.DelegateContinue = () => continued++;
            // Only P's Installed and VerificationCompleted releases are offered; the downloading
            // 3.0 and product Q are not.
            Assert.Equal(new[] { "1.0", "2.0" }, choice.DownloadedJobList.Select(item => item.ReleaseTag));
            // With nothing checked, Next does not continue.
            choice.NextCommand.Execute(null);
            Assert.Equal(0, continued);
            // A SelectionChanged call toggles the check on 2.0, after which Next continues.
            choice.ModifyIsCheckedData(choice.DownloadedJobList[1], "SelectionChanged");
            choice.NextCommand.Execute(null);
            Assert.Equal(1, continued);

            string drive = Path.Combine(this.Folder, "drive");
            var events = new List<string>();
            var ended = new ManualResetEventSlim();
            var location = new CopyToExtDriveLocationViewModel(this.main) { PackagesForCopy = choice.DownloadedJobList, ProductName = "P", Token = CancellationToken.None };
            location.DelegateCallMessageDialog = name => { events.Add(name); ended.Set(); };
            location.ExternalUsbPath = drive;
            // Setting the path on the view model also stores it in the main model's copy model.
            Assert.Equal(drive, this.main.CopytoExtDriveLocationModel.ExternalUsbPath);
            location.NextCommand.Execute(null);
            Assert.True(ended.Wait(10000));
            location.BackCommand.Execute(null);

            // The copy reports "copied" through the message dialog, and Back reports "back".
            Assert.Equal(new[] { "copied", "back" }, events);
            // The whole release folder, subfolders included, is copied; the unchecked 1.0 is not.
            Assert.Equal(5, new FileInfo(Path.Combine(drive, "P", "2.0", "sub", "data.bin")).Length);
            Assert.False(Directory.Exists(Path.Combine(drive, "P", "1.0")));
        }

        [Fact]
        public void CopyToDriveReportsNoSuccessWhenCancelledOrTheReleaseIsMissing()
        {
            var jobs = new List<DownloadedJobs> { new DownloadedJobs { ProductName = "P", ReleaseTag = "1.0", IsChecked = true, DownloadDestination = this.Folder } };
            string drive = Path.Combine(this.Folder, "drive");
            this.ReleaseFile("P", "1.0", "setup.exe", 3);
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            // The first pass uses an already cancelled token. The second uses a live token but tag
            // 9.9, set at the end of the first pass, which has no folder.
            foreach (var token in new[] { cancelled.Token, CancellationToken.None })
            {
                var events = new List<string>();
                var location = new CopyToExtDriveLocationViewModel(this.main) { PackagesForCopy = jobs, ProductName = "P", Token = token, ExternalUsbPath = drive };
                location.DelegateCallMessageDialog = events.Add;
                location.NextCommand.Execute(null);
                // DisableCloseAction turns false once the copy attempt has ended.
                Assert.True(SpinWait.SpinUntil(() => !location.DisableCloseAction, 10000));
                // Neither case raises a message dialog or copies the file.
                Assert.Empty(events);
                Assert.False(File.Exists(Path.Combine(drive, "P", "1.0", "setup.exe")));
                jobs[0].ReleaseTag = "9.9";
            }
        }

        [Fact]
        public void DownloadFolderFiguresAndCleanUpDeleteTheChosenReleases()
        {
            this.History(Release("P", "1.0", ReleaseState.Installed), Release("P", "2.0", ReleaseState.VerificationCompleted), Release("P", "3.0", ReleaseState.Downloading));
            this.ReleaseFile("P", "1.0", "setup.exe", 4000);
            this.ReleaseFile("P", "2.0", "setup.exe", 1000);
            var folder = new DownloadFolderViewModel(this.main);
            Assert.Equal(this.Folder, folder.DownloadFolderPath);
            // 4000 + 1000 bytes of the two release files; no history file has been written yet.
            Assert.Equal(5000, folder.DdmUsedSize);
            // The drive's total splits into other data, DDM data and free space.
            Assert.Equal(folder.DriveSize, folder.OtherUsedSize + folder.DdmUsedSize + folder.AvailableSize);
            Assert.InRange(folder.UsedPercent, 0, 100);

            var cleanUp = this.Dialog(new DeleteReleaseViewModel(this.main));
            // The downloading 3.0 cannot be deleted and is not listed.
            Assert.Equal(new[] { "1.0", "2.0" }, cleanUp.ReleaseList.Select(item => item.ReleaseTag));
            cleanUp.ModifyIsCheckedData(cleanUp.ReleaseList[0], "SelectionChanged");
            cleanUp.ModifyIsCheckedData(cleanUp.ReleaseList[1], "SelectionChanged");
            // Checking 2.0 twice toggles it back off, so only 1.0 is deleted.
            cleanUp.ModifyIsCheckedData(cleanUp.ReleaseList[1], "SelectionChanged");
            cleanUp.NextCommand.Execute(null);

            Assert.False(Directory.Exists(Path.Combine(this.Folder, "P", "1.0")));
            Assert.True(Directory.Exists(Path.Combine(this.Folder, "P", "2.0")));
            // The history file is saved without 1.0.
            Assert.Equal(new[] { "2.0", "3.0" }, CommonMethods.Deserialize<DownloadHistory>(CommonMethods.Settings.DownloadHistoryFilePath).CompletedDownloads.Select(item => item.ReleaseTag));
            Assert.Equal(1, this.main.NoOfInstallableUpdates);
            // After saving, the used size is the 1000 bytes of 2.0 plus the history file.
            Assert.Equal(1000, folder.DdmUsedSize - new FileInfo(CommonMethods.Settings.DownloadHistoryFilePath).Length);
            Assert.Equal(1, this.closed);

            // A new folder gets the history; a release downloaded before the change is deleted from its own folder.
            folder.DownloadFolderPath = Path.Combine(this.Folder, "new");
            Assert.Equal(2, CommonMethods.Deserialize<DownloadHistory>(Path.Combine(this.Folder, "new", Constants.DownloadHistoryFile)).CompletedDownloads.Count);
            cleanUp = this.Dialog(new DeleteReleaseViewModel(this.main));
            cleanUp.ModifyIsCheckedData(cleanUp.ReleaseList[0], "SelectionChanged");
            cleanUp.NextCommand.Execute(null);
            // 2.0 keeps its old DownloadDestination, so it is deleted from Folder and not from the
            // new folder.
            Assert.False(Directory.Exists(Path.Combine(this.Folder, "P", "2.0")));
        }
    }
}
