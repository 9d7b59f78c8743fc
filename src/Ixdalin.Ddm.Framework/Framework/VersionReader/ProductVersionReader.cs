using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Framework.DownloadWrapper;
using Ixdalin.Ddm.Logger;

namespace Ixdalin.Ddm.Framework.VersionReader
{
    /// <summary>
    /// Finds the installed version of a product through the uninstall registry key of its
    /// installer's GUID.
    /// </summary>
    public static class ProductVersionReader
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        private static readonly ConcurrentDictionary<string, string> ProductGuids = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Registers the GUID of the product's installer, replacing an earlier one.
        /// </summary>
        public static void UpdateProductGuidToList(string productName, string productGuid)
        {
            ProductGuids[productName] = productGuid;
        }

        /// <summary>
        /// The installed version of the product: the DisplayVersion of its uninstall key, else the
        /// newest of the releases that the history records as installed; 0.0 when neither is known.
        /// </summary>
        /// <param name="productName">The product</param>
        /// <param name="jobs">The product's releases in the download history</param>
        public static Version GetProductVersion(string productName, List<JobWrapper> jobs)
        {
            string productGuid;
            Version version;
            if (ProductGuids.TryGetValue(productName, out productGuid) && !string.IsNullOrEmpty(productGuid)
                && Version.TryParse(CommonMethods.GetRegistryKeyValue(UninstallKey + productGuid, "DisplayVersion", string.Empty), out version))
            {
                return version;
            }

            LogManager.GetInstance().WriteLog(string.Format("{0} - no installed version in the registry", productName), LogLevelStates.Debug);
            return jobs.Where(item => item.ReleaseState == ReleaseState.Installed && Version.TryParse(item.ReleaseTag, out version))
                .Select(item => new Version(item.ReleaseTag)).OrderBy(item => item).LastOrDefault() ?? new Version(0, 0);
        }
    }
}
