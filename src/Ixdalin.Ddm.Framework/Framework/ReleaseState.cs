namespace Ixdalin.Ddm.Framework
{
    /// <summary>
    /// The state of a release in the history files. The numbers are stored, so they never change;
    /// every state before VerificationCompleted is a release that is not yet usable, and a verified
    /// release is ready to install.
    /// </summary>
    public static class ReleaseState
    {
        public const int NotStarted = 0;
        public const int Downloading = 1;
        public const int Cancelled = 2;
        public const int DownloadFailed = 3;
        public const int ChecksumFailed = 4;
        public const int VerificationCompleted = 20;
        public const int Ready = VerificationCompleted;
        public const int Installing = 40;
        public const int Installed = 50;
        public const int InstallationFailed = 60;
    }

    /// <summary>
    /// Commands of the DDM service, sent as custom service control codes.
    /// </summary>
    public enum DdmServiceCommand
    {
        Install = 128,
        Resume = 129,
        StartBits = 130,
        StartDdmApplication = 131,
        ForceRelaunchDdmApplication = 132,
        MinimizeOnStart = 133,
        LaunchESI = 134,
        EsiNetworkinstallation = 135,
        LaunchESIUrl = 136,
        LaunchTruck = 137
    }

    /// <summary>
    /// Commands that the installers send to the DDM service; a number that is no DdmServiceCommand
    /// makes the service pause.
    /// </summary>
    public enum CommandOptions
    {
        ESIWindowsAutomation = DdmServiceCommand.LaunchESI,
        Stop = 200
    }
}
