// Stand-in for MusicBee, the host program of the ZalreRio plugins (MusicBee itself is not rebuilt).
// It loads Plugins/mb_*.dll, fills each plugin's API struct (MusicBeePlugin.Plugin.MusicBeeApiInterface)
// with delegates to the methods below, matched by field name, and sends the notifications. Its library is
// a folder of audio files (tags read with TagLibSharp); the now-playing list and the player live in memory
// and the position moves with the clock; no sound is played. API fields with no method here stay null.
// Output plugins' rendering devices join the output list; the active one gets each starting track (PlayToDevice)
// and seeks, and a plugin's dockable panel is placed at the bottom of the main window.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;

namespace MusicBeeStandIn
{
    public sealed class Track
    {
        public string Url;
        public int DurationMs;
        public readonly Dictionary<string, string> Tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class LoadedPlugin
    {
        public string Name;
        public object Instance;
        internal GCHandle Api;
    }

    public sealed class MusicBeeHost : IDisposable
    {
        private static readonly string[] AudioExtensions = { ".mp3", ".flac", ".ogg", ".m4a", ".wav", ".wma", ".opus" };
        private readonly object _gate = new object();
        private readonly Dictionary<string, Track> _library = new Dictionary<string, Track>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _nowPlaying = new List<string>();
        private readonly Stopwatch _clock = new Stopwatch();
        private readonly System.Threading.Timer _ticker;
        private int _current = -1;
        private int _positionBase;
        private string _state = "Stopped";
        private float _volume = 1f;
        private bool _muted, _shuffle;
        private string _repeat = "None";
        private int _closed;

        public MusicBeeHost(string libraryFolder, string storagePath)
        {
            StoragePath = Path.GetFullPath(storagePath);
            Directory.CreateDirectory(StoragePath);
            if (!string.IsNullOrEmpty(libraryFolder))
                foreach (string file in Directory.EnumerateFiles(libraryFolder, "*", SearchOption.AllDirectories)
                    .Where(f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f))
                    _library[Path.GetFullPath(file)] = ReadTrack(Path.GetFullPath(file));
            if (!string.IsNullOrEmpty(libraryFolder))
                _playlists.AddRange(Directory.EnumerateFiles(libraryFolder, "*.m3u*", SearchOption.AllDirectories).Select(Path.GetFullPath).OrderBy(f => f));
            _ticker = new System.Threading.Timer(_ => Tick(), null, 250, 250);
        }

        public string StoragePath { get; }
        public IntPtr WindowHandle { get; set; }
        /// <summary>Notifications are posted here (the main window's thread) when set; else sent inline.</summary>
        public SynchronizationContext NotifyContext { get; set; }
        public List<LoadedPlugin> Plugins { get; } = new List<LoadedPlugin>();
        public List<KeyValuePair<string, ToolStripMenuItem>> MenuItems { get; } = new List<KeyValuePair<string, ToolStripMenuItem>>();
        public string BackgroundMessage { get; private set; }
        public event Action<string> MenuItemAdded;

        public IReadOnlyList<Track> Library { get { lock (_gate) return _library.Values.ToList(); } }
        public Track Find(string url) { lock (_gate) return url != null && _library.TryGetValue(url, out Track t) ? t : null; }
        public IReadOnlyList<string> NowPlaying { get { lock (_gate) return _nowPlaying.ToList(); } }

        private static Track ReadTrack(string path)
        {
            var track = new Track { Url = path };
            try
            {
                using (var file = TagLib.File.Create(path))
                {
                    TagLib.Tag tag = file.Tag;
                    track.DurationMs = (int)file.Properties.Duration.TotalMilliseconds;
                    track.Tags["TrackTitle"] = tag.Title;
                    track.Tags["Artist"] = tag.JoinedPerformers;
                    track.Tags["Album"] = tag.Album;
                    track.Tags["AlbumArtist"] = tag.JoinedAlbumArtists;
                    track.Tags["Composer"] = tag.JoinedComposers;
                    track.Tags["Genre"] = tag.JoinedGenres;
                    track.Tags["Year"] = tag.Year > 0 ? tag.Year.ToString() : "";
                    track.Tags["TrackNo"] = tag.Track > 0 ? tag.Track.ToString() : "";
                    track.Tags["DiscNo"] = tag.Disc > 0 ? tag.Disc.ToString() : "";
                    track.Tags["Comment"] = tag.Comment;
                    track.Tags["Lyrics"] = tag.Lyrics;
                    track.Properties["Bitrate"] = file.Properties.AudioBitrate + "k";
                    track.Properties["SampleRate"] = file.Properties.AudioSampleRate + " Hz";
                }
            }
            catch (Exception e) when (e is TagLib.UnsupportedFormatException || e is TagLib.CorruptFileException || e is IOException)
            {
                Console.Error.WriteLine("no tags read from " + path + ": " + e.Message);
            }
            if (string.IsNullOrEmpty(track.Tags.TryGetValue("TrackTitle", out string title) ? title : null))
                track.Tags["TrackTitle"] = Path.GetFileNameWithoutExtension(path);
            var info = new FileInfo(path);
            track.Properties["Duration"] = TimeSpan.FromMilliseconds(track.DurationMs).ToString(@"m\:ss");
            track.Properties["Kind"] = "Audio file";
            track.Properties["Format"] = info.Extension.TrimStart('.').ToUpperInvariant();
            track.Properties["Size"] = info.Length.ToString();
            track.Properties["DateAdded"] = info.CreationTime.ToString("s");
            track.Properties["PlayCount"] = "0";
            return track;
        }

