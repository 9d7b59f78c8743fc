namespace Ixdalin.Ddm.Logger
{
    /// <summary>
    /// Log levels, in rising order of severity.
    /// </summary>
    public enum LogLevelStates
    {
        Trace = 0,
        Debug = 1,
        Information = 2,
        Functional = 3,
        Warning = 4,
        Error = 5,
        Fatal = 6
    }
}
