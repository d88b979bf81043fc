/*
 * Holds the MBXCast log level choice, stores it as one line of text in a file under the given
 * storage folder, and decides which log messages pass. The choice is either the FollowHub value,
 * which uses the level last reported through ObserveHubLevel, or a fixed level. Apply combines
 * both into the volatile effective level, which ShouldWrite reads without taking a lock.
 * SetSelection writes the file before it changes anything in memory, and _gate guards the shared
 * selection, inherited level and source text.
 */
using System;
using System.IO;
using System.Text;

namespace MBXCast
{
    internal sealed class CastLogSettings
    {
        internal const string FollowHub = "Follow ZalreRio";

        private readonly object _gate = new object();
        private readonly object _saveGate = new object();
        private readonly string _path;
        private string _selection = FollowHub;
        /// <summary>
        /// Stays null until a hub level parses, so a hub level that never parsed still falls back
        /// to Info.
        /// </summary>
        private CastLogLevel? _inherited;
        private string _source;
        /// <summary>
        /// True only when the most recent hub report parsed; an unparsable report keeps the earlier
        /// _inherited and _source and just clears this flag.
        /// </summary>
        private bool _fresh;
        private volatile CastLogLevel _effective = CastLogLevel.Info;

        internal CastLogSettings(string storage)
        {
            _path = Path.Combine(storage, "mbxcast-log-level.txt");
            try
            {
                if (File.Exists(_path))
                {
                    var value = File.ReadAllText(_path).Trim();
                    // An unknown stored value makes NormalizeSelection throw, which sends control
                    // to the catch block below and leaves FollowHub in place with the effective
                    // level still at its Info default.
                    _selection = NormalizeSelection(value);
                    Apply();
                }
            }
            catch (Exception err)
            {
                _selection = FollowHub;
                LoadWarning = "Could not load MBXCast log preference; using Follow ZalreRio with Info fallback (" +
                              err.GetType().Name + ").";
            }
        }

        internal string LoadWarning { get; }

        internal string Selection
        {
            get { lock (_gate) return _selection; }
        }

        internal CastLogLevel EffectiveLevel
        {
            get { return _effective; }
        }

        internal string SourceDescription
        {
            get { lock (_gate) return Describe(); }
        }

        internal void SetSelection(string selection)
        {
            // Normalizing first means an unknown value throws ArgumentException before any file is
            // touched.
            selection = NormalizeSelection(selection);
            // _saveGate keeps concurrent saves apart, while file I/O stays outside _gate, so
            // readers are not blocked during the write.
            lock (_saveGate)
            {
                // A GUID name with CreateNew gives each save its own temporary file instead of
                // reusing a leftover one.
                var tmp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var output = new FileStream(
                        tmp,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None))
                    {
                        var bytes = new UTF8Encoding(false).GetBytes(selection + Environment.NewLine);
                        output.Write(bytes, 0, bytes.Length);
                        // Flush(true) pushes the bytes to disk before the rename, so the
                        // swapped-in file is complete.
                        output.Flush(true);
                    }
                    if (File.Exists(_path))
                    {
                        // ReplaceFile keeps one complete preference on disk;
                        // the runtime switch is not applied unless this write
                        // succeeds.
                        File.Replace(tmp, _path, null);
                    }
                    else
                    {
                        File.Move(tmp, _path);
                    }
                    lock (_gate)
                    {
                        _selection = selection;
                        Apply();
                    }
                }
                finally
                {
                    try
                    {
                        // After a successful Replace or Move the temporary file is gone; it is
                        // still present here only when a step above failed.
                        if (File.Exists(tmp)) File.Delete(tmp);
                    }
                    catch
                    {
                        /* best-effort temporary cleanup */
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the human-readable description changed, e.g. "Info (following ZalreRio
        /// on X)" becoming "Info (last known ZalreRio on X; level unavailable)" after an unparsable
        /// level.
        /// </summary>
        internal bool ObserveHubLevel(string level, string source)
        {
            lock (_gate)
            {
                var before = Describe();
                CastLogLevel parsed;
                _fresh = TryParse(level, out parsed);
                if (_fresh)
                {
                    _inherited = parsed;
                    _source = source;
                }
                Apply();
                return before != Describe();
            }
        }

        /// <summary>
        /// The level is read from the text before the first colon: "Debug: x" counts as Debug,
        /// "Trace (id): x" as Trace, and text with no colon or an unknown prefix counts as Info.
        /// </summary>
        internal bool ShouldWrite(string message)
        {
            var level = CastLogLevel.Info;
            var text = message ?? string.Empty;
            var colon = text.IndexOf(':');
            var prefix = colon < 0 ? string.Empty : text.Substring(0, colon).Trim();
            if (prefix.StartsWith("Trace (", StringComparison.OrdinalIgnoreCase))
                level = CastLogLevel.Trace;
            else
            {
                CastLogLevel parsed;
                if (TryParse(prefix, out parsed)) level = parsed;
            }
            // This relies on the numeric order of the CastLogLevel values.
            return level >= _effective;
        }

        private void Apply()
        {
            // Example: the selection "Debug" gives Debug whatever the hub reports, and FollowHub
            // with no parsed hub level gives Info.
            _effective = _selection == FollowHub
                ? _inherited.GetValueOrDefault(CastLogLevel.Info)
                : (TryParse(_selection, out var selected) ? selected : CastLogLevel.Info);
        }

        private string Describe()
        {
            // Warn is shown as "Warning" to match the stored spelling.
            var label = _effective == CastLogLevel.Warn ? "Warning" : _effective.ToString();
            if (_selection != FollowHub)
                return label + " (MBXCast override)";
            if (!_inherited.HasValue)
                return label + " (fallback; ZalreRio level unavailable)";
            return label + (_fresh ? " (following ZalreRio on " : " (last known ZalreRio on ") +
                   _source + (_fresh ? ")" : "; level unavailable)");
        }

        private static string NormalizeSelection(string value)
        {
            if (string.Equals(value?.Trim(), FollowHub, StringComparison.OrdinalIgnoreCase))
                return FollowHub;
            CastLogLevel parsed;
            if (!TryParse(value, out parsed))
                throw new ArgumentException("Unknown MBXCast log level.", "value");
            // Gives a stable stored form: " warn " becomes "Warning" and "information" becomes
            // "Info", and TryParse accepts both back.
            return parsed == CastLogLevel.Warn ? "Warning" : parsed.ToString();
        }

        private static bool TryParse(string value, out CastLogLevel level)
        {
            switch (value?.Trim().ToLowerInvariant())
            {
                case "trace":
                    level = CastLogLevel.Trace;
                    return true;
                case "debug":
                    level = CastLogLevel.Debug;
                    return true;
                case "info":
                case "information":
                    level = CastLogLevel.Info;
                    return true;
                case "warn":
                case "warning":
                    level = CastLogLevel.Warn;
                    return true;
                case "error":
                    level = CastLogLevel.Error;
                    return true;
                default:
                    level = CastLogLevel.Info;
                    return false;
            }
        }
    }
}
