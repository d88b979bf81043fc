using System.Text.Json;
using ZalreRio.Core;
using Xunit;

namespace ZalreRio.Tests;

/// <summary>MusicBee's library and now-playing list in memory, for the AutoQ engine.</summary>
internal sealed class FakeAutoQApi : IMusicBeeApi
{
    /// <summary>
    /// Tags are looked up by the enum member's ToString name, so keys must match MetaDataType or
    /// FilePropertyType names such as "Artist", "Genre" or "Duration".
    /// </summary>
    public readonly Dictionary<string, Dictionary<string, string>> Library = new Dictionary<string, Dictionary<string, string>>();
    /// <summary>
    /// Current indexes this list, and -1 means nothing is current; tests also edit both directly to
    /// set up a queue.
    /// </summary>
    public readonly List<string> List = new List<string>();
    public int Current = -1;
    public PlayState State = PlayState.Stopped;

    /// <summary>
    /// The title is the file name without extension ("t3.mp3" gives "t3"), and the duration is
    /// stored as "m:ss" text; adding an existing url replaces its whole tag map.
    /// </summary>
    public void Add(string url, string artist, string genre, string duration = "3:00") =>
        Library[url] = new Dictionary<string, string> { ["Artist"] = artist, ["Genre"] = genre, ["TrackTitle"] = Path.GetFileNameWithoutExtension(url), ["Duration"] = duration };

