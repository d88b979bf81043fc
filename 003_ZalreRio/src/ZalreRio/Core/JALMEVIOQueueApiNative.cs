using System;
using System.Linq;

namespace ZalreRio.Core
{
    /// <summary>
    /// ZalreRio's native implementation of <see cref="IMBXQueueApi"/>.
    ///
    /// JALMEVIOQueue charms are in-process enrichment components that call into the
    /// hub directly rather than going through the server/API. This adapter wraps
    /// the hub's modules — the shuffle cycle (<see cref="ShuffleEngine"/>),
    /// the ban list (<see cref="BanList"/>) and the influence list — so a charm can
    /// query shuffle status, consult the ban list and manage genre/artist
    /// influences without addressing any port.
    ///
    /// <see cref="IsAvailable"/> reports true whenever the hub is up and either
    /// the shuffle or the AutoQ feature is enabled in config.
    /// </summary>
    public class JALMEVIOQueueApiNative : IMBXQueueApi
    {
        private readonly ShuffleEngine _engine;
        private readonly BanList _banList;
        private readonly InfluenceList _influenceList;
        private readonly HubSettings _settings;
        private readonly IMusicBeeApi _mbApi;
        private readonly string _stateFilePath;

        public JALMEVIOQueueApiNative(ShuffleEngine engine, BanList banList, InfluenceList influenceList, HubSettings settings, IMusicBeeApi mbApi, string stateFilePath)
        {
            _engine = engine;
            _banList = banList;
            _influenceList = influenceList;
            _settings = settings;
            _mbApi = mbApi;
            _stateFilePath = stateFilePath;
        }

        /// <summary>
        /// True when the hub is running and the shuffle or AutoQ feature is
        /// enabled in config.
        /// </summary>
        public bool IsAvailable => _engine != null && ((_settings?.Shuffle?.Enabled == true) || (_settings?.AutoQ?.Enabled == true));

        /// <summary>
        /// With no engine the status comes back at its defaults rather than null. Otherwise
        /// remaining is total minus played: 120 tracks with 45 played gives 75.
        /// </summary>
        public ShuffleStatus GetShuffleStatus()
        {
            if (_engine == null) return new ShuffleStatus();
            var status = new ShuffleStatus();
            status.Enabled = _settings?.Shuffle?.Enabled == true;
            status.TotalTracks = _engine.GetTotalCount();
            status.PlayedCount = _engine.GetPlayedCount();
            status.RemainingCount = _engine.GetTotalCount() - _engine.GetPlayedCount();
            status.PercentComplete = _engine.GetProgress();
            // CycleStarted stays null when the engine has no State loaded.
            status.CycleStarted = _engine.State?.LastReset;
            return status;
        }

        /// <summary>
        /// The reset is saved straight away so the cleared cycle persists. With no State the save
        /// is skipped, yet the call still reports true.
        /// </summary>
        public bool ResetShuffleCycle()
        {
            if (_engine == null) return false;
            _engine.Reset();
            _engine.State?.Save(_stateFilePath);
            return true;
        }

        /// <summary>
        /// An empty array rather than null when there is no engine, so a charm can iterate without
        /// checking.
        /// </summary>
        public string[] GetPlayedTracks()
        {
            return _engine?.GetPlayedTracks() ?? new string[0];
        }

        public string[] GetRemainingTracks()
        {
            return _engine?.GetUnplayedTracks() ?? new string[0];
        }

        // Version of the unplayed set (hub-wide, live value). A charm caches its
        // copy and refetches only when this changes instead of every track.
        public int UnplayedVersion => _engine?.UnplayedVersion ?? 0;

        /// <summary>
        /// Returns false for a missing engine, an empty URL or a track outside the current cycle
        /// pool. Each accepted mark is saved at once.
        /// </summary>
        public bool MarkTrackPlayed(string fileUrl)
        {
            if (_engine == null || string.IsNullOrEmpty(fileUrl)) return false;
            // Only a track that is a current member of the cycle pool may mark.
            if (!_engine.IsInCyclePool(fileUrl)) return false;
            _engine.MarkPlayed(fileUrl);
            _engine.State?.Save(_stateFilePath);
            return true;
        }

        // Set by the host: reruns the pool build and reports whether it succeeded.
        public Func<bool> RefreshPoolHook { get; set; }

        public bool IsShuffleComplete()
        {
            return _engine?.IsComplete() ?? false;
        }

        public bool RefreshShufflePool()
        {
            // The hook is read into a local once, so one value is both checked and invoked. Any
            // exception it throws reads as a failed refresh.
            var hook = RefreshPoolHook;
            if (hook == null) return false;
            try { return hook(); }
            catch { return false; }
        }

        // --- Ban list ---

        public bool IsBanned(string fileUrl)
        {
            // An empty URL is never reported as banned, and the list is not consulted for it.
            if (_banList == null || string.IsNullOrEmpty(fileUrl)) return false;
            return _banList.IsBanned(fileUrl);
        }

