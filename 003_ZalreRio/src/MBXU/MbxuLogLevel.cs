/*
 * Five log levels, numbered 0 for Trace up to 4 for Error.
 */
using System.Diagnostics;
namespace MBXU
{
    public enum MbxuLogLevel
    {
        Trace = 0,
        Debug = 1,
        Info = 2,
        Warn = 3,
        Error = 4,
    }
}