        // ---- plugins ----

        public void LoadPlugins(string folder)
        {
            if (!Directory.Exists(folder)) return;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                string candidate = Path.Combine(folder, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            };
            foreach (string dll in Directory.GetFiles(folder, "mb_*.dll").OrderBy(f => f))
            {
                try { LoadPlugin(dll); }
                catch (Exception e) { Console.Error.WriteLine("plugin not loaded: " + dll + ": " + (e.InnerException ?? e)); }
            }
        }

        public LoadedPlugin LoadPlugin(string dll)
        {
            Type type = Assembly.LoadFrom(dll).GetType("MusicBeePlugin.Plugin");
            if (type?.GetMethod("Initialise") == null)
            {
                Console.Error.WriteLine("not a plugin (no Plugin.Initialise): " + dll);
                return null;
            }
            var plugin = new LoadedPlugin { Instance = Activator.CreateInstance(type) };
            Type apiType = type.GetNestedType("MusicBeeApiInterface");
            object api = Activator.CreateInstance(apiType);
            foreach (FieldInfo field in apiType.GetFields())
            {
                MethodInfo method = typeof(MusicBeeHost).GetMethod(field.Name, BindingFlags.Public | BindingFlags.Instance);
                if (method != null) field.SetValue(api, Bind(field.FieldType, method));
            }
            plugin.Api = GCHandle.Alloc(api);
            object info = type.GetMethod("Initialise").Invoke(plugin.Instance, new object[] { GCHandle.ToIntPtr(plugin.Api) });
            plugin.Name = info?.GetType().GetField("Name")?.GetValue(info) as string ?? Path.GetFileNameWithoutExtension(dll);
            Plugins.Add(plugin);
            Console.WriteLine("plugin loaded: " + plugin.Name + " (" + Path.GetFileName(dll) + ")");
            return plugin;
        }

        // A delegate of the plugin's field type over a method of this host. Enums cross as their names
        // (the host keeps no copy of the SDK's numbers); everything else passes as it is.
        private Delegate Bind(Type delegateType, MethodInfo method)
        {
            MethodInfo invoke = delegateType.GetMethod("Invoke");
            // An out enum of the plugin's SDK copy: the host method is generic over that enum.
            if (method.IsGenericMethodDefinition)
                method = method.MakeGenericMethod(invoke.GetParameters().Select(p => p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType)
                    .Where(t => t.IsEnum).ToArray());
            ParameterExpression[] ps = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            ParameterInfo[] hostPs = method.GetParameters();
            Expression[] args = ps.Select((p, i) => p.Type.IsEnum && hostPs[i].ParameterType == typeof(string)
                ? Expression.Call(Expression.Convert(p, typeof(object)), typeof(object).GetMethod("ToString"))
                : p.Type.IsArray && p.Type.GetElementType().IsEnum && hostPs[i].ParameterType == typeof(string[])
                ? Expression.Call(typeof(MusicBeeHost).GetMethod(nameof(Names), BindingFlags.NonPublic | BindingFlags.Static), p)
                : (Expression)p).ToArray();
            Expression call = Expression.Call(Expression.Constant(this), method, args);
            if (invoke.ReturnType.IsEnum && method.ReturnType == typeof(string))
                call = Expression.Convert(Expression.Call(typeof(Enum).GetMethod("Parse", new[] { typeof(Type), typeof(string) }),
                    Expression.Constant(invoke.ReturnType), call), invoke.ReturnType);
            return Expression.Lambda(delegateType, call, ps).Compile();
        }

        private static string[] Names(Array values) { return values?.Cast<object>().Select(v => v.ToString()).ToArray(); }

        public void Notify(string notification, string url = null)
        {
            if (Volatile.Read(ref _closed) != 0) return;
            if (notification == "TrackChanged" || notification == "PlayStateChanged") RouteToRenderer();
            SendOrPostCallback send = _ =>
            {
                foreach (LoadedPlugin plugin in Plugins.ToList())
                {
                    MethodInfo receive = plugin.Instance.GetType().GetMethod("ReceiveNotification");
                    Type kind = receive?.GetParameters()[1].ParameterType;
                    if (kind == null || !Enum.IsDefined(kind, notification)) continue;
                    try { receive.Invoke(plugin.Instance, new[] { url, Enum.Parse(kind, notification) }); }
                    catch (TargetInvocationException e) { Console.Error.WriteLine(plugin.Name + " " + notification + ": " + e.InnerException); }
                }
            };
            SynchronizationContext context = NotifyContext;
            if (context != null) context.Post(send, null);
            else send(null);
        }

