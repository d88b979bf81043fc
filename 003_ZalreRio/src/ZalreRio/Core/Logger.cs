/*
 * Sends named log messages to HubLogger at five levels: Trace, Debug, Info, Warn and Error. The
 * Trace and Debug format overloads check the level before building the text, but the Info, Warn
 * and Error overloads always format first. Every exception overload turns the exception into one
 * string with FormatException, then passes it to that level's plain-message overload. Format fills
 * placeholders in the order they appear and ignores their indexes.
 */
using System;
using System.Text;

namespace ZalreRio.Core
{
    /// <summary>
    /// Named logger that forwards messages to HubLogger, filtered by log level.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Name passed to HubLogger with every message, e.g. "Cast", "Lyrics".
        /// </summary>
        private readonly string _name;
        internal Logger(string name) { _name = name; }

        /// <summary>True when Trace-level messages will produce log output.</summary>
        public bool IsTraceEnabled => HubLogger.IsLevelEnabled(LogLevel.Trace);

        /// <summary>True when Debug-level messages will produce log output.</summary>
        public bool IsDebugEnabled => HubLogger.IsLevelEnabled(LogLevel.Debug);

        // ---- Trace ----

        public void Trace(string message) =>
            HubLogger.Write(LogLevel.Trace, _name, message);

        public void Trace(string format, params object?[] args)
        {
            // Checks the level first, so Format never runs while Trace is off. The plain
            // Trace(string) overload skips this check and leaves any filtering to HubLogger.Write.
            if (!HubLogger.IsLevelEnabled(LogLevel.Trace)) return;
            HubLogger.Write(LogLevel.Trace, _name, Format(format, args));
        }

        // ---- Debug ----

        public void Debug(string message) =>
            HubLogger.Write(LogLevel.Debug, _name, message);

        public void Debug(string format, params object?[] args)
        {
            if (!HubLogger.IsLevelEnabled(LogLevel.Debug)) return;
            HubLogger.Write(LogLevel.Debug, _name, Format(format, args));
        }

        public void Debug(Exception ex, string message)
        {
            // The full exception text, stack trace included, is built before any level check, even
            // when Debug is off.
            Debug(FormatException(ex, message));
        }

        public void Debug(Exception ex, string format, params object?[] args)
        {
            Debug(ex, Format(format, args));
        }

        // ---- Info ----

        public void Info(string message) =>
            HubLogger.Write(LogLevel.Info, _name, message);

        /// <summary>
        /// Unlike Trace and Debug, this formats the message before any level check, so the
        /// formatting cost is paid even if the message is dropped.
        /// </summary>
        public void Info(string format, params object?[] args) =>
            Info(Format(format, args));

        public void Info(Exception ex, string message)
        {
            Info(FormatException(ex, message));
        }

        public void Info(Exception ex, string format, params object?[] args)
        {
            Info(ex, Format(format, args));
        }

        // ---- Warn ----

        public void Warn(string message) =>
            HubLogger.Write(LogLevel.Warn, _name, message);

        public void Warn(string format, params object?[] args) =>
            Warn(Format(format, args));

        public void Warn(Exception ex, string message)
        {
            Warn(FormatException(ex, message));
        }

        public void Warn(Exception ex, string format, params object?[] args)
        {
            Warn(ex, Format(format, args));
        }

        // ---- Error ----

        public void Error(string message) =>
            HubLogger.Write(LogLevel.Error, _name, message);

        public void Error(string format, params object?[] args) =>
            Error(Format(format, args));

        public void Error(Exception ex, string message)
        {
            Error(FormatException(ex, message));
        }

        public void Error(Exception ex, string format, params object?[] args)
        {
            Error(ex, Format(format, args));
        }

        // ---- Internals ----

        private static string FormatException(Exception? ex, string message)
        {
            // With no exception, the message is returned as it is, and a null message becomes an
            // empty string.
            if (ex == null) return message ?? string.Empty;

            var sb = new StringBuilder((message?.Length ?? 0) + 256);

            if (!string.IsNullOrEmpty(message))
                sb.Append(message).Append(": ");

            // For example, "Load failed" with an IOException whose message is "disk full" gives
            // "Load failed: IOException: disk full". The stack trace goes on the next line.
            sb.Append(ex.GetType().Name).Append(": ").Append(ex.Message);

            if (!string.IsNullOrEmpty(ex.StackTrace))
                sb.Append('\n').Append(ex.StackTrace);

            var inner = ex.InnerException;
            // Each nested inner exception adds one "\n -> Type: Message" line. Only the outermost
            // exception's stack trace is written.
            while (inner != null)
            {
                sb.Append("\n -> ")
                  .Append(inner.GetType().Name).Append(": ")
                  .Append(inner.Message);
                inner = inner.InnerException;
            }

            return sb.ToString();
        }

        private static string Format(string format, object?[]? args)
        {
            // With no args the text is returned unchanged, so any braces in it stay literal.
            if (args == null || args.Length == 0) return format;
            // Placeholders are filled in order of appearance, whatever their
            // index or format specifier ({0}, {0:F1}, ...)
            try
            {
                var sb = new StringBuilder(format.Length + args.Length * 8);
                int argIdx = 0;
                int pos = 0;
                while (pos < format.Length)
                {
                    // For example, "{1} of {0}" with args (3, 5) gives "3 of 5", because
                    // placeholders take args in order. A null arg prints "null", a placeholder
                    // with no arg left prints "(null)", and unused args are dropped.
                    int open = format.IndexOf('{', pos);
                    if (open < 0) break;
                    int close = format.IndexOf('}', open);
                    // An unclosed '{' ends the scan, and the rest of the text is copied as it is.
                    if (close < 0) break;
                    // Copy text before placeholder
                    sb.Append(format, pos, open - pos);
                    // Use the arg (ignore format specifier — just call ToString)
                    sb.Append(argIdx < args.Length ? (args[argIdx++]?.ToString() ?? "null") : "(null)");
                    pos = close + 1;
                }
                // Copy remainder
                sb.Append(format, pos, format.Length - pos);
                // If anything in the loop throws, such as an argument's ToString, the catch
                // returns the raw format string.
                return sb.ToString();
            }
            catch { return format; }
        }

    }
}
