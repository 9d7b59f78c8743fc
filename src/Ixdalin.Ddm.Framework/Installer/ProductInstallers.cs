using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixdalin.Ddm.Dto.BITSWrapper;
using Ixdalin.Ddm.Framework.DownloadWrapper;
using Ixdalin.Ddm.Framework.ReleaseChain;

namespace Ixdalin.Ddm.Installer
{
    /// <summary>
    /// Installs a product whose downloaded file is its setup, such as DDM and STAR_DIAGNOSIS.
    /// </summary>
    public class ProductInstaller : BaseInstaller
    {
        public ProductInstaller(string historyFolder, string productName)
            : base(historyFolder, productName)
        {
        }

        protected override string GetSetupPath(BitsJobWrapper release, string releaseFolder)
        {
            return Path.Combine(releaseFolder, release.FileName ?? string.Empty);
        }
    }

    /// <summary>
    /// Installs ESI[tronic] 2.0, whose releases are extracted: the setup lies beside the network
    /// setup that the service starts, and only releases of the contract's release chain are
    /// installed.
    /// </summary>
    public class EsiInstaller : BaseInstaller
    {
        public const string EsiProductName = "ESI[tronic] 2.0";

        private readonly string ikey;

        public EsiInstaller(string historyFolder, string ikey)
            : base(historyFolder, EsiProductName)
        {
            this.ikey = ikey;
        }

        protected override string GetSetupPath(BitsJobWrapper release, string releaseFolder)
        {
            return Path.Combine(releaseFolder, "ESItronic_20", "Software", "setup.exe");
        }

        protected override bool IsInstallable(BitsJobWrapper release)
        {
            List<System.Version> chain = new EsiReleaseChain(EsiProductName, this.CompletedDownloads.ToList<JobWrapper>(), true, this.ikey).GetLinkedReleases(null);
            return chain.Contains(new System.Version(release.ReleaseTag));
        }
    }
}