        public void Configure(LoadedPlugin plugin)
        {
            plugin.Instance.GetType().GetMethod("Configure")?.Invoke(plugin.Instance, new object[] { IntPtr.Zero });
        }

        /// <summary>Saves and closes every plugin once, as MusicBee does when it shuts down.</summary>
        public void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            _ticker.Dispose();
            foreach (LoadedPlugin plugin in Plugins)
            {
                Type type = plugin.Instance.GetType();
                try
                {
                    type.GetMethod("SaveSettings")?.Invoke(plugin.Instance, null);
                    MethodInfo close = type.GetMethod("Close");
                    close?.Invoke(plugin.Instance, new[] { Enum.Parse(close.GetParameters()[0].ParameterType, "MusicBeeClosing") });
                }
                catch (TargetInvocationException e) { Console.Error.WriteLine(plugin.Name + " close: " + e.InnerException); }
                plugin.Api.Free();
            }
        }

        public void Dispose() { Close(); }

        // ---- the player ----

        private void Tick()
        {
            bool ended;
            lock (_gate) ended = _state == "Playing" && _current >= 0 && Position() >= DurationOf(_current);
            if (ended) Advance(1, true);
        }

        private int Position() { return _positionBase + (int)_clock.ElapsedMilliseconds; }

        private int DurationOf(int index) { return Find(_nowPlaying[index])?.DurationMs ?? 0; }

        private void SetState(string state)
        {
            _positionBase = Position();
            _clock.Reset();
            _state = state;
            if (state == "Playing") _clock.Start();
        }

        private void Select(int index)
        {
            _current = index;
            _positionBase = 0;
            _clock.Reset();
            if (_state == "Playing") _clock.Start();
        }

        private bool Advance(int step, bool atEnd)
        {
            string before;
            lock (_gate)
            {
                if (_current < 0 || _nowPlaying.Count == 0) return false;
                before = _state;
                int next = _current + step;
                if (_repeat == "One" && atEnd) next = _current;
                else if (next >= _nowPlaying.Count || next < 0)
                    next = _repeat == "All" ? (next + _nowPlaying.Count) % _nowPlaying.Count : -1;
                if (next < 0)
                {
                    if (!atEnd) return false;
                    SetState("Stopped");
                    _positionBase = 0;
                }
                else Select(next);
            }
            Notify("TrackChanged", Player_GetFileUrl());
            if (before != _state) Notify("PlayStateChanged");
            return true;
        }

        private string Player_GetFileUrl() { lock (_gate) return _current >= 0 && _current < _nowPlaying.Count ? _nowPlaying[_current] : null; }

        public string Player_GetPlayState() { lock (_gate) return _state; }
        public int Player_GetPosition() { lock (_gate) return _current < 0 ? 0 : Math.Min(Position(), DurationOf(_current)); }

        public bool Player_SetPosition(int ms)
        {
            LoadedPlugin renderer;
            lock (_gate) renderer = _renderer;
            if (renderer != null) Call(renderer, "SetPlayPosition", ms);
            lock (_gate)
            {
                if (_current < 0) return false;
                _positionBase = Math.Max(0, Math.Min(ms, DurationOf(_current)));
                _clock.Reset();
                if (_state == "Playing") _clock.Start();
                return true;
            }
        }

        public bool Player_PlayPause()
        {
            bool first;
            lock (_gate)
            {
                if (_nowPlaying.Count == 0) return false;
                if (first = _current < 0) _current = 0;
                SetState(_state == "Playing" ? "Paused" : "Playing");
            }
            if (first) Notify("TrackChanged", Player_GetFileUrl());
            Notify("PlayStateChanged");
            return true;
        }

        public bool Player_Stop()
        {
            lock (_gate)
            {
                if (_state == "Stopped") return true;
                SetState("Stopped");
                _positionBase = 0;
            }
            Notify("PlayStateChanged");
            return true;
        }

        public bool Player_PlayNextTrack() { return Advance(1, false); }

        public bool Player_PlayPreviousTrack()
        {
            lock (_gate)
            {
                if (_current >= 0 && Position() > 3000) { Select(_current); return true; }
            }
            return Advance(-1, false);
        }

