/*
 * Tests that drive DdmService custom commands the way the service control manager would, after
 * seeding a download history, setup files, an installer parameter file or an uninstall registry
 * entry with helpers such as WriteHistory and WriteSetup. Results are read back as release states
 * or as text the service appends to the process log. The parameter file and the registry key are
 * removed in finally blocks, so a failing command leaves no state behind for later tests.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Framework.Creator;
using Ixdalin.Ddm.Logger;
using Ixdalin.Ddm.Service;
using Xunit;

namespace Ixdalin.Ddm.Tests
{
    public class ServiceTests : DownloadFolderTest
    {
        /// <summary>
        /// Uninstall entry whose DisplayVersion supplies the installed ESI version; it is removed
        /// afterwards from the 32-bit LocalMachine view.
        /// </summary>
        private const string EsiUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{DDM-TEST-ESI}";

        private readonly DdmService service = new DdmService();

        /// <summary>
        /// Delivers a custom command the way the service control manager does.
        /// </summary>
        private void Deliver(DdmServiceCommand command)
        {
            // OnCustomCommand is protected on ServiceBase, so it is reached by reflection, and the
            // command is cast to int because that is the parameter type it takes.
            typeof(ServiceBase).GetMethod("OnCustomCommand", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this.service, new object[] { (int)command });
        }

        [Fact]
        public void InstallCommandInstallsTheProductsOfTheParameterFile()
        {
            WriteHistory(Release("STAR_DIAGNOSIS", "2.0", ReleaseState.VerificationCompleted), Release("OTHER", "2.0", ReleaseState.VerificationCompleted));
            WriteSetup("STAR_DIAGNOSIS", "2.0");
            WriteSetup("OTHER", "2.0");
            try
            {
                // The parameter file names only STAR_DIAGNOSIS, so OTHER must keep its state even
                // though its setup also exists.
                InstallerParameterCreator.WriteInstallerParameters(new[] { "STAR_DIAGNOSIS" }, "IKEY", "en", 0, null);
                Deliver(DdmServiceCommand.Install);
            }
            finally
            {
                CommonMethods.DeleteInstallerParameterFile();
            }

            Assert.Equal(ReleaseState.InstallationFailed, DownloadState("STAR_DIAGNOSIS", "2.0"));
            Assert.Equal(ReleaseState.VerificationCompleted, DownloadState("OTHER", "2.0"));
            // Exactly one installation state entry must be recorded, one for the single requested
            // product.
            Assert.Equal(ReleaseState.InstallationFailed, Assert.Single(InstallationStates()).Value);
        }

        [Fact]
        public void EsiNetworkInstallationStartsTheSetupOfTheNewestDownloadedFullReleaseOfTheChain()
        {
            // 2.1 is an intermediate update on top of 2.0, so it must not be chosen as the full
            // release to install.
            var intermediate = Release(Esi, "2.1", ReleaseState.VerificationCompleted, "2.0");
            intermediate.IsReleaseTypeIU = true;
            // Chain: 1.0 installed, 2.0 full and verified, 2.1 intermediate, 3.0 needing 2.5 which
            // is absent, 4.0 still downloading; the expected pick is therefore 2.0.
            WriteHistory(Release(Esi, "1.0", ReleaseState.Installed), Release(Esi, "2.0", ReleaseState.VerificationCompleted), intermediate, Release(Esi, "3.0", ReleaseState.VerificationCompleted, "2.5"), Release(Esi, "4.0", ReleaseState.Downloading));
            string log = Path.Combine(LogManager.LogFilePath, System.Diagnostics.Process.GetCurrentProcess().ProcessName + ".log");
            // Remembering the current log length lets the assertions look only at text written by
            // this delivery.
            long logLength = File.Exists(log) ? new FileInfo(log).Length : 0;
            try
            {
                CommonMethods.SetRegistryKeyValue(EsiUninstallKey, "DisplayVersion", "1.5");
                Deliver(DdmServiceCommand.EsiNetworkinstallation);
            }
            finally
            {
                Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32).DeleteSubKeyTree(EsiUninstallKey, false);
            }

            string written = File.ReadAllText(log).Substring((int)logLength);
            Assert.Contains("ESI[tronic]2.0 installed version - 1.5", written);
            Assert.Contains("Network installer file path - " + Path.Combine(this.Folder, Esi, "2.0", "ESItronic_20", @"Software\setup_unc.exe") + ", parameter - /LANG=en", written);

            // Without an installed version; 3.0 needs 2.5, whose download failed.
            WriteHistory(Release(Esi, "2.0", ReleaseState.VerificationCompleted), Release(Esi, "2.5", ReleaseState.DownloadFailed), Release(Esi, "3.0", ReleaseState.VerificationCompleted, "2.5"));
            Deliver(DdmServiceCommand.EsiNetworkinstallation);
            // The new text starts after the earlier baseline plus the text already checked.
            written = File.ReadAllText(log).Substring(written.Length + (int)logLength);
            Assert.Contains("ESI[tronic]2.0 installed version - 0.0", written);
            Assert.Contains("Network installer file path - " + Path.Combine(this.Folder, Esi, "2.0", "ESItronic_20", @"Software\setup_unc.exe"), written);

            // Without a download history no release is found.
            File.Delete(Path.Combine(this.Folder, Constants.DownloadHistoryFile));
            // Resets the baseline so only the message from the next delivery is searched.
            logLength = new FileInfo(log).Length;
            Deliver(DdmServiceCommand.EsiNetworkinstallation);
            Assert.Contains("ESI network installation version could not be found", File.ReadAllText(log).Substring((int)logLength));
        }
    }
}