    /// <summary>
    /// From Stopped this goes to Playing, the same as from Paused.
    /// </summary>
    public bool Player_PlayPause() { State = State == PlayState.Playing ? PlayState.Paused : PlayState.Playing; return true; }
    /// <summary>
    /// Members the engine is not expected to use throw, so an unexpected call surfaces as a test
    /// failure instead of a silent default.
    /// </summary>
    public bool Player_Stop() => throw new NotSupportedException();
    public bool Player_StopAfterCurrent() => throw new NotSupportedException();
    public bool Player_PlayNextTrack() => throw new NotSupportedException();
    public int Player_GetPosition() => 0;
    public bool Player_SetPosition(int position) => throw new NotSupportedException();
    public float Player_GetVolume() => throw new NotSupportedException();
    public bool Player_SetVolume(float volume) => throw new NotSupportedException();
    public bool Player_GetMute() => throw new NotSupportedException();
    public bool Player_SetMute(bool mute) => throw new NotSupportedException();
    public PlayState Player_GetPlayState() => State;
    public bool Player_UpdatePlayStatistics(string url, PlayStatisticType countType, bool disableScrobble) => false;
    public bool Player_GetStopAfterCurrentEnabled() => throw new NotSupportedException();
    public bool Player_GetOutputDevices(out string[] deviceNames, out string activeDeviceName) => throw new NotSupportedException();
    /// <summary>
    /// Returns null whenever Current is out of range, for example -1 after NowPlayingList_Clear.
    /// </summary>
    public string NowPlaying_GetFileUrl() => Current >= 0 && Current < List.Count ? List[Current] : null;
    public int NowPlaying_GetDuration() => throw new NotSupportedException();
    public string NowPlaying_GetFileTag(MetaDataType field) => throw new NotSupportedException();
    public string NowPlaying_GetFileProperty(FilePropertyType type) => throw new NotSupportedException();
    public string NowPlaying_GetArtwork() => throw new NotSupportedException();
    public string NowPlaying_GetArtworkUrl() => throw new NotSupportedException();
    public string NowPlaying_GetDownloadedArtwork() => throw new NotSupportedException();
    public string NowPlaying_GetDownloadedArtworkUrl() => throw new NotSupportedException();
    public string NowPlaying_GetLyrics() => throw new NotSupportedException();
    public string NowPlaying_GetDownloadedLyrics() => throw new NotSupportedException();
    public string NowPlaying_GetArtistPicture(int fadingPercent) => throw new NotSupportedException();
    public string NowPlaying_GetArtistPictureThumb() => throw new NotSupportedException();
    public bool NowPlaying_GetArtistPictureUrls(bool localOnly, out string[] urls) => throw new NotSupportedException();
    public bool NowPlaying_IsSoundtrack() => throw new NotSupportedException();
    public bool NowPlaying_GetSoundtrackPictureUrls(bool localOnly, out string[] urls) => throw new NotSupportedException();
    public int NowPlaying_GetSpectrumData(float[] fftData) => throw new NotSupportedException();
    public bool NowPlaying_GetSoundGraph(float[] graphData) => throw new NotSupportedException();
    public bool NowPlaying_GetSoundGraphEx(float[] graphData, float[] peakData) => throw new NotSupportedException();
    public bool NowPlaying_GetPeak(float[] peak, bool rms) => throw new NotSupportedException();
    public int NowPlayingList_GetCurrentIndex() => Current;
    /// <summary>
    /// Only the upper end is checked: an offset past the last entry gives -1.
    /// </summary>
    public int NowPlayingList_GetNextIndex(int offset) => Current + offset < List.Count ? Current + offset : -1;
    public bool NowPlayingList_IsAnyPriorTracks() => throw new NotSupportedException();
    public bool NowPlayingList_IsAnyFollowingTracks() => throw new NotSupportedException();
    public string NowPlayingList_GetListFileUrl(int index) => index >= 0 && index < List.Count ? List[index] : null;
    public string NowPlayingList_GetFileTag(int index, MetaDataType field) => throw new NotSupportedException();
    public string NowPlayingList_GetFileProperty(int index, FilePropertyType type) => throw new NotSupportedException();
    public bool NowPlayingList_Clear() { List.Clear(); Current = -1; return true; }
    /// <summary>
    /// Appends rather than replacing the list, then makes the new entry current and sets Playing,
    /// so a seed lands after anything already queued.
    /// </summary>
    public bool NowPlayingList_PlayNow(string fileUrl) { List.Add(fileUrl); Current = List.Count - 1; State = PlayState.Playing; return true; }
    public bool NowPlayingList_QueueNext(string fileUrl) => throw new NotSupportedException();
    public bool NowPlayingList_QueueLast(string fileUrl) => throw new NotSupportedException();
    /// <summary>
    /// Inserts directly after the current entry; with Current at -1 that is index 0.
    /// </summary>
    public bool NowPlayingList_QueueFilesNext(string[] fileUrls) { List.InsertRange(Current + 1, fileUrls); return true; }
    public bool NowPlayingList_QueueFilesLast(string[] fileUrls) { List.AddRange(fileUrls); return true; }
    /// <summary>
    /// Current is left unchanged, so removing an entry before it shifts which url is current.
    /// </summary>
    public bool NowPlayingList_RemoveAt(int index) { List.RemoveAt(index); return true; }
    public bool NowPlayingList_MoveFiles(int[] fromIndices, int toIndex) => throw new NotSupportedException();
    public bool NowPlayingList_PlayLibraryShuffled() => throw new NotSupportedException();
    /// <summary>
    /// The query is ignored and the whole now-playing list is returned.
    /// </summary>
    public bool NowPlayingList_QueryFilesEx(string query, out string[] files) { files = List.ToArray(); return true; }
    /// <summary>
    /// An unknown url or a missing tag yields an empty string, never null.
    /// </summary>
    public string Library_GetFileProperty(string fileUrl, FilePropertyType type) => Library.TryGetValue(fileUrl, out var t) && t.TryGetValue(type.ToString(), out var v) ? v : "";
    public string Library_GetFileTag(string fileUrl, MetaDataType field) => Library.TryGetValue(fileUrl, out var t) && t.TryGetValue(field.ToString(), out var v) ? v : "";
    public bool Library_GetFileTags(string fileUrl, MetaDataType[] fields, out string[] results) { results = fields.Select(f => Library_GetFileTag(fileUrl, f)).ToArray(); return true; }
    /// <summary>
    /// Writes into the url's existing tag map, which is how clearing mood tags becomes visible to
    /// the assertions.
    /// </summary>
    public bool Library_SetFileTag(string fileUrl, MetaDataType field, string value) { Library[fileUrl][field.ToString()] = value; return true; }
    public bool Library_CommitTagsToFile(string fileUrl) => true;
    public bool Library_GetArtworkEx(string fileUrl, int index, bool retrievePictureData, out PictureLocations pictureLocations, out string pictureUrl, out byte[] imageData) => throw new NotSupportedException();
    public bool Library_QueryFilesEx(string query, out string[] files)
    {
        // The query is parsed as XML and only its Conditions element is used; a null or empty
        // query matches the whole library.
        var conditions = string.IsNullOrEmpty(query) ? null : System.Xml.Linq.XElement.Parse(query).Element("Conditions");
        // Condition matching is delegated to SearchRoutesTests.Matches, so search routes and AutoQ
        // queries are judged by the same rules.
        files = Library.Where(t => conditions == null || SearchRoutesTests.Matches(t.Value, conditions)).Select(t => t.Key).ToArray();
        return true;
    }
    public bool Library_QueryLookupTable(string keyTags, string valueTags, string query) => throw new NotSupportedException();
    public string Library_QueryGetLookupTableValue(string key) => throw new NotSupportedException();
    public bool Playlist_QueryPlaylists() => throw new NotSupportedException();
    public string Playlist_QueryGetNextPlaylist() => throw new NotSupportedException();
    public string Playlist_GetName(string playlistUrl) => throw new NotSupportedException();
    public string Pending_GetFileUrl() => throw new NotSupportedException();
    public string Pending_GetFileProperty(FilePropertyType type) => throw new NotSupportedException();
    public string Pending_GetFileTag(MetaDataType field) => throw new NotSupportedException();
    public bool Podcasts_QuerySubscriptions(string query, out string[] ids) => throw new NotSupportedException();
    public bool Podcasts_GetSubscription(string id, out string[] subscription) => throw new NotSupportedException();
    public bool Podcasts_GetSubscriptionArtwork(string id, int index, out byte[] imageData) => throw new NotSupportedException();
    public bool Podcasts_GetSubscriptionEpisodes(string id, out string[] urls) => throw new NotSupportedException();
    public bool Podcasts_GetSubscriptionEpisode(string id, int index, out string[] episode) => throw new NotSupportedException();
    public string Sync_FileStart(string filename) => throw new NotSupportedException();
    public void Sync_FileEnd(string filename, bool success, string errorMessage) => throw new NotSupportedException();
    public string Sync_FileDeleteStart(string filename) => throw new NotSupportedException();
    public void Sync_FileDeleteEnd(string filename, bool success, string errorMessage) => throw new NotSupportedException();
    public string Setting_GetPersistentStoragePath() => throw new NotSupportedException();
    public string Setting_GetSkin() => throw new NotSupportedException();
    public int Setting_GetSkinElementColour(SkinElement element, ElementState state, ElementComponent component) => throw new NotSupportedException();
    public bool Setting_IsWindowBordersSkinned() => throw new NotSupportedException();
    public string Setting_GetFieldName(MetaDataType field) => throw new NotSupportedException();
    public DataType Setting_GetDataType(MetaDataType field) => throw new NotSupportedException();
    public string Setting_GetLastFmUserId() => throw new NotSupportedException();
    public string Setting_GetWebProxy() => throw new NotSupportedException();
    public bool Setting_GetValue(SettingId settingId, out object value) => throw new NotSupportedException();
    public string Setting_GetFileConvertCommandLine(FileCodec codec, EncodeQuality encodeQuality) => throw new NotSupportedException();
    public IntPtr MB_GetWindowHandle() => throw new NotSupportedException();
    /// <summary>
    /// A no-op so panel refreshes after tag writes succeed.
    /// </summary>
    public void MB_RefreshPanels() { }
    public void MB_SetBackgroundTaskMessage(string message) => throw new NotSupportedException();
}