        public float Player_GetVolume() { lock (_gate) return _volume; }
        public bool Player_SetVolume(float volume) { lock (_gate) _volume = Math.Max(0f, Math.Min(1f, volume)); Notify("VolumeLevelChanged"); return true; }
        public bool Player_GetMute() { lock (_gate) return _muted; }
        public bool Player_SetMute(bool mute) { lock (_gate) _muted = mute; Notify("VolumeMuteChanged"); return true; }
        public bool Player_GetShuffle() { lock (_gate) return _shuffle; }
        /// <summary>
        /// The flag is only stored: Advance and NowPlayingList_GetNextIndex always step through the
        /// list in its order whatever it holds, whereas MusicBee plays the now-playing list in
        /// shuffled order when shuffle is on.
        /// </summary>
        public bool Player_SetShuffle(bool shuffle) { lock (_gate) _shuffle = shuffle; return true; }
        public string Player_GetRepeat() { lock (_gate) return _repeat; }
        public bool Player_SetRepeat(string mode) { lock (_gate) _repeat = mode; return true; }

        // ---- now playing ----

        public string NowPlaying_GetFileUrl() { return Player_GetFileUrl(); }
        public int NowPlaying_GetDuration() { lock (_gate) return _current < 0 ? 0 : DurationOf(_current); }
        public string NowPlaying_GetFileTag(string field) { return Library_GetFileTag(Player_GetFileUrl(), field); }
        public string NowPlaying_GetFileProperty(string type) { return Library_GetFileProperty(Player_GetFileUrl(), type); }
        public bool NowPlaying_GetFileTags(string[] fields, out string[] results) { return Library_GetFileTags(Player_GetFileUrl(), fields, out results); }
        // MusicBee gives the playing file's picture as base64 text, or null when it has none.
        public string NowPlaying_GetArtwork()
        {
            byte[] data = NowPlayingPicture();
            return data != null ? Convert.ToBase64String(data) : null;
        }

        private byte[] NowPlayingPicture() { return Library_GetArtworkEx(Player_GetFileUrl(), 0, true, out int _, out string _, out byte[] data) ? data : null; }

        // The embedded picture written to a file in the storage folder (MusicBee writes a temporary file too).
        public string NowPlaying_GetArtworkUrl()
        {
            byte[] data = NowPlayingPicture();
            if (data == null) return null;
            string path = Path.Combine(StoragePath, "NowPlayingArtwork" + (data.Length > 0 && data[0] == 0x89 ? ".png" : ".jpg"));
            File.WriteAllBytes(path, data);
            return path;
        }

        public string NowPlaying_GetLyrics() { return NowPlaying_GetFileTag("Lyrics"); }
        public bool NowPlaying_IsSoundtrack() { return (NowPlaying_GetFileTag("Genre") ?? "").IndexOf("Soundtrack", StringComparison.OrdinalIgnoreCase) >= 0; }

        // It downloads nothing and holds no artist or soundtrack pictures.
        public string NowPlaying_GetDownloadedLyrics() { return null; }
        public string NowPlaying_GetDownloadedArtwork() { return null; }
        public string NowPlaying_GetDownloadedArtworkUrl() { return null; }
        public string NowPlaying_GetArtistPicture(int fadingPercent) { return null; }
        public string NowPlaying_GetArtistPictureThumb() { return null; }
        public bool NowPlaying_GetArtistPictureUrls(bool localOnly, out string[] urls) { urls = new string[0]; return Player_GetFileUrl() != null; }
        public bool NowPlaying_GetSoundtrackPictureUrls(bool localOnly, out string[] urls) { return NowPlaying_GetArtistPictureUrls(localOnly, out urls); }

        // It plays no sound: the buffers get silence while a track is loaded, else nothing is current.
        private bool Silence(params float[][] buffers)
        {
            if (Player_GetFileUrl() == null) return false;
            foreach (float[] buffer in buffers) if (buffer != null) Array.Clear(buffer, 0, buffer.Length);
            return true;
        }

        public int NowPlaying_GetSpectrumData(float[] fftData) { return Silence(fftData) ? fftData.Length : 0; }
        public bool NowPlaying_GetSoundGraph(float[] graphData) { return Silence(graphData); }
        public bool NowPlaying_GetSoundGraphEx(float[] graphData, float[] peakData) { return Silence(graphData, peakData); }
        public bool NowPlaying_GetPeak(float[] peak, bool rms) { return Silence(peak); }

        public int NowPlayingList_GetCurrentIndex() { lock (_gate) return _current; }

        public int NowPlayingList_GetNextIndex(int offset)
        {
            lock (_gate)
            {
                if (_current < 0 || _nowPlaying.Count == 0) return -1;
                int next = _current + offset;
                if (_repeat == "All") return ((next % _nowPlaying.Count) + _nowPlaying.Count) % _nowPlaying.Count;
                return next >= 0 && next < _nowPlaying.Count ? next : -1;
            }
        }

