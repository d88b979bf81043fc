namespace PRIVIVIK.Log;

/// <summary>The log thresholds the hub announces and the Shell follows, from most to least verbose.</summary>
public enum LogLevel
{
    Trace,
    Debug,
    Info,
    Warn,
    Error,
}
