/*
 * Parses the mood sidecar, a binary file of per-track audio features, into a Catalog that maps
 * each source path to an Entry. Load reads the file's bytes and passes them to Parse, which checks
 * the magic and picks ParseV1, ParseV2 or ParseV3 by the version word. Each of those reads a fixed
 * header, a string pool (V2 and V3 only), fixed-size records, one or two float blocks and a
 * length-prefixed path table, then builds the entries through the small readers Num, ReadVector,
 * ReadSmfmVector, ReadSha and ReadSpeech. A bad header, a short file or any exception yields null
 * rather than a partial catalog. HashPath is a separate helper that does not touch the parsing
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalreRio.Core
{
    // The mood sidecar's read side: the audio-analysis extractor's precomputed output, read into one entry per
    // source path. The path comes in, this class only reads it.
    public static class MoodSidecarReader
    {
        private const uint MagicMbxs = 0x5358424D;   // "MBXS", reversed for LE
        private const uint VersionV1 = 1;
        private const uint VersionV2 = 2;
        private const uint VersionV3 = 3;
        /// <summary>
        /// Each track's 24-float chroma slot holds two 12-float vectors, HPCP in floats 0..11 and
        /// THPCP in floats 12..23, as the ReadVector calls split it.
        /// </summary>
        private const int ChromaFloats = 24;
        private const int SmfmSlots = 12;            // slot count of the two averaged-feature blocks
        private const int SmfmRealSlots = 10;        // slots that hold a real SMFM score (the rest are padding)
        /// <summary>
        /// Record sizes follow from the last field each version reads: V1 ends with a flag byte at
        /// offset 21, V2 with the SMFM flag at 84, and V3 with ChordsEntropy at 174..177.
        /// </summary>
        private const int RecBytesV1 = 22;
        private const int RecBytesV2 = 85;
        private const int RecBytesV3 = 178;
        private const int HeaderBytesV1 = 16;        // magic + version + count + floats-per-vector
        private const int HeaderBytesV2 = 20;        // adds the 12-slot block size
        private const int HeaderBytesV3 = 20;        // same as V2
        /// <summary>
        /// Any genre index at or past the end of the string pool also leaves Genre null, just as
        /// this value does.
        /// </summary>
        private const ushort NoGenre = 0xFFFF;

        // The per-track features read from the sidecar.
        public sealed class Entry
        {
            /// <summary>
            /// A nullable field is null when the stored float was NaN or when the file's version
            /// has no such field; V1 fills only RawBpm, DynamicComplexity, KeyCode and the two
            /// chroma vectors.
            /// </summary>
            public float? RawBpm;
            public float? RawBpmAlt;
            public float? RawBpmAltWeight;
            public float? DynamicComplexity;
            public int?   KeyCode;
            public int?   KeyAgreement;
            /// <summary>
            /// Not nullable, so it stays 0 for V1 files, which carry no vote count.
            /// </summary>
            public int    KeyVotesPresent;
            public float? Centroid;
            public float? Flux;
            public float? Loudness;
            public float? Dance;
            public float? Onset;
            public float? Zcr;
            public float? Rms;
            public float? Flatness;
            public float? Dissonance;
            public float? PitchSalience;
            public float? ChordsChanges;
            /// <summary>
            /// Each vector is null when its presence flag byte is zero or when any one of its slots
            /// is NaN.
            /// </summary>
            public float[] Hpcp12;
            public float[] Thpcp12;
            /// <summary>
            /// When present this holds 10 floats, the real slots of the 12-slot block.
            /// </summary>
            public float[] SmfmScores;
            public float? SmfmBpm;

            public string Genre;
            public float? SpectralSkewness;
            public float? SpectralEntropy;
            public float? SpectralComplexity;
            public float? HpcpCrest;
            public float? HpcpEntropy;
            public float? Hfc;
            public float? BeatsLoudness;
            public float? ChordsStrength;
            public float? DynamicRange;
            // The rest of the per-file set (v3).
            public float? AverageLoudness;
            public float? ChordsConcentration;
            public float? ChordsEntropy;
            /// <summary>
            /// 64 lowercase hex characters, or null when the 32 stored bytes are all zero.
            /// </summary>
            public string AudioStreamSha256;
            /// <summary>
            /// One of "yes", "no", "unknown" or "n/a"; any other stored byte gives null.
            /// </summary>
            public string SpeechLikely;

            // Corpus metadata coordinates (v3; zero otherwise).
            public long JsonOffset;
            public int JsonLength;

            /// <summary>
            /// The parsers keep KeyCode in 0..23, so PitchClass is 0..11. For example, KeyCode 19
            /// gives pitch class 9 with IsMinor true, and KeyCode 4 gives pitch class 2 with
            /// IsMinor false.
            /// </summary>
            public int? PitchClass => KeyCode.HasValue ? KeyCode.Value / 2 : (int?)null;
            public bool IsMinor => KeyCode.HasValue && KeyCode.Value % 2 == 1;
        }

        // The loaded file: source paths mapped to their entry.
        public sealed class Catalog
        {
            /// <summary>
            /// The parsers build this dictionary with OrdinalIgnoreCase, so lookups ignore case,
            /// and paths that differ only by case share one entry.
            /// </summary>
            private readonly Dictionary<string, Entry> _byPath;
            internal Catalog(Dictionary<string, Entry> byPath, uint version) { _byPath = byPath; Version = version; }

            public int Count => _byPath.Count;
            public uint Version { get; }

            public bool TryGet(string path, out Entry entry)
            {
                // A null or empty path returns false without reaching the dictionary, which would
                // throw on a null key.
                entry = null;
                return !string.IsNullOrEmpty(path) && _byPath.TryGetValue(path, out entry);
            }

            /// <summary>
            /// Exposes the catalog's own dictionary rather than a copy.
            /// </summary>
            public IEnumerable<KeyValuePair<string, Entry>> Entries => _byPath;
        }

        // FNV-1a 64 of the exact path string, character by character.
        public static long HashPath(string path)
        {
            // unchecked lets the multiply wrap modulo 2^64, as FNV needs, even in a checked build.
            unchecked
            {
                // The FNV-1a 64-bit offset basis, which is also the result for a null or empty
                // path.
                ulong h = 14695981039346656037UL;
                if (path != null)
                {
                    // Each UTF-16 code unit is XORed in whole, so the hash differs from one taken
                    // over the path's UTF-8 bytes whenever the path has non-ASCII characters.
                    foreach (char raw in path)
                    {
                        // XOR before multiply is the 1a ordering; 1099511628211 is the FNV 64-bit
                        // prime.
                        h ^= raw;
                        h *= 1099511628211UL;
                    }
                }
                // The cast reinterprets the 64 bits, so the result can be negative.
                return (long)h;
            }
        }

        public static Catalog Load(string path)
        {
            try
            {
                // A missing file, an empty path, a read error and an unparseable file all return
                // null, so callers cannot tell these cases apart.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                return Parse(File.ReadAllBytes(path));
            }
            catch
            {
                return null;
            }
        }

        // Validates magic, version, and the field list as well as block bounds, so a stale sidecar written
        // for a different feature layout (or just a corrupt file) is rejected here rather than misread.
        public static Catalog Parse(byte[] bytes)
        {
            try
            {
                // The 16-byte minimum covers every header word that Parse and ParseV1 read, at
                // offsets 0 through 15.
                if (bytes == null || bytes.Length < HeaderBytesV1) return null;
                uint magic = BitConverter.ToUInt32(bytes, 0);
                uint version = BitConverter.ToUInt32(bytes, 4);
                if (magic != MagicMbxs) return null;
                if (version == VersionV3) return ParseV3(bytes);
                if (version == VersionV2) return ParseV2(bytes);
                // Any version other than 1, 2 or 3 is rejected with null.
                return version == VersionV1 ? ParseV1(bytes) : null;
            }
            catch
            {
                return null;
            }
        }

        private static Catalog ParseV3(byte[] bytes)
        {
            // V3 needs 20 header bytes because dim12 sits at offset 16, beyond the 16 that Parse
            // already checked.
            if (bytes.Length < HeaderBytesV3) return null;
            uint count = BitConverter.ToUInt32(bytes, 8);
            uint dim24 = BitConverter.ToUInt32(bytes, 12);
            uint dim12 = BitConverter.ToUInt32(bytes, 16);
            if (dim24 != ChromaFloats || dim12 != SmfmSlots) return null;
            if (count > 6669203) return null;          // per-file format ceiling
            int n = (int)count;
            long pos = HeaderBytesV3;
            if (pos + 4 > bytes.Length) return null;
            uint poolCount = BitConverter.ToUInt32(bytes, (int)pos);
            pos += 4;
            // The cap bounds the array allocation by the file size before any pool string is read.
            if (poolCount > (uint)bytes.Length) return null;
            var stringPool = new string[poolCount];
            // Each pool string is a 16-bit length followed by that many UTF-8 bytes, and each is
            // checked against the end of the buffer before it is decoded.
            for (int i = 0; i < (int)poolCount; i++)
            {
                if (pos + 2 > bytes.Length) return null;
                int len = BitConverter.ToUInt16(bytes, (int)pos);
                pos += 2;
                if (pos + len > bytes.Length) return null;
                stringPool[i] = Encoding.UTF8.GetString(bytes, (int)pos, len);
                pos += len;
            }

            // Blocks follow one another. With 2 tracks and the pool ending at byte P, records span
            // P..P+356, HPCP starts at P+356, SMFM at P+548, and the path table at P+644.
            long recordsStart = pos;
            long hpcpStart = recordsStart + (long)n * RecBytesV3;
            long smfmStart = hpcpStart + (long)n * ChromaFloats * 4;
            long pathStart = smfmStart + (long)n * SmfmSlots * 4;
            // This one check covers all record and float reads, since those blocks end at
            // pathStart; ReadPathTable bounds the table itself.
            if (pathStart > bytes.Length) return null;

            var pathByIndex = ReadPathTable(bytes, pathStart, n);
            if (pathByIndex == null) return null;

            var dict = new Dictionary<string, Entry>(n, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < n; i++)
            {
                // The offset is computed in long and then cast to int; the pathStart check has
                // already placed it inside the buffer.
                int rec = (int)(recordsStart + (long)i * RecBytesV3);
                var entry = new Entry
                {
                    RawBpm = Num(bytes, rec + 8),
                    RawBpmAlt = Num(bytes, rec + 12),
                    RawBpmAltWeight = Num(bytes, rec + 16),
                    DynamicComplexity = Num(bytes, rec + 20),
                    Centroid = Num(bytes, rec + 32),
                    Flux = Num(bytes, rec + 36),
                    Loudness = Num(bytes, rec + 40),
                    Dance = Num(bytes, rec + 44),
                    Onset = Num(bytes, rec + 48),
                    Zcr = Num(bytes, rec + 52),
                    Rms = Num(bytes, rec + 56),
                    Flatness = Num(bytes, rec + 60),
                    Dissonance = Num(bytes, rec + 64),
                    PitchSalience = Num(bytes, rec + 68),
                    ChordsChanges = Num(bytes, rec + 72),
                    SmfmBpm = Num(bytes, rec + 76),
                    SpectralSkewness = Num(bytes, rec + 85),
                    SpectralEntropy = Num(bytes, rec + 89),
                    SpectralComplexity = Num(bytes, rec + 93),
                    HpcpCrest = Num(bytes, rec + 97),
                    HpcpEntropy = Num(bytes, rec + 101),
                    Hfc = Num(bytes, rec + 105),
                    BeatsLoudness = Num(bytes, rec + 109),
                    ChordsStrength = Num(bytes, rec + 113),
                    DynamicRange = Num(bytes, rec + 117),
                    JsonOffset = BitConverter.ToInt64(bytes, rec + 121),
                    JsonLength = BitConverter.ToInt32(bytes, rec + 129),
                    AudioStreamSha256 = ReadSha(bytes, rec + 133),
                    SpeechLikely = ReadSpeech(bytes[rec + 165]),
                    AverageLoudness = Num(bytes, rec + 166),
                    ChordsConcentration = Num(bytes, rec + 170),
                    ChordsEntropy = Num(bytes, rec + 174),
                };
                int keyCode = BitConverter.ToInt32(bytes, rec + 24);
                // Any stored key code outside 0..23 becomes null, which keeps PitchClass and
                // IsMinor in range.
                entry.KeyCode = keyCode < 0 || keyCode > 23 ? (int?)null : keyCode;
                short agreement = BitConverter.ToInt16(bytes, rec + 28);
                // A negative agreement means no value.
                entry.KeyAgreement = agreement < 0 ? (int?)null : agreement;
                entry.KeyVotesPresent = BitConverter.ToUInt16(bytes, rec + 30);
                ushort genreIndex = BitConverter.ToUInt16(bytes, rec + 80);
                if (genreIndex != NoGenre && genreIndex < stringPool.Length) entry.Genre = stringPool[genreIndex];
                // A nonzero byte means the matching vector was written; a zero byte leaves that
                // field null even though its block slot is still present.
                bool h12 = bytes[rec + 82] != 0;
                bool th12 = bytes[rec + 83] != 0;
                bool smfm = bytes[rec + 84] != 0;

                // Each track owns 96 bytes of the chroma block, so track i starts at hpcpStart +
                // 96 * i.
                int veStart = (int)(hpcpStart + (long)i * ChromaFloats * 4);
                if (h12) entry.Hpcp12 = ReadVector(bytes, veStart, 0, 12);
                if (th12) entry.Thpcp12 = ReadVector(bytes, veStart, 12, 12);
                if (smfm)
                {
                    // Each track owns 48 bytes of the SMFM block, 12 slots of 4 bytes.
                    int smStart = (int)(smfmStart + (long)i * SmfmSlots * 4);
                    entry.SmfmScores = ReadSmfmVector(bytes, smStart);
                }
                // If a later record carries the same path, ignoring case, it replaces the earlier
                // entry.
                dict[pathByIndex[i]] = entry;
            }
            return new Catalog(dict, VersionV3);
        }

        /// <summary>
        /// Same layout and field offsets as V3 up to the SMFM flag at 84; records stop there, so
        /// the V3-only fields stay null and the corpus coordinates stay zero.
        /// </summary>
        private static Catalog ParseV2(byte[] bytes)
        {
            if (bytes.Length < HeaderBytesV2) return null;
            uint count = BitConverter.ToUInt32(bytes, 8);
            uint dim24 = BitConverter.ToUInt32(bytes, 12);
            uint dim12 = BitConverter.ToUInt32(bytes, 16);
            if (dim24 != ChromaFloats || dim12 != SmfmSlots) return null;
            if (count > 9377657) return null;          // per-file format ceiling
            int n = (int)count;
            long pos = HeaderBytesV2;
            if (pos + 4 > bytes.Length) return null;
            uint poolCount = BitConverter.ToUInt32(bytes, (int)pos);
            pos += 4;
            if (poolCount > (uint)bytes.Length) return null;
            var stringPool = new string[poolCount];
            for (int i = 0; i < (int)poolCount; i++)
            {
                if (pos + 2 > bytes.Length) return null;
                int len = BitConverter.ToUInt16(bytes, (int)pos);
                pos += 2;
                if (pos + len > bytes.Length) return null;
                stringPool[i] = Encoding.UTF8.GetString(bytes, (int)pos, len);
                pos += len;
            }

            long recordsStart = pos;
            long hpcpStart = recordsStart + (long)n * RecBytesV2;
            long smfmStart = hpcpStart + (long)n * ChromaFloats * 4;
            long pathStart = smfmStart + (long)n * SmfmSlots * 4;
            if (pathStart > bytes.Length) return null;

            var pathByIndex = ReadPathTable(bytes, pathStart, n);
            if (pathByIndex == null) return null;

            var dict = new Dictionary<string, Entry>(n, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < n; i++)
            {
                int rec = (int)(recordsStart + (long)i * RecBytesV2);
                var entry = new Entry
                {
                    RawBpm = Num(bytes, rec + 8),
                    RawBpmAlt = Num(bytes, rec + 12),
                    RawBpmAltWeight = Num(bytes, rec + 16),
                    DynamicComplexity = Num(bytes, rec + 20),
                    Centroid = Num(bytes, rec + 32),
                    Flux = Num(bytes, rec + 36),
                    Loudness = Num(bytes, rec + 40),
                    Dance = Num(bytes, rec + 44),
                    Onset = Num(bytes, rec + 48),
                    Zcr = Num(bytes, rec + 52),
                    Rms = Num(bytes, rec + 56),
                    Flatness = Num(bytes, rec + 60),
                    Dissonance = Num(bytes, rec + 64),
                    PitchSalience = Num(bytes, rec + 68),
                    ChordsChanges = Num(bytes, rec + 72),
                    SmfmBpm = Num(bytes, rec + 76),
                };
                int keyCode = BitConverter.ToInt32(bytes, rec + 24);
                entry.KeyCode = keyCode < 0 || keyCode > 23 ? (int?)null : keyCode;
                short agreement = BitConverter.ToInt16(bytes, rec + 28);
                entry.KeyAgreement = agreement < 0 ? (int?)null : agreement;
                entry.KeyVotesPresent = BitConverter.ToUInt16(bytes, rec + 30);
                ushort genreIndex = BitConverter.ToUInt16(bytes, rec + 80);
                if (genreIndex != NoGenre && genreIndex < stringPool.Length) entry.Genre = stringPool[genreIndex];
                bool h12 = bytes[rec + 82] != 0;
                bool th12 = bytes[rec + 83] != 0;
                bool smfm = bytes[rec + 84] != 0;

                int veStart = (int)(hpcpStart + (long)i * ChromaFloats * 4);
                if (h12) entry.Hpcp12 = ReadVector(bytes, veStart, 0, 12);
                if (th12) entry.Thpcp12 = ReadVector(bytes, veStart, 12, 12);
                if (smfm)
                {
                    int smStart = (int)(smfmStart + (long)i * SmfmSlots * 4);
                    entry.SmfmScores = ReadSmfmVector(bytes, smStart);
                }
                dict[pathByIndex[i]] = entry;
            }
            return new Catalog(dict, VersionV2);
        }

        /// <summary>
        /// V1 has no string pool and no SMFM block: a 16-byte header, 22-byte records, the chroma
        /// block, then paths. Its header words rely on the 16-byte length check in Parse.
        /// </summary>
        private static Catalog ParseV1(byte[] bytes)
        {
            uint count = BitConverter.ToUInt32(bytes, 8);
            uint dim24 = BitConverter.ToUInt32(bytes, 12);
            if (dim24 != ChromaFloats) return null;
            if (count > 18199013) return null;         // per-file format ceiling
            int n = (int)count;
            long recordsStart = HeaderBytesV1;
            long vecStart = recordsStart + (long)n * RecBytesV1;
            long pathStart = vecStart + (long)n * ChromaFloats * 4;
            if (pathStart > bytes.Length) return null;

            var pathByIndex = ReadPathTable(bytes, pathStart, n);
            if (pathByIndex == null) return null;

            var dict = new Dictionary<string, Entry>(n, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < n; i++)
            {
                int rec = (int)(recordsStart + (long)i * RecBytesV1);
                var entry = new Entry
                {
                    RawBpm = Num(bytes, rec + 8),
                    DynamicComplexity = Num(bytes, rec + 12),
                };
                // In V1 the key code sits at offset 16, not 24, and there is no agreement or vote
                // count.
                int keyCode = BitConverter.ToInt32(bytes, rec + 16);
                entry.KeyCode = keyCode < 0 || keyCode > 23 ? (int?)null : keyCode;
                bool h12 = bytes[rec + 20] != 0;
                bool th12 = bytes[rec + 21] != 0;

                int veStart = (int)(vecStart + (long)i * ChromaFloats * 4);
                if (h12) entry.Hpcp12 = ReadVector(bytes, veStart, 0, 12);
                if (th12) entry.Thpcp12 = ReadVector(bytes, veStart, 12, 12);
                dict[pathByIndex[i]] = entry;
            }
            return new Catalog(dict, VersionV1);
        }

        /// <summary>
        /// Reads n length-prefixed UTF-8 strings in record order. An overrun returns null, which
        /// makes the caller reject the whole file; any bytes after the table are ignored.
        /// </summary>
        private static string[] ReadPathTable(byte[] bytes, long at, int n)
        {
            var paths = new string[n];
            long p = at;
            for (int i = 0; i < n; i++)
            {
                if (p + 2 > bytes.Length) return null;
                int len = BitConverter.ToUInt16(bytes, (int)p);
                p += 2;
                if (p + len > bytes.Length) return null;
                paths[i] = Encoding.UTF8.GetString(bytes, (int)p, len);
                p += len;
            }
            return paths;
        }

        private static float? Num(byte[] bytes, int at)
        {
            float v = BitConverter.ToSingle(bytes, at);
            // A NaN in the file marks a missing value.
            return float.IsNaN(v) ? (float?)null : v;
        }

        private static float[] ReadVector(byte[] bytes, int blockStart, int offsetFloats, int length)
        {
            var v = new float[length];
            for (int i = 0; i < length; i++)
            {
                float f = BitConverter.ToSingle(bytes, blockStart + (offsetFloats + i) * 4);
                // A single NaN discards the whole vector rather than returning one with a gap.
                if (float.IsNaN(f)) return null;
                v[i] = f;
            }
            return v;
        }

        // Slots 0..9 of a 12-slot block hold the scores; the trailing 2 are padding and never read.
        private static float[] ReadSmfmVector(byte[] bytes, int blockStart) => ReadVector(bytes, blockStart, 0, SmfmRealSlots);

        // 32 raw bytes (SHA-256 digest), all-zero meaning "no audio-stream hash".
        private static string ReadSha(byte[] bytes, int at)
        {
            bool any = false;
            // The scan stops at the first nonzero byte; only a digest with at least one nonzero
            // byte is converted.
            for (int i = 0; i < 32; ++i) if (bytes[at + i] != 0) { any = true; break; }
            if (!any) return null;
            var sb = new StringBuilder(64);
            // "x2" gives two lowercase hex digits per byte, so the result is always 64 characters.
            for (int i = 0; i < 32; ++i) sb.Append(bytes[at + i].ToString("x2"));
            return sb.ToString();
        }

        private static string ReadSpeech(byte b)
        {
            // Stored codes 1 to 4 map to fixed labels; 0 and every other value give null.
            switch (b)
            {
                case 1: return "yes";
                case 2: return "no";
                case 3: return "unknown";
                case 4: return "n/a";
                default: return null;
            }
        }
    }
}
