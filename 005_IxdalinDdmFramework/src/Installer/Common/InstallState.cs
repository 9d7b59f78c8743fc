using Ixdalin.Ddm.Framework;

namespace Ixdalin.Ddm.Installer.Common
{
    /// <summary>
    /// The installation states that InstallUtil writes into the history files; the numbers are
    /// those of ReleaseState.
    /// </summary>
    public enum InstallState
    {
        INSTALLING = ReleaseState.Installing,

        /// <summary>
        /// An installation that the end of the user's session broke off.
        /// </summary>
        INSTALLATION_ABORTED = ReleaseState.InstallationFailed
    }
}