        public string NowPlayingList_GetListFileUrl(int index) { lock (_gate) return index >= 0 && index < _nowPlaying.Count ? _nowPlaying[index] : null; }
        public string NowPlayingList_GetFileTag(int index, string field) { return Library_GetFileTag(NowPlayingList_GetListFileUrl(index), field); }
        public bool NowPlayingList_GetFileTags(int index, string[] fields, out string[] results) { return Library_GetFileTags(NowPlayingList_GetListFileUrl(index), fields, out results); }
        public string NowPlayingList_GetFileProperty(int index, string type) { return Library_GetFileProperty(NowPlayingList_GetListFileUrl(index), type); }
        public bool NowPlayingList_IsAnyPriorTracks() { lock (_gate) return _current > 0; }
        public bool NowPlayingList_IsAnyFollowingTracks() { lock (_gate) return _current >= 0 && _current < _nowPlaying.Count - 1; }

        /// <summary>
        /// The query argument is ignored and the whole now-playing list comes back, unlike
        /// MusicBee, which returns only the now-playing files that the query selects.
        /// </summary>
        public bool NowPlayingList_QueryFilesEx(string query, out string[] files)
        {
            lock (_gate) files = _nowPlaying.ToArray();
            return true;
        }

        public bool NowPlayingList_Clear()
        {
            bool stopped;
            lock (_gate)
            {
                stopped = _state != "Stopped";
                _nowPlaying.Clear();
                _current = -1;
                SetState("Stopped");
                _positionBase = 0;
            }
            Notify("NowPlayingListChanged");
            if (stopped) Notify("PlayStateChanged");
            return true;
        }

        public bool NowPlayingList_PlayNow(string url)
        {
            bool wasPlaying;
            lock (_gate)
            {
                if (Find(url) == null) return false;
                wasPlaying = _state == "Playing";
                int at = _current + 1;
                _nowPlaying.Insert(at, url);
                _state = "Playing";
                Select(at);
            }
            Notify("NowPlayingListChanged");
            Notify("TrackChanged", url);
            if (!wasPlaying) Notify("PlayStateChanged");
            return true;
        }

        public bool NowPlayingList_QueueNext(string url) { return NowPlayingList_QueueFilesNext(new[] { url }); }
        public bool NowPlayingList_QueueLast(string url) { return NowPlayingList_QueueFilesLast(new[] { url }); }
        public bool NowPlayingList_QueueFilesNext(string[] urls) { return Insert(urls, true); }
        public bool NowPlayingList_QueueFilesLast(string[] urls) { return Insert(urls, false); }

        private bool Insert(string[] urls, bool next)
        {
            lock (_gate)
            {
                if (urls == null || urls.Length == 0 || urls.Any(u => Find(u) == null)) return false;
                _nowPlaying.InsertRange(next ? _current + 1 : _nowPlaying.Count, urls);
            }
            Notify("NowPlayingListChanged");
            return true;
        }

        public bool NowPlayingList_RemoveAt(int index)
        {
            bool trackChanged;
            lock (_gate)
            {
                if (index < 0 || index >= _nowPlaying.Count) return false;
                _nowPlaying.RemoveAt(index);
                trackChanged = index == _current;
                if (index < _current) _current--;
                else if (trackChanged)
                {
                    if (_current >= _nowPlaying.Count) { _current = _nowPlaying.Count - 1; SetState("Stopped"); }
                    Select(_current);
                }
            }
            Notify("NowPlayingListChanged");
            if (trackChanged) Notify("TrackChanged", Player_GetFileUrl());
            return true;
        }

        public bool NowPlayingList_MoveFiles(int[] from, int to)
        {
            lock (_gate)
            {
                if (from == null || from.Length == 0 || from.Any(i => i < 0 || i >= _nowPlaying.Count) || to < 0 || to > _nowPlaying.Count)
                    return false;
                var moved = from.Distinct().OrderBy(i => i).ToList();
                var order = Enumerable.Range(0, _nowPlaying.Count).Where(i => !moved.Contains(i)).ToList();
                order.InsertRange(to - moved.Count(i => i < to), moved);
                var urls = order.Select(i => _nowPlaying[i]).ToList();
                _nowPlaying.Clear();
                _nowPlaying.AddRange(urls);
                if (_current >= 0) _current = order.IndexOf(_current);
            }
            Notify("NowPlayingListChanged");
            return true;
        }

        public bool NowPlayingList_PlayLibraryShuffled()
        {
            var random = new Random();
            string[] urls = Library.Select(t => t.Url).OrderBy(_ => random.Next()).ToArray();
            if (urls.Length == 0) return false;
            NowPlayingList_Clear();
            return NowPlayingList_PlayNow(urls[0]) && (urls.Length == 1 || NowPlayingList_QueueFilesLast(urls.Skip(1).ToArray()));
        }

        // ---- library ----

