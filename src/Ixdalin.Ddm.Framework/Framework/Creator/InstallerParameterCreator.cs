using System;
using System.Collections.Generic;
using System.IO;
using Ixdalin.Ddm.Logger;

namespace Ixdalin.Ddm.Framework.Creator
{
    /// <summary>
    /// Writes InstallerParameter.txt, from which the DDM service's Install command reads what it
    /// installs.
    /// </summary>
    public static class InstallerParameterCreator
    {
        /// <summary>
        /// The parameter file, in the download manager's program data.
        /// </summary>
        public static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixdalin", "DownloadManager", "InstallerParameter.txt");

        /// <summary>
        /// Writes the one line "products;ikey;language;smart IKey;ESI version" that the service
        /// splits at ';'.
        /// </summary>
        /// <param name="products">The products to install, e.g. "DDM", "ESI[tronic] 2.0"</param>
        /// <param name="ikey">The IKey of the contract</param>
        /// <param name="language">The language of the setups</param>
        /// <param name="smartIkey">The smart IKey</param>
        /// <param name="esiInstalledVersion">The installed ESI[tronic] 2.0 version; null when it is not installed</param>
        public static void WriteInstallerParameters(IEnumerable<string> products, string ikey, string language, int smartIkey, Version esiInstalledVersion)
        {
            string line = string.Join(";", string.Join(",", products), ikey, language, smartIkey, esiInstalledVersion ?? new Version(0, 0));
            LogManager.GetInstance().WriteLog(string.Format("Writing {0} - {1}", FilePath, line), LogLevelStates.Information);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, line);
        }
    }
}
