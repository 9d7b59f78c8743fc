using System;

namespace Ixdalin.Ddm.Framework.Common
{
    /// <summary>
    /// Callbacks between the parts of the DDM program; each is set by the part that acts on it.
    /// </summary>
    public class DdmDelegates
    {
        public Action DelegateUpdateDefaultResourceTexts;

        public Action<InformationBarModel> DelegateUpdateInfoBarOnLessDisk;

        public Action DelegateShowDdmUi;

        public Action DelegateShowInstallableUpdateBadge;

        public Action DelegateResetAutomaticSearchInterval;

        public Action DelegateShowInstallUpdates;

        /// <summary>
        /// Recomputes the drive figures of the download folder, after releases were deleted.
        /// </summary>
        public Action DelegateUpdateDriveDetails;

        /// <summary>
        /// Follows a new download folder: the history watcher watches the history file there.
        /// </summary>
        public Action DelegateDownloadFolderChanged;
    }
}
