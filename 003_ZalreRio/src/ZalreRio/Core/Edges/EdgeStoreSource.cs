/*
 * Reads a track's head and tail edge data back out of a SQLite statistics store and reshapes it
 * into the row a companion-file parser would deliver. Each reader takes the single lock, opens a
 * read transaction, and reads the generation and the selected version. It then queries the value
 * and edge tables at that version, and EndRead closes the transaction. ReadFold gathers a track's
 * rows into a Fold of two Edge windows, each filled from a packed blob or from native columns.
 * ToCompanionRow then rounds everything to the places in Dp. Only Open builds a source, and after
 * Dispose the readers return null or Unreadable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ZalreRio.Core.Store;

namespace ZalreRio.Core.Edges
{
    // The edge store's consumer: reads edge values back out of the statistics store for a track.
    // Every read runs inside its own read transaction, under one lock. The handshake is owned
    // by the source and disposed with it.
    internal sealed class EdgeStoreSource : IDisposable
    {
        private static readonly Logger _logger = HubLogger.GetLogger("AutoQ");

        // The selection pointer: the edge set the hub displays.
        internal const string SelectedVersionKey = "edges.selectedVersion";

        private const string ProducerKey = "edges";

        /// <summary>
        /// Column order is load-bearing: ReadFold and ReadDefaultRow read by position, e.g. 0 kind,
        /// 1 status, 2/3 start and end, 4 key_name, 10 bpm, 17 silence_ms, 20 transition_ms, 21-23
        /// divergence, 24 centroid, 25 dissonance, 26 hpcp, 27 arrays; inserting a column shifts
        /// every later index.
        /// </summary>
        private const string EdgeColumns = "kind, status, start_ms, end_ms, key_name, key_scale, key_code, key_strength," +
                                           " key_agreement, key_votes, bpm, bpm_beats, bpm_regularity, start_lufs, end_lufs," +
                                           " mean_lufs, fade_ms, silence_ms, silence_source, crest_db, transition_ms," +
                                           " div_loudness, div_texture, div_harmony, centroid, dissonance, hpcp, arrays";

        // Magic of the packed edge blob: "EDG" plus layout version 1, followed by a status
        // byte, fourteen little-endian floats and the feature arrays.
        private static readonly byte[] EdgeMagic = { (byte)'E', (byte)'D', (byte)'G', 0x01 };

        /// <summary>
        /// Owned for the source's lifetime; its Connection.Handle is the raw SQLite handle every
        /// reader and helper works on.
        /// </summary>
        private readonly StoreHandshakeResult _handshake;
        /// <summary>
        /// Written only under _gate; every reader checks it first, so nothing touches a released
        /// connection.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Serializes all reads and Dispose on the one connection, so one call's BEGIN can never
        /// interleave with another call's COMMIT.
        /// </summary>
        private readonly object _gate = new object();

        /// <summary>
        /// Private: only Open constructs a source, and only after the handshake is Ready with a
        /// connection.
        /// </summary>
        private EdgeStoreSource(StoreHandshakeResult handshake)
        {
            _handshake = handshake;
        }

        internal string Path { get { return _handshake.Path; } }

        /// <summary>
        /// The optional handshake function replaces StoreHandshake.Open for the caller that passes
        /// one; the result is a source or null, never an exception.
        /// </summary>
        internal static EdgeStoreSource Open(string storePath,
            Func<string, StoreHandshakeResult> handshake = null)
        {
            StoreHandshakeResult hs = null;
            try
            {
                hs = handshake != null ? handshake(storePath) : StoreHandshake.Open(storePath);
                if (hs == null || hs.State != StoreState.Ready || hs.Connection == null)
                {
                    _logger.Debug("Edge store source: {State} at {Path} - not opened", (object)(hs?.State), storePath);
                    // Ownership of the handshake passes to the source only on success, so a
                    // not-ready handshake is disposed here.
                    if (hs != null) hs.Dispose();
                    return null;
                }
                return new EdgeStoreSource(hs);
            }
            catch (Exception ex)
            {
                _logger.Debug("Edge store source: open failed at {Path} ({Err})", storePath, ex.Message);
                // A failing Dispose is swallowed so the open still ends in null rather than
                // throwing.
                try { if (hs != null) hs.Dispose(); } catch { }
                return null;
            }
        }

        // The generation and the selection pointer in one consistent cut.
        // Null = no snapshot this time.
        internal EdgeStoreSnapshot ReadSnapshot()
        {
            lock (_gate)
            {
                if (_disposed) return null;
                var db = _handshake.Connection.Handle;
                var inTx = false;
                try
                {
                    // Both reads sit inside one transaction, so the generation and the selection
                    // pointer come from the same state of the store.
                    Exec(db, "BEGIN;");
                    // Set only after BEGIN succeeds, so the finally block never commits a
                    // transaction that was never opened.
                    inTx = true;
                    return new EdgeStoreSnapshot
                    {
                        Generation = MoodStoreSource.ReadGeneration(db),
                        SelectedVersion = ReadMetaText(db, SelectedVersionKey)
                    };
                }
                catch (Exception ex)
                {
                    _logger.Debug("Edge store snapshot: no reading this time ({Err})", ex.Message);
                    // Any failure yields null; the finally block still ends the read transaction
                    // when one was opened.
                    return null;
                }
                finally { if (inTx) EndRead(db); }
            }
        }

        // The track count for the header: 0 when the selection is unset, null on an
        // unreadable store. Entity rows do not count.
        internal int? CountAtSelectedVersion()
        {
            lock (_gate)
            {
                if (_disposed) return null;
                var db = _handshake.Connection.Handle;
                var inTx = false;
                try
                {
                    Exec(db, "BEGIN;");
                    inTx = true;
                    var version = ReadMetaText(db, SelectedVersionKey);
                    // An unset pointer gives 0, not null, so a caller can tell "nothing selected"
                    // apart from an unreadable store.
                    if (version == null) return 0;
                    // Counts each content_hash once although a track has several value rows; only
                    // edges.status rows are counted, the same row ReadFold requires before it
                    // reports a track, and hashes starting with "entity:" are left out.
                    var n = ScalarLong(db,
                        "SELECT count(DISTINCT content_hash) FROM value " +
                        "WHERE segment_id = 0 AND producer_key = 'edges' AND producer_version = " + Lit(version) +
                        " AND field = 'edges.status' AND content_hash NOT LIKE 'entity:%';");
                    // A NULL scalar or an empty result becomes 0.
                    return (int)(n ?? 0);
                }
                catch (Exception ex)
                {
                    _logger.Debug("Edge store count: no reading this time ({Err})", ex.Message);
                    return null;
                }
                finally { if (inTx) EndRead(db); }
            }
        }

        // The track keys that have an edge row at the selected version, compared
        // case-insensitively. Null = no reading.
        internal HashSet<string> KeysAtSelectedVersion(out EdgeStoreSnapshot snapshot)
        {
            // Cleared up front so every early exit leaves the out value defined.
            snapshot = null;
            lock (_gate)
            {
                if (_disposed) return null;
                var db = _handshake.Connection.Handle;
                var inTx = false;
                try
                {
                    Exec(db, "BEGIN;");
                    inTx = true;
                    snapshot = new EdgeStoreSnapshot
                    {
                        Generation = MoodStoreSource.ReadGeneration(db),
                        SelectedVersion = ReadMetaText(db, SelectedVersionKey)
                    };
                    // OrdinalIgnoreCase lets a caller test "AB12" and "ab12" as the same key.
                    var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // With no selection the result is an empty set, not null, and the snapshot is
                    // still handed back.
                    if (snapshot.SelectedVersion == null) return keys;
                    int rc;
                    IntPtr st;
                    rc = SqliteNative.sqlite3_prepare_v2(db,
                        SqliteNative.Z("SELECT DISTINCT content_hash FROM value " +
                                       "WHERE segment_id = 0 AND producer_key = 'edges' AND producer_version = " + Lit(snapshot.SelectedVersion) +
                                       " AND field = 'edges.status' AND content_hash NOT LIKE 'entity:%';"),
                        -1, out st, IntPtr.Zero);
                    Check(db, rc);
                    try
                    {
                        while ((rc = SqliteNative.sqlite3_step(st)) == SqliteNative.ROW)
                        {
                            var sha = Text(st, 0);
                            // Null or empty hashes are skipped rather than added.
                            if (!string.IsNullOrEmpty(sha)) keys.Add(sha);
                        }
                        // The loop stops on any code other than ROW; DONE is the normal end,
                        // anything else makes Check throw with SQLite's message.
                        if (rc != SqliteNative.DONE) Check(db, rc);
                    }
                    finally { SqliteNative.sqlite3_finalize(st); }
                    return keys;
                }
                catch (Exception ex)
                {
                    _logger.Debug("Edge store keys: no reading this time ({Err})", ex.Message);
                    // Reset so a caller never receives a snapshot paired with a null key set.
                    snapshot = null;
                    return null;
                }
                finally { if (inTx) EndRead(db); }
            }
        }

        // One track, as the companion-file parser would have delivered it. NoSelection and
        // NoRow mean the store says nothing about this track; Malformed means its texture
        // arrays hold a missing value.
        internal EdgeStoreLookup TryGet(string sha, out EdgeStoreTrack track, out EdgeStoreSnapshot snapshot)
        {
            track = null;
            snapshot = null;
            // Checked before the lock: input that is not hex returns NoRow without touching the
            // store, leaving the snapshot null.
            if (!IsSha(sha)) return EdgeStoreLookup.NoRow;
            lock (_gate)
            {
                if (_disposed) return EdgeStoreLookup.Unreadable;
                var db = _handshake.Connection.Handle;
                var inTx = false;
                try
                {
                    Exec(db, "BEGIN;");
                    inTx = true;
                    snapshot = new EdgeStoreSnapshot
                    {
                        Generation = MoodStoreSource.ReadGeneration(db),
                        SelectedVersion = ReadMetaText(db, SelectedVersionKey)
                    };
                    if (snapshot.SelectedVersion == null) return EdgeStoreLookup.NoSelection;
                    // The hash is lowercased before querying, so only rows stored under lowercase
                    // hashes match; "AB12" is looked up as "ab12".
                    var fold = ReadFold(db, sha.ToLowerInvariant(), snapshot.SelectedVersion);
                    if (fold == null) return EdgeStoreLookup.NoRow;
                    bool malformed;
                    var row = ToCompanionRow(fold, out malformed);
                    if (malformed)
                    {
                        // The companion parser drops a whole line whose texture array has
                        // a missing value; the same is done here.
                        _logger.Debug("Edge store: {Sha} has a texture array with a missing value - dropped, as the companion parser drops it", sha);
                        return EdgeStoreLookup.Malformed;
                    }
                    // The exact float32 HPCP of each window travels beside the rounded row; it is
                    // null for a window that had no usable HPCP data.
                    track = new EdgeStoreTrack { Row = row, HeadHpcp36 = fold.Head.Hpcp36, TailHpcp36 = fold.Tail.Hpcp36 };
                    return EdgeStoreLookup.Found;
                }
                catch (Exception ex)
                {
                    _logger.Debug("Edge store lookup {Sha}: no reading this time ({Err})", sha, ex.Message);
                    track = null;
                    // The snapshot is not cleared here, so after a failure past the snapshot read
                    // it still holds the values read before the error.
                    return EdgeStoreLookup.Unreadable;
                }
                finally { if (inTx) EndRead(db); }
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // A second Dispose returns at once; taking the lock first lets a read in progress
                // finish before the handshake is released.
                if (_disposed) return;
                _disposed = true;
                _handshake.Dispose();
            }
        }

        // --- the fold ---------------------------------------------------------------
        // Reassemble one track's edge line from its rows: the status and durationMs, the
        // head/tail divergence blob, and each head and tail edge row (packed blob, else the
        // default columns). Null = no status row at that version.

        private static Fold ReadFold(IntPtr db, string sha, string version)
        {
            // The first query reads every value row for the track at this version; only the
            // status, duration and head/tail fields are used, and later rows of the same field
            // replace earlier ones.
            string status = null;
            double? duration = null;
            byte[] headTail = null;
            bool hasSha = false;
            int rc;
            IntPtr st;
            rc = SqliteNative.sqlite3_prepare_v2(db,
                SqliteNative.Z("SELECT field, num, txt, vec FROM value " +
                               "WHERE content_hash = " + Lit(sha) + " AND segment_id = 0 AND producer_key = 'edges'" +
                               " AND producer_version = " + Lit(version) + ";"),
                -1, out st, IntPtr.Zero);
            Check(db, rc);
            try
            {
                while ((rc = SqliteNative.sqlite3_step(st)) == SqliteNative.ROW)
                {
                    var field = Text(st, 0);
                    // Only the status row marks the track as present; duration and head/tail rows
                    // alone do not.
                    if (field == "edges.status") { hasSha = true; status = Text(st, 2); }
                    else if (field == "edges.durationMs") duration = Real(st, 1);
                    else if (field == "edges.headTail") headTail = Blob(st, 3);
                }
                if (rc != SqliteNative.DONE) Check(db, rc);
            }
            finally { SqliteNative.sqlite3_finalize(st); }
            // Without a status row the caller reports NoRow.
            if (!hasSha || status == null) return null;

            // A missing duration becomes 0.
            var fold = new Fold { DurationMs = (int)(duration ?? 0) };
            // Used only at exactly 12 bytes, three floats for loudness, texture and harmony; any
            // other length leaves HeadTail null, so the row gets no top-level divergence.
            if (headTail != null && headTail.Length == 12)
            {
                var f = F32s(headTail);
                fold.HeadTail = new Div { Loudness = Opt(f[0]), Texture = Opt(f[1]), Harmony = Opt(f[2]) };
            }
            if (status == "unavailable")
            {
                // No edge rows at all: the windows' boundaries are the two halves of the track.
                fold.Head.Status = fold.Tail.Status = "unavailable";
                // Opt turns NaN members into null. The midpoint rounds to even: a DurationMs of
                // 185001 gives 92500.5, which becomes 92500, so the head ends and the tail starts
                // there.
                fold.Head.EndMs = fold.Tail.StartMs = (int)Math.Round(fold.DurationMs / 2.0);
                fold.Tail.EndMs = fold.DurationMs;
                // Returns before the edge table is queried, so both windows keep only status and
                // bounds.
                return fold;
            }

            rc = SqliteNative.sqlite3_prepare_v2(db,
                SqliteNative.Z("SELECT " + EdgeColumns + " FROM edge WHERE content_hash = " + Lit(sha) +
                               " AND producer_version = " + Lit(version) + ";"),
                -1, out st, IntPtr.Zero);
            Check(db, rc);
            try
            {
                // The edge query is unordered; a kind other than head or tail is skipped, and a
                // second row of the same kind overwrites the first.
                while ((rc = SqliteNative.sqlite3_step(st)) == SqliteNative.ROW)
                {
                    var kind = Text(st, 0);
                    var window = kind == "head" ? fold.Head : kind == "tail" ? fold.Tail : null;
                    if (window == null) continue;
                    window.StartMs = (int)SqliteNative.sqlite3_column_int64(st, 2);
                    window.EndMs = (int)SqliteNative.sqlite3_column_int64(st, 3);
                    // A non-NULL arrays blob means the packed layout; otherwise the window is
                    // built from the native columns.
                    var arrays = Blob(st, 27);
                    if (arrays != null) UnpackEdge(arrays, window);
                    else ReadDefaultRow(st, window);
                    // Runs after either reader, so the status column decides the window's status,
                    // with NULL meaning "ok".
                    window.Status = Text(st, 1) ?? "ok";
                }
                if (rc != SqliteNative.DONE) Check(db, rc);
            }
            finally { SqliteNative.sqlite3_finalize(st); }
            return fold;
        }

        // A default row's numeric columns are native SQLite values. NULL is "absent".
        private static void ReadDefaultRow(IntPtr st, Edge row)
        {
            var s = new Summary();
            // Default rows carry no MFCC or spectral arrays, so these stay NaN; HasTexture then
            // finds nothing and the window gets no texture.
            for (int i = 0; i < 13; i++) { s.MfccMean[i] = double.NaN; s.MfccSpread[i] = double.NaN; }
            for (int i = 0; i < 11; i++) { s.SpectralMean[i] = double.NaN; s.SpectralSpread[i] = double.NaN; }
            // Centroid and dissonance are parked in spectral-mean slots 0 and 5, where ToWindow
            // reads them back.
            s.SpectralMean[0] = Real(st, 24) ?? double.NaN;
            s.SpectralMean[5] = Real(st, 25) ?? double.NaN;
            var hpcpBlob = Blob(st, 26);
            // Taken only at exactly 144 bytes (36 floats); any other size leaves the HPCP as NaN
            // and Hpcp36 null.
            if (hpcpBlob != null && hpcpBlob.Length == 36 * 4)
            {
                var f = F32s(hpcpBlob);
                for (int i = 0; i < 36; i++) s.Hpcp[i] = f[i];
                row.Hpcp36 = f;
            }
            else
            {
                for (int i = 0; i < 36; i++) s.Hpcp[i] = double.NaN;
            }
            // A non-NULL key_name alone marks the key as present; missing companion key columns
            // fall back to an empty string or 0.
            if (!IsNull(st, 4))
            {
                s.HasKey = true;
                s.KeyName = Text(st, 4) ?? "";
                s.KeyScale = Text(st, 5) ?? "";
                s.KeyCode = Text(st, 6) ?? "";
                s.KeyStrength = Real(st, 7) ?? 0;
                s.KeyAgreement = (int)(Int(st, 8) ?? 0);
                s.KeyVotes = (int)(Int(st, 9) ?? 0);
            }
            row.Whole = s;
            var bpm = Real(st, 10);
            // A NULL bpm leaves the whole BPM group absent.
            if (bpm.HasValue) { row.HasBpm = true; row.BpmValue = bpm.Value; row.BpmBeats = (int)(Int(st, 11) ?? 0); row.BpmRegularity = Real(st, 12) ?? 0; }
            var silence = Int(st, 17);
            // silence_ms decides whether the loudness group exists; within it the LUFS and fade
            // columns may each still be NULL, and the source defaults to "ebu".
            if (silence.HasValue) { row.HasLoudness = true; row.StartLufs = Real(st, 13); row.EndLufs = Real(st, 14); row.MeanLufs = Real(st, 15); row.FadeMs = Int(st, 16); row.SilenceMs = silence.Value; row.SilenceSource = Text(st, 18) ?? "ebu"; }
            var trans = Int(st, 20);
            // transition_ms decides whether the RMS group exists; crest may still be NULL.
            if (trans.HasValue) { row.HasRms = true; row.CrestDb = Real(st, 19); row.TransitionMs = (int)trans.Value; }
            // Built when any of the three divergence columns is set; missing members stay null and
            // are later written as 0.0.
            if (!IsNull(st, 21) || !IsNull(st, 22) || !IsNull(st, 23))
                row.Divergence = new Div { Loudness = Real(st, 21), Texture = Real(st, 22), Harmony = Real(st, 23) };
        }

        // The producer's fixed little-endian blob layout.
        private static void UnpackEdge(byte[] blob, Edge row)
        {
            // BinaryReader reads little-endian; a blob that ends early throws
            // EndOfStreamException, which TryGet turns into Unreadable.
            var r = new BinaryReader(new MemoryStream(blob));
            var magic = r.ReadBytes(4);
            // A blob shorter than four bytes or with any mismatching byte throws; a zero-length
            // blob from Blob fails here too.
            for (int i = 0; i < 4; i++)
                if (magic.Length < 4 || magic[i] != EdgeMagic[i]) throw new InvalidDataException("edge-row: unknown blob layout");
            const byte RowStatusShortContext = 2;
            // Status byte 2 means short context; any other value is taken as "ok".
            row.Status = r.ReadByte() == RowStatusShortContext ? "short-context" : "ok";
            var v = new float[14];
            // Fixed float order: 0-2 BPM value, beats, regularity; 3-5 start, end and mean LUFS; 6
            // fade; 7 silence; 8 silence source; 9-10 crest and transition; 11-13 divergence. NaN
            // marks an absent value.
            for (int i = 0; i < 14; i++) v[i] = r.ReadSingle();
            var bpm = Opt(v[0]);
            if (bpm.HasValue) { row.HasBpm = true; row.BpmValue = bpm; row.BpmBeats = (int)(Opt(v[1]) ?? 0); row.BpmRegularity = Opt(v[2]) ?? 0; }
            // The silence float acts as the presence flag for the whole loudness group.
            if (!float.IsNaN(v[7]))
            {
                row.HasLoudness = true;
                row.StartLufs = Opt(v[3]); row.EndLufs = Opt(v[4]); row.MeanLufs = Opt(v[5]);
                var fade = Opt(v[6]);
                row.FadeMs = fade.HasValue ? (int?)Math.Round(fade.Value) : null;
                row.SilenceMs = (int)Math.Round(v[7]);
                // A source float of 0.5 or more reads as "pcm", anything lower as "ebu".
                row.SilenceSource = v[8] >= 0.5f ? "pcm" : "ebu";
            }
            // The transition float is the presence flag for the RMS group.
            if (!float.IsNaN(v[10]))
            {
                row.HasRms = true;
                row.CrestDb = Opt(v[9]);
                row.TransitionMs = (int)Math.Round(v[10]);
            }
            if (!float.IsNaN(v[11]) || !float.IsNaN(v[12]) || !float.IsNaN(v[13]))
                row.Divergence = new Div { Loudness = Opt(v[11]), Texture = Opt(v[12]), Harmony = Opt(v[13]) };
            // Three length-prefixed sections are skipped unread: two of n 2-byte elements, then
            // one count n followed by two runs of n 4-byte elements.
            var n = r.ReadUInt16();
            r.ReadBytes(n * 2);
            n = r.ReadUInt16();
            r.ReadBytes(n * 2);
            n = r.ReadUInt16();
            r.ReadBytes(n * 4);
            r.ReadBytes(n * 4);
            var s = new Summary();
            var hpcp = new float[36];
            // HPCP is kept twice: widened into the summary for rounding, and as the exact float32
            // values in Hpcp36.
            for (int i = 0; i < 36; i++) { hpcp[i] = r.ReadSingle(); s.Hpcp[i] = hpcp[i]; }
            for (int i = 0; i < 13; i++) s.MfccMean[i] = r.ReadSingle();
            for (int i = 0; i < 13; i++) s.MfccSpread[i] = r.ReadSingle();
            for (int i = 0; i < 11; i++) s.SpectralMean[i] = r.ReadSingle();
            for (int i = 0; i < 11; i++) s.SpectralSpread[i] = r.ReadSingle();
            // Only a flag byte of 1 carries a key; any other value reads no key bytes and leaves
            // HasKey false.
            if (r.ReadByte() == 1)
            {
                s.HasKey = true;
                s.KeyName = ReadStr(r);
                s.KeyScale = ReadStr(r);
                s.KeyCode = ReadStr(r);
                s.KeyStrength = r.ReadSingle();
                // Agreement and votes are single bytes, so each lies in 0 to 255.
                s.KeyAgreement = r.ReadByte();
                s.KeyVotes = r.ReadByte();
            }
            row.Whole = s;
            row.Hpcp36 = hpcp;
        }

        // Display values, not raw producer floats: each field is rounded at the places
        // named in Dp, as the companion parser stores them.
        private static EdgeRow ToCompanionRow(Fold r, out bool malformed)
        {
            // The flag is passed by reference through both windows, so a missing value in either
            // window marks the whole row.
            malformed = false;
            var row = new EdgeRow { DurationMs = r.DurationMs };
            row.Head = ToWindow(r.Head, ref malformed);
            row.Tail = ToWindow(r.Tail, ref malformed);
            // The divergence is shown only when both edge rows are folded.
            if (Folded(r.Head) && Folded(r.Tail) && r.HeadTail != null)
                row.Divergence = ToDivergence(r.HeadTail);
            return row;
        }

        /// <summary>
        /// Only "ok" and "short-context" count as folded; every other status keeps just status and
        /// bounds.
        /// </summary>
        private static bool Folded(Edge e) { return e.Status == "ok" || e.Status == "short-context"; }

        private static EdgeWindow ToWindow(Edge e, ref bool malformed)
        {
            bool ok = Folded(e);
            // Status and bounds are copied for every window, folded or not; the feature groups
            // below require a folded window.
            var w = new EdgeWindow { Status = EdgeRowParser.ParseStatus(e.Status), StartMs = e.StartMs, EndMs = e.EndMs };
            if (ok && e.Whole != null && e.Whole.HasKey)
                w.Key = new EdgeKey { Name = e.Whole.KeyName, Code = e.Whole.KeyCode, Scale = e.Whole.KeyScale, Strength = Written(e.Whole.KeyStrength, Dp.KeyStrength), Agreement = e.Whole.KeyAgreement, VotesPresent = e.Whole.KeyVotes };
            if (ok && e.HasBpm)
                w.Bpm = new EdgeBpm { Value = Written(e.BpmValue ?? double.NaN, Dp.BpmValue), Beats = e.BpmBeats, Regularity = Written(e.BpmRegularity, Dp.BpmRegularity) };
            if (ok && e.HasLoudness)
                w.Loudness = new EdgeLoudness { StartLufs = WrittenOrNull(e.StartLufs, Dp.Lufs), EndLufs = WrittenOrNull(e.EndLufs, Dp.Lufs), MeanLufs = WrittenOrNull(e.MeanLufs, Dp.Lufs), FadeMs = e.FadeMs, SilenceMs = e.SilenceMs, SilenceSource = e.SilenceSource };
            if (ok && e.HasRms)
                w.Rms = new EdgeRms { CrestDb = WrittenOrZero(e.CrestDb, Dp.CrestDb), TransitionMs = e.TransitionMs };
            if (ok && e.Whole != null && HasTexture(e.Whole))
            {
                var tex = new EdgeTexture
                {
                    MfccMean = WrittenArray(e.Whole.MfccMean, Dp.Mfcc),
                    MfccSpread = WrittenArray(e.Whole.MfccSpread, Dp.Mfcc),
                    SpectralMean = WrittenArray(e.Whole.SpectralMean, Dp.Spectral),
                    SpectralSpread = WrittenArray(e.Whole.SpectralSpread, Dp.Spectral)
                };
                // Only the mean arrays decide malformedness: one NaN in SpectralMean nulls that
                // array and flags the row, while a null spread array is kept as it is.
                if (tex.MfccMean == null || tex.SpectralMean == null) malformed = true;
                w.Texture = tex;
            }
            if (ok && e.Divergence != null)
                w.Divergence = ToDivergence(e.Divergence);
            bool scalars = ok && e.Whole != null;
            // Read from spectral slots 0 and 5 and rounded to four places, e.g. 1234.56789 becomes
            // 1234.5679; NaN gives null.
            w.Centroid = scalars ? WrittenOrNull(e.Whole.SpectralMean[0], Dp.Centroid) : null;
            w.Dissonance = scalars ? WrittenOrNull(e.Whole.SpectralMean[5], Dp.Dissonance) : null;
            return w;
        }

        // An absent divergence member is written as 0.0.
        private static EdgeDivergence ToDivergence(Div d)
        {
            return new EdgeDivergence
            {
                Loudness = WrittenOrZero(d.Loudness, Dp.Divergence),
                Texture = WrittenOrZero(d.Texture, Dp.Divergence),
                Harmony = WrittenOrZero(d.Harmony, Dp.Divergence)
            };
        }

        // Texture is present when any MFCC mean value is present.
        private static bool HasTexture(Summary s)
        {
            foreach (var v in s.MfccMean) if (!double.IsNaN(v)) return true;
            return false;
        }

        // --- rounding -----------------------------------------------------------------
        // Rounds to dp places, then through decimal; magnitudes beyond decimal's safe range
        // are clamped to +/-7.9e28.
        internal static double Rounded(double v, int dp)
        {
            // Both roundings go to even at midpoints. The decimal text round trip gives the double
            // nearest the rounded decimal, e.g. 0.30000000000000004 at two places becomes 0.3.
            // Callers pass only finite values, since a NaN would reach the decimal cast.
            var r = Math.Round(v, dp);
            // The decimal cast cannot hold magnitudes near 7.9e28, so larger values are clamped
            // first; 1e30 comes back as 7.9e28.
            return double.Parse(r > 7.9e28 || r < -7.9e28
                    ? ((decimal)Math.Sign(r) * 79000000000000000000000000000m).ToString(CultureInfo.InvariantCulture)
                    : decimal.Round((decimal)r, dp).ToString(CultureInfo.InvariantCulture),
                NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

        // NaN and Infinity measure nothing and are written as 0.0.
        private static double Written(double v, int dp)
        {
            return Finite(v) ? Rounded(v, dp) : 0.0;
        }

        /// <summary>
        /// These helpers split absent or non-finite input into two outcomes: the OrZero form writes
        /// 0.0, and the OrNull forms keep null so the field stays empty.
        /// </summary>
        private static double WrittenOrZero(double? v, int dp) { return v.HasValue && Finite(v.Value) ? Rounded(v.Value, dp) : 0.0; }
        private static double? WrittenOrNull(double v, int dp) { return Finite(v) ? Rounded(v, dp) : (double?)null; }
        private static double? WrittenOrNull(double? v, int dp) { return v.HasValue && Finite(v.Value) ? Rounded(v.Value, dp) : (double?)null; }

        // The whole array rounded, or null when any member is missing.
        private static double[] WrittenArray(double[] v, int dp)
        {
            var r = new double[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                // The first non-finite member nulls the whole array, e.g. [1.23, NaN] gives null,
                // not a partial array.
                if (!Finite(v[i])) return null;
                r[i] = Rounded(v[i], dp);
            }
            return r;
        }

        private static bool IsSha(string s)
        {
            // Accepts 1 to 128 hex digits in either case; the length is not fixed to any one hash
            // size.
            if (string.IsNullOrEmpty(s) || s.Length > 128) return false;
            foreach (var ch in s)
                if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F'))) return false;
            return true;
        }

        // --- sqlite helpers ---------------------------------------------------------

        private static string Lit(string s) { return "'" + s.Replace("'", "''") + "'"; }

        // A meta value read as text. Null = the slot is absent or not text.
        private static string ReadMetaText(IntPtr db, string key)
        {
            int rc;
            IntPtr st;
            // Reads only the first matching row; a value stored as an integer reads as null, which
            // callers treat as no selection.
            rc = SqliteNative.sqlite3_prepare_v2(db,
                SqliteNative.Z("SELECT value FROM store_meta WHERE key = " + Lit(key) + ";"), -1, out st, IntPtr.Zero);
            Check(db, rc);
            try
            {
                rc = SqliteNative.sqlite3_step(st);
                if (rc == SqliteNative.DONE) return null;
                if (rc != SqliteNative.ROW) Check(db, rc);
                return SqliteNative.sqlite3_column_type(st, 0) == SqliteNative.TEXT ? Text(st, 0) : null;
            }
            finally { SqliteNative.sqlite3_finalize(st); }
        }

        private static long? ScalarLong(IntPtr db, string sql)
        {
            int rc;
            IntPtr st;
            rc = SqliteNative.sqlite3_prepare_v2(db, SqliteNative.Z(sql), -1, out st, IntPtr.Zero);
            Check(db, rc);
            try
            {
                rc = SqliteNative.sqlite3_step(st);
                if (rc == SqliteNative.DONE) return null;
                if (rc != SqliteNative.ROW) Check(db, rc);
                // Null both when the query returns no row and when its single value is NULL.
                return IsNull(st, 0) ? (long?)null : SqliteNative.sqlite3_column_int64(st, 0);
            }
            finally { SqliteNative.sqlite3_finalize(st); }
        }

        // The read transaction's close leg. A leg that cannot commit is rolled back so no
        // half-open BEGIN survives on the connection.
        private static void EndRead(IntPtr db)
        {
            try { Exec(db, "COMMIT;"); }
            catch { try { Exec(db, "ROLLBACK;"); } catch { /* the next BEGIN re-snapshots */ } }
        }

        private static void Exec(IntPtr db, string sql)
        {
            int rc;
            IntPtr st;
            rc = SqliteNative.sqlite3_prepare_v2(db, SqliteNative.Z(sql), -1, out st, IntPtr.Zero);
            Check(db, rc);
            try
            {
                // Steps past any result rows and discards them, so a statement that returns rows
                // still runs to completion.
                do { rc = SqliteNative.sqlite3_step(st); } while (rc == SqliteNative.ROW);
                if (rc != SqliteNative.DONE) Check(db, rc);
            }
            finally { SqliteNative.sqlite3_finalize(st); }
        }

        private static void Check(IntPtr db, int rc)
        {
            // ROW and DONE pass as well as OK, so this can follow both prepare and step calls; the
            // thrown message carries SQLite's own error text and code.
            if (rc == SqliteNative.OK || rc == SqliteNative.ROW || rc == SqliteNative.DONE) return;
            throw new InvalidOperationException(SqliteNative.Utf8(SqliteNative.sqlite3_errmsg(db)) + string.Format(" (sqlite code {0})", rc));
        }

        private static bool IsNull(IntPtr st, int c) { return SqliteNative.sqlite3_column_type(st, c) == SqliteNative.NULL; }
        /// <summary>
        /// Each typed reader checks for NULL first, so a NULL column gives null instead of an empty
        /// string or zero.
        /// </summary>
        private static string Text(IntPtr st, int c) { return IsNull(st, c) ? null : SqliteNative.Utf8(SqliteNative.sqlite3_column_text(st, c)); }
        private static double? Real(IntPtr st, int c) { return IsNull(st, c) ? (double?)null : SqliteNative.sqlite3_column_double(st, c); }
        /// <summary>
        /// The 64-bit column value is truncated to int.
        /// </summary>
        private static int? Int(IntPtr st, int c) { return IsNull(st, c) ? (int?)null : (int)SqliteNative.sqlite3_column_int64(st, c); }

        private static byte[] Blob(IntPtr st, int c)
        {
            if (IsNull(st, c)) return null;
            // The bytes are copied out because SQLite's blob pointer stays valid only until the
            // statement steps again or is finalized.
            var p = SqliteNative.sqlite3_column_blob(st, c);
            var n = SqliteNative.sqlite3_column_bytes(st, c);
            var bytes = new byte[n];
            // A zero-length blob gives an empty array, not null, so callers still take the blob
            // branch.
            if (n > 0) System.Runtime.InteropServices.Marshal.Copy(p, bytes, 0, n);
            return bytes;
        }

        private static string ReadStr(BinaryReader r)
        {
            // A one-byte length prefix caps each string at 255 ASCII characters.
            var len = r.ReadByte();
            return System.Text.Encoding.ASCII.GetString(r.ReadBytes(len));
        }

        /// <summary>
        /// NaN becomes null; any other float, infinities included, is widened to double.
        /// </summary>
        private static double? Opt(float f) { return float.IsNaN(f) ? (double?)null : f; }

        private static float[] F32s(byte[] b)
        {
            // Trailing bytes past a multiple of four are dropped; callers check the exact lengths
            // (12 and 144) before relying on the float count.
            var f = new float[b.Length / 4];
            Buffer.BlockCopy(b, 0, f, 0, f.Length * 4);
            return f;
        }

        // --- the fold's shapes --------------------------------------------------------

        private sealed class Fold
        {
            /// <summary>
            /// Head and Tail are created with the Fold and never replaced, so ReadFold fills them
            /// in place through window references.
            /// </summary>
            internal int DurationMs;
            internal Div HeadTail;
            internal readonly Edge Head = new Edge();
            internal readonly Edge Tail = new Edge();
        }

        private sealed class Edge
        {
            /// <summary>
            /// Starts as "unavailable", so a window with no edge row stays unfolded and ToWindow
            /// emits only its bounds.
            /// </summary>
            internal string Status = "unavailable";
            internal int StartMs;
            internal int EndMs;
            internal Summary Whole;
            // Exact float32 source values (the hpcp member), kept alongside the rounded
            // display values.
            internal float[] Hpcp36;
            internal double? BpmValue;
            internal int BpmBeats;
            internal double BpmRegularity;
            internal bool HasBpm;
            internal bool HasLoudness;
            internal double? StartLufs;
            internal double? EndLufs;
            internal double? MeanLufs;
            internal int? FadeMs;
            internal int SilenceMs;
            internal string SilenceSource = "ebu";
            internal bool HasRms;
            internal double? CrestDb;
            internal int TransitionMs;
            internal Div Divergence;
        }

        // One window's descriptor summary, unrounded.
        private sealed class Summary
        {
            /// <summary>
            /// Fixed sizes of 36, 13, 13, 11 and 11, read in that order from the packed blob;
            /// ReadDefaultRow and ToWindow rely on slots 0 and 5 of SpectralMean.
            /// </summary>
            internal readonly double[] Hpcp = new double[36];
            internal readonly double[] MfccMean = new double[13];
            internal readonly double[] MfccSpread = new double[13];
            internal readonly double[] SpectralMean = new double[11];
            internal readonly double[] SpectralSpread = new double[11];
            internal bool HasKey;
            internal string KeyName;
            internal string KeyScale;
            internal string KeyCode;
            internal double KeyStrength;
            internal int KeyAgreement;
            internal int KeyVotes;
        }

        private sealed class Div
        {
            /// <summary>
            /// A null member means absent; ToDivergence writes it as 0.0.
            /// </summary>
            internal double? Loudness;
            internal double? Texture;
            internal double? Harmony;
        }

        // The precision contract, one constant per consumer site.
        internal static class Dp
        {
            /// <summary>
            /// Each value is a count of decimal places for Rounded, e.g. Spectral 4 keeps
            /// 0.12345678 as 0.1235.
            /// </summary>
            internal const int KeyStrength = 2;
            internal const int BpmValue = 1;
            internal const int BpmRegularity = 2;
            internal const int Lufs = 1;
            internal const int Mfcc = 1;
            internal const int Spectral = 4;
            internal const int Centroid = 4;
            internal const int Dissonance = 4;
            internal const int CrestDb = 2;
            internal const int Divergence = 2;
        }
    }
}
