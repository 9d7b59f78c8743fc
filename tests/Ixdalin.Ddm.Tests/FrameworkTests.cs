/*
 * Checks the shared framework helpers: settings saved and read back, XML history save and load,
 * localized text lookup, command-line capture and hex key comparison. Each test instance gets its
 * own temporary folder, created in the constructor and deleted in Dispose, and calls
 * CommonMethods.Initialize first. The helpers keep static state such as
 * CommonMethods.CommandLineArgs, and the settings file has one fixed path. For those reasons the
 * assembly attribute turns off parallel test runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Dto.BITSWrapper;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixdalin.Ddm.Tests
{
    public class FrameworkTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own uniquely
        /// named folder under the temporary path.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ddm-tests-" + Guid.NewGuid().ToString("N"));

        public FrameworkTests()
        {
            Directory.CreateDirectory(this.folder);
            CommonMethods.Initialize();
        }

        public void Dispose()
        {
            // The recursive delete also removes the history files the tests wrote into the folder.
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void SettingsAreWrittenAndReadBackAndDefaultWhenTheFileIsMissing()
        {
            // The settings file lives at one fixed path outside the test folder, so its current
            // text is kept here and put back in finally; null records that there was no file.
            string saved = File.Exists(DdmSettings.SettingsFilePath) ? File.ReadAllText(DdmSettings.SettingsFilePath) : null;
            try
            {
                File.Delete(DdmSettings.SettingsFilePath);
                var settings = new DdmSettings();
                // With the file deleted, ReadSettings returns false and the instance keeps its
                // defaults.
                Assert.False(settings.ReadSettings());
                Assert.Equal("en", settings.Language);
                // The history path is built from the download folder plus the history file name,
                // so it follows DownloadFolderPath; the read-back check below confirms it moves
                // with the folder.
                Assert.Equal(Path.Combine(settings.DownloadFolderPath, Constants.DownloadHistoryFile), settings.DownloadHistoryFilePath);

                settings.Language = "de";
                settings.DownloadFolderPath = this.folder;
                settings.EulaAccepted = true;
                settings.WriteSettings();

                // A fresh instance makes the asserted values come from the file on disk, not from
                // the object that wrote them.
                var readBack = new DdmSettings();
                Assert.True(readBack.ReadSettings());
                Assert.Equal("de", readBack.Language);
                Assert.True(readBack.EulaAccepted);
                Assert.Equal(Path.Combine(this.folder, Constants.DownloadHistoryFile), readBack.DownloadHistoryFilePath);
            }
            finally
            {
                // The file is deleted first, so if none existed before, none is left behind.
                File.Delete(DdmSettings.SettingsFilePath);
                if (saved != null)
                {
                    File.WriteAllText(DdmSettings.SettingsFilePath, saved);
                }
            }
        }

        [Fact]
        public void HistoriesAreWrittenAndReadBack()
        {
            string downloadFile = Path.Combine(this.folder, Constants.DownloadHistoryFile);
            var history = new DownloadHistory { CustomerNumber = "4711" };
            history.CompletedDownloads.Add(new BitsJobWrapper { JobId = Guid.NewGuid(), ProductName = "DDM", ReleaseTag = "2.1.0", ReleaseState = ReleaseState.Ready });
            CommonMethods.SaveHistory(downloadFile, history);

            var readHistory = CommonMethods.Deserialize<DownloadHistory>(downloadFile);
            Assert.Equal("4711", readHistory.CustomerNumber);
            Assert.Equal(history.CompletedDownloads[0].JobId, readHistory.CompletedDownloads[0].JobId);
            Assert.Equal(ReleaseState.Ready, readHistory.CompletedDownloads[0].ReleaseState);

            string installationFile = Path.Combine(this.folder, Constants.InstallationHistoryFile);
            // SaveHistory takes a bare collection as well as a DownloadHistory, and Deserialize
            // reads it back by the type argument.
            CommonMethods.SaveHistory(installationFile, new ObservableCollection<InstallationDto> { new InstallationDto { ProductName = "DDM", ReleaseState = ReleaseState.Installing } });
            var installations = CommonMethods.Deserialize<ObservableCollection<InstallationDto>>(installationFile);
            Assert.Equal(ReleaseState.Installing, Assert.Single(installations).ReleaseState);
        }

        [Fact]
        public void DeserializeGivesNullForAMissingOrBrokenFile()
        {
            string file = Path.Combine(this.folder, "broken.xml");
            // An absent file and a truncated XML document both give null rather than an exception.
            Assert.Null(CommonMethods.Deserialize<DownloadHistory>(file));
            File.WriteAllText(file, "<DownloadHistory><Compl");
            Assert.Null(CommonMethods.Deserialize<DownloadHistory>(file));
        }

        [Fact]
        public void TextsAreReadForACultureAndFallBackToTheDefaultText()
        {
            // Before any resource file is read, an unknown key gives back the supplied default.
            Assert.Equal("default", CommonMethods.GetLocalizedText("NoSuchKey", "default"));
            foreach (string resource in Constants.LocalizedResources)
            {
                // Every localized resource is read for de-DE; the assertions that follow expect
                // these English texts for the two known keys.
                CommonMethods.ReadResourceFile(new CultureInfo("de-DE"), resource);
            }

            Assert.Equal("Exit DDM", CommonMethods.GetLocalizedText("MessageExitDDM", "default"));
            Assert.Equal("Continue", CommonMethods.GetLocalizedText("btnContinue", "default"));
            Assert.Equal("default", CommonMethods.GetLocalizedText("NoSuchKey", "default"));
        }

        [Fact]
        public void ReadArgumentsKeepsTheCommandLine()
        {
            var args = new[] { "/minimized" };
            CommonMethods.ReadArguments(args, "DDM");
            // Assert.Same checks that the very array passed in is kept, not a copy of it.
            Assert.Same(args, CommonMethods.CommandLineArgs);
        }

        [Fact]
        public void HexValuesOfDifferentlyWrittenKeysAreEqual()
        {
            // A "0x" prefix, leading zeros and letter case do not change the value, while a
            // different last digit does.
            Assert.Equal(CommonMethods.GetHexValue("0x00ab12"), CommonMethods.GetHexValue("AB12"));
            Assert.NotEqual(CommonMethods.GetHexValue("AB12"), CommonMethods.GetHexValue("AB13"));
        }
    }
}
