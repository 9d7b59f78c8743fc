namespace Ixdalin.Ddm.Logger
{
    /// <summary>
    /// Log levels, in rising order of severity. The upper-case and short names are aliases of the
    /// same levels.
    /// </summary>
    public enum LogLevelStates
    {
        Trace = 0,
        TraceData = 0,
        Debug = 1,
        DEBUG = 1,
        Information = 2,
        Info = 2,
        INFO = 2,
        Functional = 3,
        Warning = 4,
        WARN = 4,
        WARNING = 4,
        Error = 5,
        ERROR = 5,
        Fatal = 6
    }
}
