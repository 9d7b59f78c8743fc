namespace Ixdalin.Ddm.Ui.Properties
{
    using System.Configuration;

    /// <summary>
    /// The user's own settings of the DDM program.
    /// </summary>
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        private static readonly Settings DefaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return DefaultInstance; }
        }

        /// <summary>
        /// Whether the message about downloaded service information is shown.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ShowServiceInfoUpdate
        {
            get { return (bool)this["ShowServiceInfoUpdate"]; }
            set { this["ShowServiceInfoUpdate"] = value; }
        }
    }
}