// HubLogger and the pick journal are process-wide: these share the plugin tests' serial collection.
[Collection("Plugin start")]
public class AutoQEngineTests
{
    // url -> (valence, arousal): a library of tracks with mood data in the catalog MoodCache reads.
    private static (AutoQEngine Engine, FakeAutoQApi Api) NewEngine(Action<FakeAutoQApi> library, Dictionary<string, (double V, double A)> moods = null,
        Action<AutoQSettings> tune = null)
    {
        // A unique folder per engine keeps each test's catalog and journal files apart.
        string folder = Path.Combine(Path.GetTempPath(), "zalrerio-autoq-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var api = new FakeAutoQApi();
        // The library callback runs before the moods dictionary is read, so a callback may fill
        // that dictionary, as the mood-flow test does.
        library(api);
        // Each mood becomes a catalog entry with its valence and arousal and a fixed bpm of 120;
        // with no moods the tracks object is empty.
        var tracks = (moods ?? new Dictionary<string, (double V, double A)>()).ToDictionary(m => m.Key,
            m => (object)new Dictionary<string, object> { ["valence"] = m.Value.V, ["arousal"] = m.Value.A, ["bpm"] = 120 });
        File.WriteAllText(Path.Combine(folder, "mbxmoods.json"), JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["origin"] = new Dictionary<string, object> { ["generation"] = 1 }, ["tracks"] = tracks
        }));
        // AutoQ starts enabled, and the tune callback runs afterwards so it can override any
        // default.
        var settings = new HubSettings { AutoQ = new AutoQSettings { Enabled = true } };
        tune?.Invoke(settings.AutoQ);
        // A fixed seed of 7 makes the engine's random choices repeat from run to run.
        return (new AutoQEngine(api, settings, folder, rng: new Random(7)), api);
    }

    [Fact]
    public void Starting_autopilot_queues_a_batch_from_the_library()
    {
        var (engine, api) = NewEngine(a => { for (int i = 0; i < 12; i++) a.Add("t" + i + ".mp3", "Artist " + i, "Rock"); });

        // Setting the mode alone is expected to queue a batch; with default settings twelve
        // candidates yield five.
        engine.Mode = AutoQMode.AutoPilot;

        Assert.Equal(5, api.List.Count);
        Assert.All(api.List, u => Assert.True(api.Library.ContainsKey(u)));
        // No url may be queued twice within one batch.
        Assert.Equal(5, api.List.Distinct().Count());
        Assert.Equal(ProvenanceDriver.AutoQ, engine.ProvenanceFor(api.List[0])?.Driver);
    }

    [Fact]
    public void Gates_keep_banned_queued_playing_recent_and_too_long_tracks_out()
    {
        // Eight ordinary tracks plus one of 12:00 (720 s), which is over the 600 s limit; a batch
        // of 20 exceeds the eligible count, so the exact set of survivors can be asserted.
        var (engine, api) = NewEngine(a =>
        {
            for (int i = 0; i < 8; i++) a.Add("t" + i + ".mp3", "Artist " + i, "Rock");
            a.Add("long.mp3", "Artist L", "Rock", "12:00");
        }, tune: s => { s.MaxTrackLengthSeconds = 600; s.BatchSize = 20; });
        engine.Bans.Ban("t1.mp3", BanSource.User, "test");
        // With t2 current and t3 after it, the first fill marks t2 as heard.
        api.List.AddRange(new[] { "t2.mp3", "t3.mp3" });
        api.Current = 0;
        engine.FillNow(0);                      // t2 is heard this session
        // Cutting the list back to its first entry and swapping that for t4 leaves t4 playing and
        // t2 only in the session history; t3 is no longer queued, so it is eligible again.
        api.List.RemoveRange(1, api.List.Count - 1);
        api.List[0] = "t4.mp3";

        engine.FillNow(0);

        var picked = api.List.Skip(1).ToList();
        Assert.DoesNotContain("t1.mp3", picked);    // banned
        Assert.DoesNotContain("t2.mp3", picked);    // played this session
        Assert.DoesNotContain("t4.mp3", picked);    // playing now
        Assert.DoesNotContain("long.mp3", picked);  // longer than the limit
        Assert.Equal(new[] { "t0.mp3", "t3.mp3", "t5.mp3", "t6.mp3", "t7.mp3" }, picked.OrderBy(u => u));
        // After the unban, t1 is the only eligible track not already queued, so the next pick must
        // be it.
        Assert.True(engine.UnbanTrack("t1.mp3"));
        Assert.Equal("t1.mp3", engine.PickNextTrack());
        engine.Settings.Filter = "artist:\"Artist 5\"";  // the player filter: every pick passes it (t5 is queued already)
        Assert.Null(engine.PickNextTrack());
    }

    [Fact]
    public void Quotas_cap_artists_and_genres_per_fill_and_a_seeded_run_lifts_the_genre_quota()
    {
        // Six Jazz tracks share one artist and six Rock tracks each have their own artist, so the
        // artist cap bites on Jazz and the genre cap bites on Rock.
        var (engine, api) = NewEngine(a =>
        {
            for (int i = 0; i < 6; i++) a.Add("a" + i + ".mp3", "Same Artist", "Jazz");
            for (int i = 0; i < 6; i++) a.Add("b" + i + ".mp3", "Artist " + i, "Rock");
        }, tune: s => { s.ArtistQuota = 1; s.GenreQuota = 2; s.BatchSize = 6; });

        // The batch of six cannot be met: one Jazz plus two Rock is all the quotas allow.
        engine.FillNow(0);

        var artists = api.List.Select(u => api.Library[u]["Artist"]).ToList();
        Assert.Equal(1, artists.Count(a => a == "Same Artist"));
        Assert.True(api.List.Count(u => api.Library[u]["Genre"] == "Rock") <= 2);
        Assert.Equal(3, api.List.Count);        // one Jazz (artist cap) and two Rock (genre cap)

        // Clearing the list first means the Rock count below counts only picks from the seeded
        // run.
        api.List.Clear();
        // Staging b0 as the seed and starting a Continue run from the seed is expected to set
        // GenreQuotaExempt on the run.
        engine.StageSeedUrls(new[] { "b0.mp3" });
        engine.StartRadio(RadioStartMode.Continue, RadioSource.Seed);
        Assert.True(engine.Radio.GenreQuotaExempt);
        Assert.True(api.List.Count(u => api.Library[u]["Genre"] == "Rock") > 2);
    }

    [Fact]
    public void A_mood_run_orders_its_picks_along_the_flow()
    {
        // Filled from inside the library callback, which NewEngine runs before it reads the moods.
        var moods = new Dictionary<string, (double V, double A)>();
        var (engine, api) = NewEngine(a =>
        {
            for (int i = 0; i < 10; i++)
            {
                a.Add("m" + i + ".mp3", "Artist " + i, "Pop");
                // Valence is fixed at 0.5 and arousal climbs in steps of 0.08, from 0.1 for m0 to
                // 0.82 for m9.
                moods["m" + i + ".mp3"] = (0.5, 0.1 + 0.08 * i);
            }
            a.Add("far.mp3", "Artist F", "Pop");
            // At (0, 0) this track sits far from the single channel at (0.5, 0.5), and the run is
            // expected to leave it out.
            moods["far.mp3"] = (0.0, 0.0);
        }, moods, s => { s.BatchSize = 5; s.ContinuityPreferKeyCompatible = false; s.MoodChannels = new List<MoodChannel> { new MoodChannel("Mid", "", 0.5, 0.5) }; });
        engine.SetMood("mid");
        engine.SetRunFlow("build");

        engine.StartRadio(RadioStartMode.Fresh, RadioSource.Mood);

        Assert.Equal(RadioSource.Mood, engine.Radio.Source);
        Assert.Equal(5, api.List.Count);
        var arousal = api.List.Select(u => moods[u].A).ToList();
        Assert.Equal(arousal.Max(), arousal.Last());        // build: the energy rises to its end
        // A rise of at least 0.2 needs the first and last picks to be three or more arousal steps
        // apart, since 3 × 0.08 = 0.24.
        Assert.True(arousal.Last() - arousal.First() >= 0.2);
        Assert.DoesNotContain("far.mp3", api.List);

        engine.SetRunFlow("winddown");
        api.List.Clear();
        // The list is empty before this fill, so the order asserted next comes from this fill
        // alone.
        engine.FillNow(4);
        arousal = api.List.Select(u => moods[u].A).ToList();
        Assert.Equal(arousal.Min(), arousal.Last());        // wind-down: it falls to its end
        Assert.True(arousal.First() - arousal.Last() >= 0.2);

        // Stopping the radio also turns the mode Off.
        engine.StopRadio();
        Assert.False(engine.IsRadioActive);
        Assert.Equal(AutoQMode.Off, engine.Mode);
    }

    [Fact]
    public void Sends_start_collect_or_refuse_by_the_engines_state()
    {
        // Only s0 has mood data, so s0 is the one track with catalog mood.
        var moods = new Dictionary<string, (double V, double A)> { ["s0.mp3"] = (0.6, 0.6) };
        // With SendIdleStart set to "tray", a send to an idle engine is expected to collect the
        // urls without touching the queue.
        var (engine, api) = NewEngine(a => { for (int i = 0; i < 8; i++) a.Add("s" + i + ".mp3", "Artist " + i, "Pop"); }, moods,
            s => s.SendIdleStart = "tray");

        var collected = engine.SendToAutoQ(new[] { "s1.mp3" }, "auto");
        Assert.Equal("collect", collected.Action);
        Assert.Empty(api.List);

        // Destination and waypoint sends are refused with error codes while the engine is idle,
        // and the list stays empty.
        Assert.Equal("WAYPOINT_NOT_SCANNED", engine.SendToAutoQ(new[] { "s2.mp3", "s3.mp3" }, "destination").ErrorCode);
        Assert.Equal("NO_JOURNEY", engine.SendToAutoQ(new[] { "s2.mp3" }, "waypoint").ErrorCode);

        // With "play", a "start" send begins a radio run from the sent url and starts playback.
        engine.Settings.SendIdleStart = "play";
        var started = engine.SendToAutoQ(new[] { "s0.mp3" }, "start");
        Assert.Equal("started", started.Action);
        Assert.True(engine.IsRadioActive);
        Assert.Equal(PlayState.Playing, api.State);
        Assert.Equal("s0.mp3", api.List[0]);
        // The seed is played first and the fill is queued behind it, so the list is one longer
        // than the reported fill.
        Assert.Equal(1 + started.Filled, api.List.Count);
        Assert.Equal(new[] { "s0.mp3" }, engine.Radio.SeedUrls);
    }
}