        // Ascending version of the ban list; a charm's cheap polling trigger.
        public int BanListVersion => _banList?.Version ?? 0;

        public BannedTrack[] GetBanList()
        {
            // A null Reason is mapped to "" so a charm never sees null there.
            if (_banList == null) return new BannedTrack[0];
            return _banList.GetAll().Select(e => new BannedTrack
            {
                Url = e.TrackPath,
                Reason = e.Reason ?? "",
                BannedAt = e.Timestamp
            }).ToArray();
        }

        /// <summary>
        /// Every ban from this API is recorded as BanSource.User. True means the inputs were
        /// usable, not that Ban changed anything.
        /// </summary>
        public bool BanTrack(string fileUrl, string reason)
        {
            if (_banList == null || string.IsNullOrEmpty(fileUrl)) return false;
            _banList.Ban(fileUrl, BanSource.User, reason);
            return true;
        }

        public bool UnbanTrack(string fileUrl)
        {
            // Like BanTrack, true only means the call was made with a usable URL.
            if (_banList == null || string.IsNullOrEmpty(fileUrl)) return false;
            _banList.Unban(fileUrl);
            return true;
        }

        // --- Influences ---

        public InfluenceInfo[] GetInfluences()
        {
            if (_influenceList == null) return new InfluenceInfo[0];
            // Any type other than Positive reads as "--".
            return _influenceList.GetAll().Select(e => new InfluenceInfo
            {
                Type = e.Type == InfluenceType.Positive ? "++" : "--",
                Target = e.Target.ToString(),
                Value = e.Value,
                Timestamp = e.Timestamp
            }).ToArray();
        }

        /// <summary>
        /// The type must be "++" or "--" exactly, or "positive" or "negative" in any case. The
        /// target must be "genre" or "artist" in any case. A null type or target returns false.
        /// </summary>
        public bool AddInfluence(string type, string target, string value)
        {
            if (_influenceList == null || string.IsNullOrEmpty(value)) return false;

            InfluenceType influenceType;
            if (type == "++" || type?.ToLower() == "positive")
                influenceType = InfluenceType.Positive;
            else if (type == "--" || type?.ToLower() == "negative")
                influenceType = InfluenceType.Negative;
            else return false;

            InfluenceTargetType targetType;
            if (target?.ToLower() == "genre")
                targetType = InfluenceTargetType.Genre;
            else if (target?.ToLower() == "artist")
                targetType = InfluenceTargetType.Artist;
            else return false;

            return _influenceList.AddInfluence(influenceType, targetType, value);
        }

        /// <summary>
        /// The target is parsed the same way as in AddInfluence. There is no type argument, so
        /// removal goes by target and value only.
        /// </summary>
        public bool RemoveInfluence(string target, string value)
        {
            if (_influenceList == null || string.IsNullOrEmpty(value)) return false;

            InfluenceTargetType targetType;
            if (target?.ToLower() == "genre")
                targetType = InfluenceTargetType.Genre;
            else if (target?.ToLower() == "artist")
                targetType = InfluenceTargetType.Artist;
            else return false;

            return _influenceList.RemoveInfluence(targetType, value);
        }

        public bool ClearInfluences()
        {
            if (_influenceList == null) return false;
            _influenceList.Clear();
            return true;
        }

        public bool HasNegativeInfluence(string genre, string artist)
        {
            return _influenceList != null && _influenceList.HasNegativeInfluence(genre, artist);
        }

        /// <summary>
        /// Partial results survive: an exception from MusicBee is swallowed and keeps whatever
        /// fields were already set. Influence fields stay unset when nothing matches.
        /// </summary>
        public CurrentTrackInfluence GetCurrentTrackInfluence()
        {
            var info = new CurrentTrackInfluence();
            if (_influenceList == null || _mbApi == null) return info;

            try
            {
                var fileUrl = _mbApi.NowPlaying_GetFileUrl();
                if (string.IsNullOrEmpty(fileUrl)) return info;

                // A missing tag becomes "", and that skips the influence lookup below.
                info.Genre = _mbApi.Library_GetFileTag(fileUrl, MetaDataType.Genre) ?? "";
                info.Artist = _mbApi.Library_GetFileTag(fileUrl, MetaDataType.Artist) ?? "";

                if (!string.IsNullOrEmpty(info.Genre))
                {
                    var genreInf = _influenceList.GetInfluence(InfluenceTargetType.Genre, info.Genre);
                    if (genreInf != null)
                        info.GenreInfluence = genreInf.Type == InfluenceType.Positive ? "++" : "--";
                }

                if (!string.IsNullOrEmpty(info.Artist))
                {
                    var artistInf = _influenceList.GetInfluence(InfluenceTargetType.Artist, info.Artist);
                    if (artistInf != null)
                        info.ArtistInfluence = artistInf.Type == InfluenceType.Positive ? "++" : "--";
                }
            }
            catch (Exception)
            {
            }

            return info;
        }
    }
}
