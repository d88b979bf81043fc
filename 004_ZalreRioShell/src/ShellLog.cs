/*
 * Named Loggers forward to ShellLog.Write, which drops lines below a static threshold. Write
 * stamps each line with local time, level and name, sends it to the debug stream, then appends it
 * to FilePath under a lock. Until FilePath is set, lines reach only the debug stream. The Logger
 * format overloads fill placeholders by position before writing.
 */
using System.Text;

namespace ZalreRio.Shell;

/// <summary>The Shell's log: one file (zalrerio-shell.log next to the config), filtered by level.</summary>
public static class ShellLog
{
    // Trace=0 … Error=4, the order of PRIVIVIK.Log.LogLevel.
    internal static readonly string[] LevelNames = { "Trace", "Debug", "Info", "Warn", "Error" };
    private static readonly object _gate = new();
    /// <summary>
    /// Index into LevelNames; 2 is Info. Volatile so a SetLevel on one thread is seen by logging
    /// threads.
    /// </summary>
    private static volatile int _level = 2;

    private static string? _filePath;

    /// <summary>The log file (its folder is created); null writes nowhere but the debug stream.</summary>
    public static string? FilePath
    {
        get => _filePath;
        set
        {
            // The folder is made when the path is set, so Write only appends.
            if (value != null) Directory.CreateDirectory(Path.GetDirectoryName(value)!);
            _filePath = value;
        }
    }

    /// <summary>Threshold by name (trace, debug, info, warn/warning, error); an unknown name keeps Info.</summary>
    public static void SetLevel(string? name)
    {
        var i = Array.FindIndex(LevelNames, n => string.Equals(n, name?.Trim(), StringComparison.OrdinalIgnoreCase));
        // "warning" is not in LevelNames, so it maps to 3 here; null or unknown names fall to 2.
        // Example: " WARN " trims to index 3, "verbose" gives 2.
        _level = i >= 0 ? i : string.Equals(name?.Trim(), "warning", StringComparison.OrdinalIgnoreCase) ? 3 : 2;
    }

    public static bool IsTraceEnabled => IsEnabled(0);

    /// <summary>
    /// A line passes when its level is at or above the threshold: at 2, Debug (1) is dropped and
    /// Warn (3) is written.
    /// </summary>
    internal static bool IsEnabled(int level) => level >= _level;

    public static Logger GetLogger(string name) => new(name);

    internal static void Write(int level, string name, string message)
    {
        if (!IsEnabled(level)) return;
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{LevelNames[level].ToUpperInvariant()}] [{name}] {message}";
        System.Diagnostics.Debug.WriteLine(line);
        // Read once, so a concurrent change of FilePath cannot switch files between the null check
        // and the append.
        var path = FilePath;
        if (path == null) return;
        try
        {
            // The lock serializes appends from this process's threads; UTF8Encoding(false) writes
            // no byte-order mark.
            lock (_gate) File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(false));
        }
        catch
        {
            // ALLOW-EMPTY-CATCH: a log line that cannot be written must not fail its caller.
        }
    }
}

/// <summary>Named logger; templates fill {0} and {Name} placeholders in order of appearance.</summary>
public sealed class Logger
{
    private readonly string _name;
    internal Logger(string name) { _name = name; }

    public bool IsTraceEnabled => ShellLog.IsEnabled(0);

    public void Trace(string message) => ShellLog.Write(0, _name, message);
    /// <summary>
    /// Trace and Debug check the level before formatting to skip the cost. Info, Warn and Error
    /// always format and leave filtering to Write.
    /// </summary>
    public void Trace(string format, params object?[] args) { if (ShellLog.IsEnabled(0)) Trace(Format(format, args)); }
    public void Debug(string message) => ShellLog.Write(1, _name, message);
    public void Debug(string format, params object?[] args) { if (ShellLog.IsEnabled(1)) Debug(Format(format, args)); }
    public void Info(string message) => ShellLog.Write(2, _name, message);
    public void Info(string format, params object?[] args) => Info(Format(format, args));
    public void Warn(string message) => ShellLog.Write(3, _name, message);
    public void Warn(string format, params object?[] args) => Warn(Format(format, args));
    public void Error(string message) => ShellLog.Write(4, _name, message);
    public void Error(string format, params object?[] args) => Error(Format(format, args));
    /// <summary>
    /// The stack trace follows a newline, so this entry spans several lines in the file.
    /// </summary>
    public void Error(Exception ex, string message) => Error(message + ": " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
    public void Error(Exception ex, string format, params object?[] args) => Error(ex, Format(format, args));

    /// <summary>
    /// Each {…} takes the next argument whatever is inside it: "Opened {0} via {Name}" with ("a",
    /// "b") gives "Opened a via b". A null argument prints "null", and a placeholder past the last
    /// argument prints "(null)". Extra arguments are ignored.
    /// </summary>
    private static string Format(string format, object?[]? args)
    {
        if (args == null || args.Length == 0) return format;
        var sb = new StringBuilder(format.Length + args.Length * 8);
        int argIdx = 0, pos = 0;
        while (pos < format.Length)
        {
            int open = format.IndexOf('{', pos);
            int close = open < 0 ? -1 : format.IndexOf('}', open);
            // A '{' with no later '}' ends the substitution; the rest of the template is copied as
            // it is.
            if (close < 0) break;
            sb.Append(format, pos, open - pos);
            sb.Append(argIdx < args.Length ? args[argIdx++]?.ToString() ?? "null" : "(null)");
            pos = close + 1;
        }
        return sb.Append(format, pos, format.Length - pos).ToString();
    }
}