        // query: null or "" for every file, else MusicBee's XML (<Source><Conditions CombineMethod="All|Any">
        // with <Condition Field Comparison Value/> and nested <Conditions>).
        public bool Library_QueryFilesEx(string query, out string[] files)
        {
            files = null;
            XElement conditions = null;
            if (!string.IsNullOrWhiteSpace(query))
            {
                try { conditions = XElement.Parse(query).DescendantsAndSelf("Conditions").FirstOrDefault(); }
                catch (System.Xml.XmlException) { return false; }
            }
            lock (_gate) files = _library.Values.Where(t => conditions == null || Matches(t, conditions)).Select(t => t.Url).ToArray();
            return true;
        }

        private static readonly Dictionary<string, string> QueryFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Title"] = "TrackTitle", ["ArtistPeople"] = "Artist", ["Artist"] = "Artist", ["AlbumArtist"] = "AlbumArtist",
            ["TrackNo"] = "TrackNo", ["DiscNo"] = "DiscNo"
        };

        private static bool Matches(Track track, XElement conditions)
        {
            var results = conditions.Elements().Where(e => e.Name.LocalName == "Condition" || e.Name.LocalName == "Conditions")
                .Select(e => e.Name.LocalName == "Conditions" ? Matches(track, e) : Compare(track, e));
            return (string)conditions.Attribute("CombineMethod") == "Any" ? results.Any(r => r) : results.All(r => r);
        }

        private static string TagValue(Track track, string field)
        {
            return track.Tags.TryGetValue(QueryFields.TryGetValue(field, out string tag) ? tag : field, out string v) ? v ?? "" : "";
        }

