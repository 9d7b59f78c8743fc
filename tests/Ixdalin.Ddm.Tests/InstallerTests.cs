/*
 * Checks installation of downloaded releases, the linking of release chains and the lookup of
 * installed product versions. DownloadFolderTest writes a settings file that points at a fresh
 * temporary download folder and names the framework assembly as the DDM installation. Its helpers
 * write a download history and unsigned setups, then read download and installation states back
 * from the history files. Each test first writes the history and setups, then runs the installer
 * code, then reads the states from disk. The installer works from the files, not from objects the
 * test holds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Dto.BITSWrapper;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Framework.DownloadWrapper;
using Ixdalin.Ddm.Framework.ReleaseChain;
using Ixdalin.Ddm.Framework.VersionReader;
using Ixdalin.Ddm.Service;
using Xunit;

namespace Ixdalin.Ddm.Tests
{
    /// <summary>
    /// A download folder in the temporary folder that the settings file points to while a test runs;
    /// the settings file is restored afterwards.
    /// </summary>
    public abstract class DownloadFolderTest : IDisposable
    {
        /// <summary>
        /// The product name contains brackets and spaces, and WriteSetup also uses it as a folder
        /// name.
        /// </summary>
        protected const string Esi = "ESI[tronic] 2.0";

        /// <summary>
        /// A unique folder per test instance keeps each test's history and setup files apart.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "ddm-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Field initializers run before the constructor body, so the existing settings text is
        /// captured before the constructor overwrites the file.
        /// </summary>
        private readonly string savedSettings = File.Exists(DdmSettings.SettingsFilePath) ? File.ReadAllText(DdmSettings.SettingsFilePath) : null;

        protected DownloadFolderTest()
        {
            Directory.CreateDirectory(this.Folder);
            CommonMethods.Initialize();
            // The framework library's file version 1.0.0.0 stands for the installed DDM.
            new DdmSettings { DownloadFolderPath = this.Folder, DdmInstallationPath = typeof(CommonMethods).Assembly.Location }.WriteSettings();
        }

        /// <summary>
        /// When no settings file existed before, the one written by the constructor is deleted and
        /// not replaced.
        /// </summary>
        public void Dispose()
        {
            File.Delete(DdmSettings.SettingsFilePath);
            if (this.savedSettings != null)
            {
                File.WriteAllText(DdmSettings.SettingsFilePath, this.savedSettings);
            }

            Directory.Delete(this.Folder, true);
        }

        /// <summary>
        /// Builds one release with a single file "setup.exe"; state is one of the ReleaseState
        /// integers, and dependsOn lists the tags of releases it needs.
        /// </summary>
        protected static BitsJobWrapper Release(string product, string tag, int state, params string[] dependsOn)
        {
            return new BitsJobWrapper { ProductName = product, ReleaseTag = tag, ReleaseState = state, FileName = "setup.exe", DependsOn = dependsOn.ToList(), FileInformation = new List<FileInformationDto> { new FileInformationDto { FileName = "setup.exe" } } };
        }

        protected void WriteHistory(params BitsJobWrapper[] releases)
        {
            var history = new DownloadHistory();
            releases.ToList().ForEach(history.CompletedDownloads.Add);
            // The ESI product is always recorded as selected, with a test GUID, alongside whatever
            // releases are passed.
            history.SelectedProducts.Add(new ProductInfoHistoryDto { ProductName = Esi, ProductGuid = "{DDM-TEST-ESI}" });
            // The history is saved into the folder the settings point to, which is where the
            // installer code reads it.
            CommonMethods.SaveHistory(Path.Combine(this.Folder, Constants.DownloadHistoryFile), history);
        }

        /// <summary>
        /// Writes a setup that is not signed into the release's folder.
        /// </summary>
        protected void WriteSetup(string product, string tag)
        {
            Directory.CreateDirectory(Path.Combine(this.Folder, product, tag));
            // The file sits at Folder/product/tag/setup.exe and its text is not a signed
            // executable, so a signature check on it fails.
            File.WriteAllText(Path.Combine(this.Folder, product, tag, "setup.exe"), "MZ not signed");
        }

        protected int DownloadState(string product, string tag)
        {
            // Single throws when the release is absent or listed twice, so every call expects
            // exactly one match.
            return CommonMethods.Deserialize<DownloadHistory>(Path.Combine(this.Folder, Constants.DownloadHistoryFile)).CompletedDownloads.Single(item => item.ProductName == product && item.ReleaseTag == tag).ReleaseState;
        }

        protected Dictionary<string, int> InstallationStates()
        {
            // When no installation history was written, the result is an empty dictionary rather
            // than an error.
            var installations = CommonMethods.Deserialize<ObservableCollection<InstallationDto>>(Path.Combine(this.Folder, Constants.InstallationHistoryFile)) ?? new ObservableCollection<InstallationDto>();
            // Keys are "product tag", for example "STAR_DIAGNOSIS 2.0"; ToDictionary throws if a
            // release was recorded twice.
            return installations.ToDictionary(item => item.ProductName + " " + item.ReleaseTag, item => item.ReleaseState);
        }
    }

    public class InstallerTests : DownloadFolderTest
    {
        [Fact]
        public void InstallerInitiatorInstallsTheNewestReadyReleaseOfEachProductAndRecordsFailedSetups()
        {
            // Each product has several releases in different states, to show which one the
            // installer picks: the newest Ready or VerificationCompleted release that is newer
            // than the installed one and whose dependencies are downloaded.
            WriteHistory(
                Release("DDM", "1.0.0", ReleaseState.VerificationCompleted),
                Release("STAR_DIAGNOSIS", "1.0", ReleaseState.Installed),
                Release("STAR_DIAGNOSIS", "2.0", ReleaseState.VerificationCompleted),
                Release("STAR_DIAGNOSIS", "3.0", ReleaseState.Downloading),
                Release(Esi, "1.0", ReleaseState.Ready),
                Release(Esi, "2.0", ReleaseState.Ready),
                Release(Esi, "3.0", ReleaseState.Ready, "2.5"));
            // Only STAR_DIAGNOSIS 2.0 gets a setup file; ESI 2.0 gets none.
            WriteSetup("STAR_DIAGNOSIS", "2.0");

            // The first argument lists the products, separated by commas; the installation runs
            // during construction, because the states are checked right after it.
            var initiator = new InstallerInitiator(new[] { "DDM,STAR_DIAGNOSIS," + Esi, "IKEY", "de", "0", "1.0" });

            // DDM 1.0.0 is not newer than the installed 1.0.0.0, so the other products are installed.
            Assert.False(initiator.DdmInstalling);
            Assert.Equal(ReleaseState.VerificationCompleted, DownloadState("DDM", "1.0.0"));
            // STAR_DIAGNOSIS 2.0: its setup is not signed (under Mono nothing is trusted).
            Assert.Equal(ReleaseState.InstallationFailed, DownloadState("STAR_DIAGNOSIS", "2.0"));
            // A release still downloading is left as it was.
            Assert.Equal(ReleaseState.Downloading, DownloadState("STAR_DIAGNOSIS", "3.0"));
            // ESI 3.0 needs 2.5, which is not downloaded; 2.0 is newer than the installed 1.0 but its setup is missing.
            Assert.Equal(ReleaseState.Ready, DownloadState(Esi, "3.0"));
            Assert.Equal(ReleaseState.Ready, DownloadState(Esi, "1.0"));
            Assert.Equal(ReleaseState.InstallationFailed, DownloadState(Esi, "2.0"));
            // The installation history records only the two attempts that failed, with their
            // product and tag.
            Assert.Equal(new Dictionary<string, int> { { "STAR_DIAGNOSIS 2.0", ReleaseState.InstallationFailed }, { Esi + " 2.0", ReleaseState.InstallationFailed } }, InstallationStates());
        }

        [Fact]
        public void NothingIsInstalledWhenTheNewestReadyReleaseIsInstalledOrNotNewerThanTheInstalledVersion()
        {
            // STAR_DIAGNOSIS 2.0 is newest but already Installed, so the older 1.0 is not
            // installed, even though its setup exists.
            WriteHistory(Release("STAR_DIAGNOSIS", "1.0", ReleaseState.VerificationCompleted), Release("STAR_DIAGNOSIS", "2.0", ReleaseState.Installed), Release(Esi, "2.0", ReleaseState.Ready));
            WriteSetup("STAR_DIAGNOSIS", "1.0");

            Assert.False(Ixdalin.Ddm.Installer.InstallerFactory.CreateInstaller(this.Folder, "STAR_DIAGNOSIS", "").Install());
            var esiInstaller = Ixdalin.Ddm.Installer.InstallerFactory.CreateInstaller(this.Folder, Esi, null);
            // Setting the installed version to 2.0 makes ESI 2.0 not newer, so Install returns
            // false.
            esiInstaller.ProductInstalledVersion = new Version(2, 0);
            Assert.False(esiInstaller.Install());
            // No installation history is written when nothing is tried.
            Assert.Empty(InstallationStates());
            // The download state of STAR_DIAGNOSIS 1.0 is left at VerificationCompleted.
            Assert.Equal(ReleaseState.VerificationCompleted, DownloadState("STAR_DIAGNOSIS", "1.0"));
        }

        [Fact]
        public void ReleaseChainLinksReleasesWhoseDependenciesAreDownloaded()
        {
            // The list mixes out-of-order tags, dependencies, a failed download and another
            // product, to show what the chain filters out.
            var releases = new List<JobWrapper>
            {
                Release(Esi, "2.0", ReleaseState.Ready),
                Release(Esi, "1.0", ReleaseState.Ready),
                Release(Esi, "2.1", ReleaseState.Ready, "2.0"),
                Release(Esi, "2.2", ReleaseState.Ready, "2.1", "1.0"),
                Release(Esi, "3.0", ReleaseState.Ready, "2.5"),
                Release(Esi, "2.5", ReleaseState.DownloadFailed),
                Release("DDM", "4.0", ReleaseState.Ready),
            };
            // Marks 2.1 as an intermediate update, the release type the constructor flag decides
            // about.
            releases[2].IsReleaseTypeIU = true;

            var chain = new EsiReleaseChain(Esi, releases, true, null);
            // Traced: DDM 4.0 is another product; 3.0 needs 2.5, whose download failed; the rest
            // come back in ascending order, and 2.2 stays because 2.1 and 1.0 are both present.
            Assert.Equal(new[] { new Version(1, 0), new Version(2, 0), new Version(2, 1), new Version(2, 2) }, chain.GetLinkedReleases(null));
            // Starting at 2.1 returns 2.1 itself and the releases after it.
            Assert.Equal(new[] { new Version(2, 1), new Version(2, 2) }, chain.GetLinkedReleases(new Version(2, 1)));
            // Without intermediate updates 2.1 is left out, and 2.2, which needs it, with it.
            Assert.Equal(new[] { new Version(1, 0), new Version(2, 0) }, new EsiReleaseChain(Esi, releases, false, "IKEY").GetLinkedReleases(null));
        }

        [Fact]
        public void ProductVersionIsReadFromTheUninstallKeyOfTheRegisteredGuidElseFromTheInstalledReleases()
        {
            // Test keys are written under the Windows uninstall key, where the reader looks for a
            // DisplayVersion under the registered GUID.
            const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
            var jobs = new List<JobWrapper> { Release("P", "1.5", ReleaseState.Installed), Release("P", "1.2", ReleaseState.Installed), Release("P", "1.9", ReleaseState.Ready) };
            try
            {
                CommonMethods.SetRegistryKeyValue(uninstall + "{DDM-TEST-1}", "DisplayVersion", "7.1.2");
                CommonMethods.SetRegistryKeyValue(uninstall + "{DDM-TEST-2}", "DisplayVersion", "8.0");
                // Registering a new GUID for "P" replaces the earlier one, so the next lookup
                // reads 8.0 instead of 7.1.2.
                ProductVersionReader.UpdateProductGuidToList("P", "{DDM-TEST-1}");
                Assert.Equal(new Version(7, 1, 2), ProductVersionReader.GetProductVersion("P", jobs));
                ProductVersionReader.UpdateProductGuidToList("P", "{DDM-TEST-2}");
                Assert.Equal(new Version(8, 0), ProductVersionReader.GetProductVersion("P", jobs));
                ProductVersionReader.UpdateProductGuidToList("P", "{DDM-TEST-MISSING}");
                // With no uninstall entry for the GUID, the version falls back to the highest
                // Installed release, 1.5; the Ready 1.9 is ignored.
                Assert.Equal(new Version(1, 5), ProductVersionReader.GetProductVersion("P", jobs));
                // A product with no registered GUID and no releases gives 0.0.
                Assert.Equal(new Version(0, 0), ProductVersionReader.GetProductVersion("Q", new List<JobWrapper>()));
            }
            finally
            {
                // The test keys are removed from the 32-bit registry view of LocalMachine; false
                // keeps DeleteSubKeyTree from throwing when a key is absent.
                Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32).DeleteSubKeyTree(uninstall + "{DDM-TEST-1}", false);
                Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32).DeleteSubKeyTree(uninstall + "{DDM-TEST-2}", false);
            }
        }
    }
}
