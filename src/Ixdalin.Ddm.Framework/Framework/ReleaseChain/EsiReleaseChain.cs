using System;
using System.Collections.Generic;
using System.Linq;
using Ixdalin.Ddm.Framework.DownloadWrapper;
using Ixdalin.Ddm.Logger;

namespace Ixdalin.Ddm.Framework.ReleaseChain
{
    /// <summary>
    /// The chain of a product's downloaded releases: a release that depends on nothing starts a
    /// chain, and a release belongs to it when every release it depends on is downloaded and one
    /// of them belongs to it. Only releases that passed verification count as downloaded.
    /// </summary>
    public class EsiReleaseChain
    {
        private readonly Dictionary<Version, JobWrapper> releases = new Dictionary<Version, JobWrapper>();

        /// <param name="productName">The product</param>
        /// <param name="completedDownloads">The releases of the download history</param>
        /// <param name="includeIntermediateUpdates">Whether intermediate updates belong to the chain</param>
        /// <param name="ikey">The IKey of the contract whose releases the history holds; may be null</param>
        public EsiReleaseChain(string productName, List<JobWrapper> completedDownloads, bool includeIntermediateUpdates, string ikey)
        {
            LogManager.GetInstance().WriteLog(string.Format("Release chain of {0}, IKey {1}", productName, ikey), LogLevelStates.Debug);
            foreach (var release in completedDownloads.Where(item => productName.Equals(item.ProductName, StringComparison.OrdinalIgnoreCase) && item.ReleaseState >= ReleaseState.VerificationCompleted && (includeIntermediateUpdates || !item.IsReleaseTypeIU)))
            {
                Version version;
                if (Version.TryParse(release.ReleaseTag, out version))
                {
                    this.releases[version] = release;
                }
            }
        }

        /// <summary>
        /// The versions of the releases linked to the start release, the start included, in
        /// ascending order; the whole chain when the start is null.
        /// </summary>
        /// <param name="start">The release to start from, or null</param>
        public List<Version> GetLinkedReleases(Version start)
        {
            var linked = new HashSet<Version>(this.releases.Keys.Where(version => start == null ? DependsOn(this.releases[version]).Count == 0 : version == start));
            bool added = true;
            while (added)
            {
                added = false;
                foreach (var release in this.releases.Where(item => !linked.Contains(item.Key)).ToList())
                {
                    var dependencies = DependsOn(release.Value);
                    if (dependencies.All(version => version != null && this.releases.ContainsKey(version)) && dependencies.Any(linked.Contains))
                    {
                        linked.Add(release.Key);
                        added = true;
                    }
                }
            }

            return linked.OrderBy(version => version).ToList();
        }

        private static List<Version> DependsOn(JobWrapper release)
        {
            Version version = null;
            return (release.DependsOn ?? new List<string>()).Select(tag => Version.TryParse(tag, out version) ? version : null).ToList();
        }
    }
}