        private static bool Compare(Track track, XElement condition)
        {
            string field = (string)condition.Attribute("Field") ?? "";
            string wanted = (string)condition.Attribute("Value") ?? "";
            string value = TagValue(track, field);
            bool numbers = double.TryParse(value, out double a) & double.TryParse(wanted, out double b);
            int order = numbers ? a.CompareTo(b) : string.Compare(value, wanted, StringComparison.OrdinalIgnoreCase);
            switch ((string)condition.Attribute("Comparison"))
            {
                case "IsNot": return order != 0;
                case "Contains": return value.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0;
                case "DoesNotContain": return value.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) < 0;
                case "StartsWith": return value.StartsWith(wanted, StringComparison.OrdinalIgnoreCase);
                case "GreaterThan": return order > 0;
                case "LessThan": return order < 0;
                default: return order == 0;
            }
        }

        public string Library_GetFileTag(string url, string field)
        {
            Track track = Find(url);
            if (track == null) return null;
            lock (_gate) return track.Tags.TryGetValue(field, out string value) ? value ?? "" : "";
        }

        public bool Library_GetFileTags(string url, string[] fields, out string[] results)
        {
            results = Find(url) == null || fields == null ? null : fields.Select(f => Library_GetFileTag(url, f)).ToArray();
            return results != null;
        }

        public bool Library_SetFileTag(string url, string field, string value)
        {
            Track track = Find(url);
            if (track == null) return false;
            lock (_gate) { track.Tags[field] = value; _pending = url; }
            return true;
        }

        /// <summary>
        /// Nothing is written to the audio file: the values set by Library_SetFileTag stay only in
        /// this host's memory, while MusicBee writes a file's pending tags into the file when they
        /// are committed.
        /// </summary>
        public bool Library_CommitTagsToFile(string url)
        {
            if (Find(url) == null) return false;
            lock (_gate) _pending = url;
            Notify("TagsChanged", url);
            return true;
        }

        // The pending file: that of the last tag write taken.
        private string _pending;
        public string Pending_GetFileUrl() { lock (_gate) return _pending; }
        public string Pending_GetFileTag(string field) { return Library_GetFileTag(Pending_GetFileUrl(), field); }
        public string Pending_GetFileProperty(string type) { return Library_GetFileProperty(Pending_GetFileUrl(), type); }

        // The lookup table: the distinct values of one field across the files a query finds, handed out one per call.
        private readonly Queue<string> _lookup = new Queue<string>();

        /// <summary>
        /// valueTags is ignored: the table holds only the distinct keyTags values, and
        /// Library_QueryGetLookupTableValue hands them out in sorted order, one per call, without
        /// looking at its key argument. MusicBee instead returns the value it stored for the key it
        /// is given.
        /// </summary>
        public bool Library_QueryLookupTable(string keyTags, string valueTags, string query)
        {
            lock (_gate)
            {
                _lookup.Clear();
                if (keyTags == null || !Library_QueryFilesEx(query, out string[] files)) return false;
                foreach (string value in files.Select(f => TagValue(_library[f], keyTags)).Where(v => v != "")
                    .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v, StringComparer.OrdinalIgnoreCase))
                    _lookup.Enqueue(value);
                return _lookup.Count > 0;
            }
        }

        public string Library_QueryGetLookupTableValue(string key) { lock (_gate) return _lookup.Count > 0 ? _lookup.Dequeue() : null; }

        public string Library_GetFileProperty(string url, string type)
        {
            Track track = Find(url);
            if (track == null) return null;
            return track.Properties.TryGetValue(type, out string value) ? value : "";
        }

        // The file's embedded picture (MusicBee's PictureLocations.EmbedInFile = 1), read with TagLib.
        public bool Library_GetArtworkEx<TLocation>(string url, int index, bool retrievePictureData, out TLocation pictureLocations,
            out string pictureUrl, out byte[] imageData)
        {
            // Only the pictures embedded in the file are searched, and pictureUrl is never set.
            // MusicBee also finds pictures kept beside the file and can report their location.
            pictureLocations = default(TLocation);
            pictureUrl = null;
            imageData = null;
            if (Find(url) == null) return false;
            try
            {
                using (var file = TagLib.File.Create(url))
                {
                    TagLib.IPicture[] pictures = file.Tag.Pictures;
                    if (pictures == null || index < 0 || index >= pictures.Length) return false;
                    pictureLocations = (TLocation)(typeof(TLocation).IsEnum ? Enum.ToObject(typeof(TLocation), 1) : 1);
                    if (retrievePictureData) imageData = pictures[index].Data.Data;
                    return true;
                }
            }
            catch (Exception e) when (e is TagLib.UnsupportedFormatException || e is TagLib.CorruptFileException || e is IOException)
            {
                return false;
            }
        }

        // A play or skip heard elsewhere: counts it on the track, as MusicBee's statistics would.
        public bool Player_UpdatePlayStatistics(string url, string type, bool disableScrobble)
        {
            Track track = Find(url);
            string key = type == "IncreasePlayCount" ? "PlayCount" : type == "IncreaseSkipCount" ? "SkipCount" : null;
            if (track == null || key == null) return track != null;
            lock (_gate)
            {
                track.Properties[key] = ((int.TryParse(track.Properties.TryGetValue(key, out string n) ? n : null, out int count) ? count : 0) + 1).ToString();
                if (key == "PlayCount") track.Properties["LastPlayed"] = DateTime.Now.ToString("s");
            }
            return true;
        }
        // ---- playlists: the .m3u/.m3u8 files in the library folder ----
        private readonly List<string> _playlists = new List<string>();
        private int _playlistCursor;
        public bool Playlist_QueryPlaylists() { lock (_gate) _playlistCursor = 0; return true; }
        public string Playlist_QueryGetNextPlaylist() { lock (_gate) return _playlistCursor < _playlists.Count ? _playlists[_playlistCursor++] : null; }
        public string Playlist_GetName(string url) { return Path.GetFileNameWithoutExtension(url); }

        // ---- settings and window ----

        public string Setting_GetPersistentStoragePath() { return StoragePath; }
        /// <summary>
        /// The field comes back unchanged, so a plugin gets the enum name as it crossed the
        /// binding, for example "TrackTitle". MusicBee returns the field's display name instead.
        /// </summary>
        public string Setting_GetFieldName(string field) { return field; }

        // The stand-in's skin is the system palette.
        public int Setting_GetSkinElementColour(string element, string state, string component)
        {
            bool input = element.StartsWith("SkinInput", StringComparison.Ordinal) && element != "SkinInputPanelLabel";
            return (component == "ComponentBorder" ? SystemColors.ControlDark
                : component == "ComponentForeground" ? (input ? SystemColors.WindowText : SystemColors.ControlText)
                : input ? SystemColors.Window : SystemColors.Control).ToArgb();
        }
        public string Setting_GetSkin() { return "System #" + (SystemColors.Control.ToArgb() & 0xFFFFFF).ToString("X6"); }
        public bool Setting_IsWindowBordersSkinned() { return false; }
        /// <summary>
        /// Always null here, whereas MusicBee returns the Last.fm user set in its preferences.
        /// </summary>
        public string Setting_GetLastFmUserId() { return null; }
        public string Setting_GetFileConvertCommandLine(string codec, string quality) { return null; }
        // It holds no setting by id.
        public bool Setting_GetValue(string settingId, out object value) { value = null; return false; }

        // Number when every value the library holds for the field reads as one (as its queries compare them).
        public string Setting_GetDataType(string field)
        {
            lock (_gate)
            {
                var values = _library.Values.Select(t => TagValue(t, field)).Where(v => v != "").ToList();
                return values.Count > 0 && values.All(v => double.TryParse(v, out double _)) ? "Number" : "String";
            }
        }

        // The system proxy, as this machine would take it for the web.
        public string Setting_GetWebProxy()
        {
            var probe = new Uri("http://getmusicbee.com/");
            IWebProxy proxy = WebRequest.GetSystemWebProxy();
            return proxy.IsBypassed(probe) ? null : proxy.GetProxy(probe).Authority;
        }

        public IntPtr MB_GetWindowHandle() { return WindowHandle; }
        public event Action PanelsRefreshRequested;
        public void MB_RefreshPanels() { PanelsRefreshRequested?.Invoke(); }

        // ---- outputs: the sound device, plus the rendering devices of output plugins ----

        public const string DefaultOutput = "Default Sound Device";
        private string _output = DefaultOutput, _routed;
        private LoadedPlugin _renderer;
        private int _stream;

        private static object Call(LoadedPlugin plugin, string method, params object[] args)
        {
            return plugin.Instance.GetType().GetMethod(method)?.Invoke(plugin.Instance, args);
        }

        private static string[] RenderingDevices(LoadedPlugin plugin) { return Call(plugin, "GetRenderingDevices") as string[] ?? new string[0]; }

        public bool Player_GetOutputDevices(out string[] deviceNames, out string activeDeviceName)
        {
            deviceNames = new[] { DefaultOutput }.Concat(Plugins.ToList().SelectMany(RenderingDevices)).ToArray();
            lock (_gate) activeDeviceName = _output;
            return true;
        }

        // A plugin's device is taken only when the plugin accepts it; the plugin that had the output is told to let go.
        public bool Player_SetOutputDevice(string name)
        {
            LoadedPlugin owner = name == DefaultOutput ? null : Plugins.ToList().FirstOrDefault(p => RenderingDevices(p).Contains(name));
            if (owner == null && name != DefaultOutput) return false;
            LoadedPlugin previous;
            lock (_gate) previous = _renderer;
            if (previous != null && previous != owner) Call(previous, "SetActiveRenderingDevice", new object[] { null });
            if (owner != null && !(bool)Call(owner, "SetActiveRenderingDevice", name)) name = DefaultOutput;
            lock (_gate)
            {
                _output = name;
                _renderer = name == DefaultOutput ? null : owner;
                _routed = null;
            }
            Console.WriteLine("output: " + name);
            RouteToRenderer();
            return name != DefaultOutput || owner == null;
        }

        /// <summary>
        /// The callback type is only printed together with the output list. None of MusicBee's
        /// callbacks, such as a settings update, is carried out.
        /// </summary>
        public void MB_SendNotification(string type)
        {
            Player_GetOutputDevices(out string[] names, out string active);
            Console.WriteLine(type + ": " + string.Join(", ", names) + " (active: " + active + ")");
        }

        // Each track that starts playing goes to the active plugin device as a new stream, on a worker thread.
        private void RouteToRenderer()
        {
            LoadedPlugin renderer;
            string url;
            int stream;
            lock (_gate)
            {
                url = Player_GetFileUrl();
                if (_state == "Stopped") _routed = null;
                renderer = _renderer;
                if (renderer == null || _state != "Playing" || url == null || url == _routed) return;
                _routed = url;
                stream = ++_stream;
            }
            System.Threading.Tasks.Task.Run(() =>
            {
                try { Console.WriteLine("PlayToDevice " + url + ": " + Call(renderer, "PlayToDevice", url, stream)); }
                catch (TargetInvocationException e) { Console.Error.WriteLine("PlayToDevice: " + e.InnerException); }
            });
        }

        public int CreateDockablePanel(LoadedPlugin plugin, Control panel)
        {
            try { return Call(plugin, "OnDockablePanelCreated", panel) as int? ?? 0; }
            catch (TargetInvocationException e) { Console.Error.WriteLine(plugin.Name + " panel: " + e.InnerException); return 0; }
        }

        public void MB_SetBackgroundTaskMessage(string message)
        {
            BackgroundMessage = message;
            Console.WriteLine("background task: " + message);
        }

        // Device sync: the library file held for that name; each step and its outcome show in the status line.
        public string Sync_FileStart(string filename) { return SyncStep("copying", filename); }
        public string Sync_FileDeleteStart(string filename) { return SyncStep("deleting", filename); }
        public void Sync_FileEnd(string filename, bool success, string errorMessage) { SyncStep(success ? "copied" : "copy failed: " + errorMessage, filename); }
        public void Sync_FileDeleteEnd(string filename, bool success, string errorMessage) { SyncStep(success ? "deleted" : "delete failed: " + errorMessage, filename); }

        private string SyncStep(string step, string filename)
        {
            string file = Find(filename)?.Url;
            MB_SetBackgroundTaskMessage("Sync " + Path.GetFileName(filename) + ": " + (file == null ? "not in the library" : step));
            return file;
        }

        public ToolStripItem MB_AddMenuItem(string menuPath, string hotkeyDescription, EventHandler onClick)
        {
            var item = new ToolStripMenuItem(menuPath.Substring(menuPath.LastIndexOf('/') + 1));
            item.Click += onClick;
            lock (_gate) MenuItems.Add(new KeyValuePair<string, ToolStripMenuItem>(menuPath, item));
            MenuItemAdded?.Invoke(menuPath);
            return item;
        }
    }
}
