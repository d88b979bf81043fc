/*
 * Five log levels, from Trace at 0 up to Error at 4.
 */
namespace ZalreRio.REST.ARiA
{
    public enum AriaLogLevel
    {
        Trace = 0,
        Debug = 1,
        Info = 2,
        Warning = 3,
        Error = 4,
    }
}
