using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;

namespace ZalreRio.Core
{
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error
    }

    /// <summary>
    /// The hub's log: named Loggers forward here, lines at or above the level the settings name
    /// (settings.LogLevel) are queued and appended by one background writer to settings.LogPath,
    /// zalrerio.log in the plugin's folder under MusicBee's storage path.
    /// </summary>
    public static class HubLogger
    {
        private const int MaxQueued = 10000;
        private static readonly ConcurrentDictionary<string, Logger> Loggers = new ConcurrentDictionary<string, Logger>();
        private static readonly BlockingCollection<string> Queue = new BlockingCollection<string>(MaxQueued);
        private static readonly object Gate = new object();
        private static volatile LogLevel _level = LogLevel.Debug;
        private static volatile string _path;
        private static Thread _writer;
        private static HubSettings _settings;

        public static LogLevel EffectiveLevel => _level;

        /// <summary>Lines queued and not yet written to the file.</summary>
        public static int QueueDepth => Queue.Count;

        public static Logger GetLogger(string category) => Loggers.GetOrAdd(category ?? "", name => new Logger(name));

        public static bool IsLevelEnabled(LogLevel level) => level >= _level;

        public static void Write(LogLevel level, string category, string message)
        {
            if (!IsLevelEnabled(level)) return;
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] [" + category + "] " + message;
            Queue.TryAdd(line);
        }

        /// <summary>
        /// Log to settings.LogPath at settings.LogLevel, and follow later changes of the level.
        /// Lines written before this are kept in the queue and written then.
        /// </summary>
        public static void Configure(HubSettings settings)
        {
            lock (Gate)
            {
                if (_settings != null) _settings.Changed -= Apply;
                _settings = settings;
                settings.Changed += Apply;
                Apply(settings);
                if (_writer != null) return;
                _writer = new Thread(WriteLoop) { IsBackground = true, Name = "ZalreRio log writer" };
                _writer.Start();
            }
        }

        private static void Apply(HubSettings settings)
        {
            _level = Enum.TryParse(settings.LogLevel, true, out LogLevel level) ? level : LogLevel.Debug;
            _path = settings.LogPath;
        }

        private static void WriteLoop()
        {
            StreamWriter file = null;
            string openPath = null;
            foreach (var line in Queue.GetConsumingEnumerable())
            {
                try
                {
                    string path = _path;
                    if (file == null || path != openPath)
                    {
                        file?.Dispose();
                        file = null;
                        openPath = path;
                        if (string.IsNullOrEmpty(path)) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        file = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));
                    }
                    file.WriteLine(line);
                    if (Queue.Count == 0) file.Flush();
                }
                catch (Exception)
                {
                    file?.Dispose();
                    file = null;
                }
            }
        }
    }
}
