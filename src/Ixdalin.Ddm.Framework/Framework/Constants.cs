using System;
using System.IO;

namespace Ixdalin.Ddm.Framework
{
    /// <summary>
    /// Names shared by the DDM programs.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The resources of the LocalizedResources assembly that GetLocalizedText reads from.
        /// </summary>
        public static readonly string[] LocalizedResources = { "ApplicationText", "Messages" };

        /// <summary>
        /// The installation history, beside the download history in the download folder.
        /// </summary>
        public const string InstallationHistoryFile = "InstallationHistory.xml";

        /// <summary>
        /// The download history, in the download folder.
        /// </summary>
        public const string DownloadHistoryFile = "DownloadHistory.xml";

        /// <summary>
        /// The EULA document, shipped beside the program; its checksum tells whether it changed.
        /// </summary>
        public static readonly string EulaFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Eula", "Eula.rtf");

        /// <summary>
        /// The second EULA document, shipped beside the program.
        /// </summary>
        public static readonly string EulaIt2FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Eula", "EulaIt.rtf");
    }
}
