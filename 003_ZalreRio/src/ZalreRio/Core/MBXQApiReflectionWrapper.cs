/*
 * Adapts an object known only at runtime to IMBXQueueApi: the constructor looks up each member by
 * name once, and every call invokes the cached handle through reflection. Results whose types are
 * only known at runtime, such as shuffle status, ban entries and influences, are copied property
 * by property into local types, with defaults wherever a property is missing. A missing member or
 * a thrown exception becomes false, an empty array or a default object, and only GetShuffleStatus
 * logs the error. The version properties and the shuffle-pool calls are answered locally without
 * touching the instance.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;

namespace ZalreRio.Core
{
    /// <summary>
    /// Reflection-based wrapper for MBX Q's IMBXQueueApi interface.
    /// Uses cached MethodInfo objects to avoid repeated reflection lookups.
    /// </summary>
    internal class MBXQApiReflectionWrapper : IMBXQueueApi
    {
        private readonly object _instance;
        private readonly Type _type;
        private readonly Action<string> _log;

        // Cached MethodInfo objects for performance
        private readonly PropertyInfo _isAvailable;
        private readonly MethodInfo _getShuffleStatus;
        private readonly MethodInfo _resetShuffleCycle;
        private readonly MethodInfo _getPlayedTracks;
        private readonly MethodInfo _getRemainingTracks;
        private readonly MethodInfo _getBanList;
        private readonly MethodInfo _banTrack;
        private readonly MethodInfo _unbanTrack;
        private readonly MethodInfo _getInfluences;
        private readonly MethodInfo _addInfluence;
        private readonly MethodInfo _removeInfluence;
        private readonly MethodInfo _clearInfluences;
        private readonly MethodInfo _getCurrentTrackInfluence;
        private readonly MethodInfo _hasNegativeInfluence;

        // Counter behind UnplayedVersion for the legacy DLL, which exposes no
        // version of its own.
        private int _legacyVersionCounter;

        /// <summary>
        /// log must not be null, because the constructor calls it once to report which lookups
        /// succeeded.
        /// </summary>
        public MBXQApiReflectionWrapper(object instance, Type type, Action<string> log)
        {
            _instance = instance;
            _type = type;
            _log = log;

            // Cache MethodInfo objects
            _isAvailable = type.GetProperty("IsAvailable");
            // Lookups by name alone accept any signature but need the name to be unique on the
            // type, since GetMethod throws here on an overloaded name, outside any catch.
            _getShuffleStatus = type.GetMethod("GetShuffleStatus");
            _resetShuffleCycle = type.GetMethod("ResetShuffleCycle");
            _getPlayedTracks = type.GetMethod("GetPlayedTracks");
            _getRemainingTracks = type.GetMethod("GetRemainingTracks");
            _getBanList = type.GetMethod("GetBanList");
            _banTrack = type.GetMethod("BanTrack");
            _unbanTrack = type.GetMethod("UnbanTrack");
            _getInfluences = type.GetMethod("GetInfluences");
            _addInfluence = type.GetMethod("AddInfluence");
            _removeInfluence = type.GetMethod("RemoveInfluence");
            _clearInfluences = type.GetMethod("ClearInfluences");
            _getCurrentTrackInfluence = type.GetMethod("GetCurrentTrackInfluence");
            // Pinning the (string, string) signature means an overload with other parameters is
            // never picked, and the handle stays null if no such form exists.
            _hasNegativeInfluence = type.GetMethod("HasNegativeInfluence", new[] { typeof(string), typeof(string) });

            _log($"MBXQApiReflectionWrapper: Cached methods - IsAvailable={_isAvailable != null}, " +
                 $"GetShuffleStatus={_getShuffleStatus != null}");
        }

        public bool IsAvailable
        {
            get
            {
                try
                {
                    // Covers both a missing property and a non-bool value, whose unboxing throws
                    // into the catch.
                    return _isAvailable != null && (bool)_isAvailable.GetValue(_instance);
                }
                catch
                {
                    return false;
                }
            }
        }

        public ShuffleStatus GetShuffleStatus()
        {
            try
            {
                // A missing method and a method that returns null both give a default
                // ShuffleStatus.
                var result = _getShuffleStatus?.Invoke(_instance, null);
                if (result == null)
                    return new ShuffleStatus();

                var resultType = result.GetType();
                // Each field is read by name from the result's runtime type, and a missing
                // property falls to the value after ??. Unboxing casts need the exact type, so an
                // Int64 TotalTracks, for example, throws InvalidCastException, and the catch
                // replaces the whole status with the default. CycleStarted becomes null unless the
                // property holds a boxed DateTime.
                return new ShuffleStatus
                {
                    Enabled = (bool)(resultType.GetProperty("Enabled")?.GetValue(result) ?? false),
                    TotalTracks = (int)(resultType.GetProperty("TotalTracks")?.GetValue(result) ?? 0),
                    PlayedCount = (int)(resultType.GetProperty("PlayedCount")?.GetValue(result) ?? 0),
                    RemainingCount = (int)(resultType.GetProperty("RemainingCount")?.GetValue(result) ?? 0),
                    PercentComplete = (double)(resultType.GetProperty("PercentComplete")?.GetValue(result) ?? 0.0),
                    CycleStarted = resultType.GetProperty("CycleStarted")?.GetValue(result) as DateTime?
                };
            }
            catch (Exception ex)
            {
                _log($"MBXQApiReflectionWrapper: GetShuffleStatus error: {ex.Message}");
                return new ShuffleStatus();
            }
        }

        public bool ResetShuffleCycle()
        {
            try
            {
                // The result must box a bool. Null, from a missing method or a void one, becomes
                // false, and any other type throws and is caught as false. BanTrack, UnbanTrack
                // and the influence calls below follow the same pattern.
                return (bool)(_resetShuffleCycle?.Invoke(_instance, null) ?? false);
            }
            catch
            {
                return false;
            }
        }

        public string[] GetPlayedTracks()
        {
            try
            {
                // A null result, or one that is not exactly a string array, becomes a new empty
                // array.
                return _getPlayedTracks?.Invoke(_instance, null) as string[] ?? new string[0];
            }
            catch
            {
                return new string[0];
            }
        }

        public string[] GetRemainingTracks()
        {
            try
            {
                return _getRemainingTracks?.Invoke(_instance, null) as string[] ?? new string[0];
            }
            catch
            {
                return new string[0];
            }
        }

        // Legacy-DLL fallback: a strictly ascending counter stamped on each
        // read, so the unplayed set is never treated as unchanged. The ban
        // list is unversioned and always stamps 0.
        public int UnplayedVersion
        {
            // Interlocked.Increment keeps concurrent readers from receiving the same value. The
            // field starts at 0, so the first read returns 1.
            get { return System.Threading.Interlocked.Increment(ref _legacyVersionCounter); }
        }

        public int BanListVersion
        {
            get { return 0; }
        }

        public bool MarkTrackPlayed(string fileUrl)
        {
            // Not supported by the legacy DLL.
            return false;
        }

        public bool IsShuffleComplete()
        {
            // Not supported by the legacy DLL.
            return false;
        }

        public bool RefreshShufflePool()
        {
            // Not supported by the legacy DLL.
            return false;
        }

        public bool IsBanned(string fileUrl)
        {
            try
            {
                // Each call rebuilds the whole ban list through reflection and then scans it
                // linearly. A failed fetch already yields an empty list, which reads as not
                // banned.
                return GetBanList().Any(b => PRIVIVIK.PathComparer.Instance.Equals(b.Url, fileUrl));
            }
            catch
            {
                return false;
            }
        }

        public BannedTrack[] GetBanList()
        {
            try
            {
                // Casting to Array accepts an array of any element type, since the element type is
                // only known at runtime.
                var result = _getBanList?.Invoke(_instance, null) as Array;
                if (result == null || result.Length == 0)
                    return new BannedTrack[0];

                // Convert each item using reflection
                var list = new System.Collections.Generic.List<BannedTrack>();
                // Properties are read from each item's own runtime type. An exception on any
                // single item, such as a null element, discards the whole list through the catch.
                foreach (var item in result)
                {
                    var itemType = item.GetType();
                    // Reason falls back to an empty string and BannedAt to DateTime.MinValue when
                    // missing, while a missing or non-string Url stays null.
                    list.Add(new BannedTrack
                    {
                        Url = itemType.GetProperty("Url")?.GetValue(item) as string,
                        Reason = itemType.GetProperty("Reason")?.GetValue(item) as string ?? "",
                        BannedAt = (DateTime)(itemType.GetProperty("BannedAt")?.GetValue(item) ?? DateTime.MinValue)
                    });
                }
                return list.ToArray();
            }
            catch
            {
                return new BannedTrack[0];
            }
        }

        public bool BanTrack(string fileUrl, string reason)
        {
            try
            {
                return (bool)(_banTrack?.Invoke(_instance, new object[] { fileUrl, reason }) ?? false);
            }
            catch
            {
                return false;
            }
        }

        public bool UnbanTrack(string fileUrl)
        {
            try
            {
                return (bool)(_unbanTrack?.Invoke(_instance, new object[] { fileUrl }) ?? false);
            }
            catch
            {
                return false;
            }
        }

        public InfluenceInfo[] GetInfluences()
        {
            try
            {
                // Uses the same conversion as GetBanList, except that every string field here may
                // stay null, and only Timestamp has a fallback, DateTime.MinValue.
                var result = _getInfluences?.Invoke(_instance, null) as Array;
                if (result == null || result.Length == 0)
                    return new InfluenceInfo[0];

                var list = new System.Collections.Generic.List<InfluenceInfo>();
                foreach (var item in result)
                {
                    var itemType = item.GetType();
                    list.Add(new InfluenceInfo
                    {
                        Type = itemType.GetProperty("Type")?.GetValue(item) as string,
                        Target = itemType.GetProperty("Target")?.GetValue(item) as string,
                        Value = itemType.GetProperty("Value")?.GetValue(item) as string,
                        Timestamp = (DateTime)(itemType.GetProperty("Timestamp")?.GetValue(item) ?? DateTime.MinValue)
                    });
                }
                return list.ToArray();
            }
            catch
            {
                return new InfluenceInfo[0];
            }
        }

        public bool AddInfluence(string type, string target, string value)
        {
            try
            {
                // Arguments go in the order type, target, value. A parameter-count mismatch makes
                // Invoke throw TargetParameterCountException, which the catch turns into false.
                return (bool)(_addInfluence?.Invoke(_instance, new object[] { type, target, value }) ?? false);
            }
            catch
            {
                return false;
            }
        }

        public bool RemoveInfluence(string target, string value)
        {
            try
            {
                return (bool)(_removeInfluence?.Invoke(_instance, new object[] { target, value }) ?? false);
            }
            catch
            {
                return false;
            }
        }

        public bool ClearInfluences()
        {
            try
            {
                return (bool)(_clearInfluences?.Invoke(_instance, null) ?? false);
            }
            catch
            {
                return false;
            }
        }

        public bool HasNegativeInfluence(string genre, string artist)
        {
            try
            {
                // A null handle short-circuits to false before Invoke, and a null result from the
                // call also reads as false.
                return _hasNegativeInfluence != null && (bool)(_hasNegativeInfluence.Invoke(_instance, new object[] { genre, artist }) ?? false);
            }
            catch
            {
                return false;
            }
        }

        public CurrentTrackInfluence GetCurrentTrackInfluence()
        {
            try
            {
                // A missing method, a null result or any failure gives a new
                // CurrentTrackInfluence. Each property read below stays null when it is absent or
                // is not a string.
                var result = _getCurrentTrackInfluence?.Invoke(_instance, null);
                if (result == null)
                    return new CurrentTrackInfluence();

                var resultType = result.GetType();
                return new CurrentTrackInfluence
                {
                    Genre = resultType.GetProperty("Genre")?.GetValue(result) as string,
                    Artist = resultType.GetProperty("Artist")?.GetValue(result) as string,
                    GenreInfluence = resultType.GetProperty("GenreInfluence")?.GetValue(result) as string,
                    ArtistInfluence = resultType.GetProperty("ArtistInfluence")?.GetValue(result) as string
                };
            }
            catch
            {
                return new CurrentTrackInfluence();
            }
        }
    }
}
