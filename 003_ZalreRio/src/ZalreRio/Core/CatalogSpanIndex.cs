/*
 * Builds an in-memory index over a JSON catalog file so one track record can be read later without
 * parsing the whole file. Build streams the file once with Utf8JsonReader, recording for each
 * property of the top-level tracks object the byte offset and length of its "key": {...} text,
 * keyed by a 64-bit hash of the key, plus any positive fingerprint.v1 fileSize. The file's length
 * and write time are stored too; ReadRecord refuses to read once they change and checks the key
 * after parsing because different keys can share a hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ZalreRio.Core
{
    public sealed class CatalogSpanIndex
    {
        /// <summary>
        /// Key hash to the absolute byte span of that track's key-and-value text.
        /// </summary>
        private readonly Dictionary<long, Span> _spans;
        /// <summary>
        /// Key hash to a positive fileSize found under the track's fingerprint.v1; tracks without
        /// one are absent.
        /// </summary>
        private readonly Dictionary<long, long> _sizes;

        public bool TryGetSize(long pathHash, out long sizeBytes)
        {
            return _sizes.TryGetValue(pathHash, out sizeBytes);
        }

        public int SizeCount { get { return _sizes.Count; } }

        public string CatalogPath { get; }
        public long CatalogLength { get; }
        public DateTime CatalogWriteTimeUtc { get; }
        public int Count { get { return _spans.Count; } }

        private CatalogSpanIndex(string path, long length, DateTime writeUtc, Dictionary<long, Span> spans, Dictionary<long, long> sizes)
        {
            CatalogPath = path;
            CatalogLength = length;
            CatalogWriteTimeUtc = writeUtc;
            _spans = spans;
            _sizes = sizes;
        }

        public bool TryGet(long pathHash, out Span span)
        {
            return _spans.TryGetValue(pathHash, out span);
        }

        /// <summary>
        /// Compares existence, length and last write time with those seen at build time; any
        /// exception counts as not current.
        /// </summary>
        public bool LooksCurrent()
        {
            try
            {
                var fi = new FileInfo(CatalogPath);
                return fi.Exists && fi.Length == CatalogLength && fi.LastWriteTimeUtc == CatalogWriteTimeUtc;
            }
            catch { return false; }
        }

        /// <summary>
        /// XOR-then-multiply over each UTF-16 char in unchecked arithmetic; the result depends only
        /// on the characters, so it is the same across runs. Null hashes like the empty string.
        /// </summary>
        public static long HashKey(string key)
        {
            unchecked
            {
                ulong h = 14695981039346656037UL;
                if (key != null)
                {
                    foreach (char c in key) { h = (h ^ c) * 1099511628211UL; }
                }
                return (long)h;
            }
        }

        public static CatalogSpanIndex Build(string catalogPath)
        {
            return Build(catalogPath, 256 * 1024);
        }

        /// <summary>
        /// Returns null if the file is missing, the scan fails, any exception occurs, or length or
        /// write time changed between start and end of the scan, so an index describes one
        /// unchanging file.
        /// </summary>
        internal static CatalogSpanIndex Build(string catalogPath, int initialBufferSize)
        {
            try
            {
                var fi = new FileInfo(catalogPath);
                if (!fi.Exists) return null;
                long len = fi.Length;
                DateTime wt = fi.LastWriteTimeUtc;

                var spans = new Dictionary<long, Span>();
                var sizes = new Dictionary<long, long>();
                using (var fs = new FileStream(catalogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (!IndexTracks(fs, spans, sizes, initialBufferSize)) return null;
                }
                var fi2 = new FileInfo(catalogPath);
                if (!fi2.Exists || fi2.Length != len || fi2.LastWriteTimeUtc != wt) return null;
                return new CatalogSpanIndex(catalogPath, len, wt, spans, sizes);
            }
            catch { return null; }
        }

        /// <summary>
        /// Each pass reads more bytes, parses what is complete and carries JsonReaderState into the
        /// next reader. depth counts open objects; tracks is accepted only as a property of the
        /// root object. Succeeds only when everything parsed, all objects closed and at least one
        /// span was found.
        /// </summary>
        private static bool IndexTracks(
            FileStream fs,
            Dictionary<long, Span> spans,
            Dictionary<long, long> sizes,
            int initialBufferSize)
        {
            const string TracksProperty = "tracks";
            const string FingerprintProperty = "fingerprint.v1";
            const string FileSizeProperty = "fileSize";

            byte[] buffer = new byte[Math.Max(64, initialBufferSize)];
            int filled = 0;
            long processed = 0L;
            var state = default(JsonReaderState);

            bool inTracks = false;
            bool pendingTracks = false;
            int depth = 0;
            int trackDepth = -1;
            long currentHash = 0L;
            // Absolute file offset of the current key token, which starts at its opening quote.
            long pairStart = -1;
            bool inPair = false;
            bool readingFingerprint = false;

            while (true)
            {
                int read = fs.Read(buffer, filled, buffer.Length - filled);
                bool finalBlock = read == 0;
                filled += read;
                var reader = new Utf8JsonReader(buffer.AsSpan(0, filled), finalBlock, state);

                while (reader.Read())
                {
                    switch (reader.TokenType)
                    {
                        case JsonTokenType.StartObject:
                            depth++;
                            if (pendingTracks)
                            {
                                pendingTracks = false;
                                inTracks = true;
                                trackDepth = depth;
                            }
                            break;
                        case JsonTokenType.EndObject:
                            depth--;
                            if (inPair && depth == trackDepth)
                            {
                                // Closing brace of a track's value; the span ends one past it.
                                // Example: key at offset 100, brace at 159 give Offset 100, Length
                                // 60.
                                long pairEnd = processed + reader.TokenStartIndex + 1;
                                long length = pairEnd - pairStart;
                                if (length > 0 && length <= int.MaxValue)
                                {
                                    spans[currentHash] = new Span(pairStart, (int)length);
                                }
                                inPair = false;
                                readingFingerprint = false;
                            }
                            else if (inTracks && depth < trackDepth)
                            {
                                inTracks = false;
                            }
                            break;
                        case JsonTokenType.PropertyName:
                            if (!inTracks)
                            {
                                if (depth == 1 && reader.ValueTextEquals(TracksProperty))
                                {
                                    pendingTracks = true;
                                }
                                break;
                            }
                            if (depth == trackDepth)
                            {
                                // A property directly inside tracks starts a new pair; a repeated
                                // key overwrites the earlier span.
                                currentHash = HashKey(reader.GetString());
                                readingFingerprint = false;
                                pairStart = processed + reader.TokenStartIndex;
                                inPair = true;
                            }
                            else if (inPair && reader.ValueTextEquals(FingerprintProperty))
                            {
                                // fingerprint.v1 may sit at any depth within the pair; the next
                                // fileSize after it is taken.
                                readingFingerprint = true;
                            }
                            else if (inPair && readingFingerprint && reader.ValueTextEquals(FileSizeProperty))
                            {
                                readingFingerprint = false;
                                long size;
                                // Reads the value token in place; only a positive Int64 number is
                                // stored.
                                if (reader.Read() &&
                                    reader.TokenType == JsonTokenType.Number &&
                                    reader.TryGetInt64(out size) &&
                                    size > 0)
                                {
                                    sizes[currentHash] = size;
                                }
                            }
                            break;
                    }
                }
                state = reader.CurrentState;
                int consumed = (int)reader.BytesConsumed;

                if (finalBlock)
                {
                    return consumed == filled && depth == 0 && spans.Count > 0;
                }

                // No progress means a token crosses the buffer end; the buffer doubles only when
                // full, otherwise the next pass reads more.
                if (consumed == 0)
                {
                    if (filled == buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
                }
                else
                {
                    // Leftover bytes move to the front and processed advances, keeping processed +
                    // TokenStartIndex an absolute file offset.
                    Buffer.BlockCopy(buffer, consumed, buffer, 0, filled - consumed);
                    filled -= consumed;
                    processed += consumed;
                }
            }
        }

        /// <summary>
        /// Null when the hash is unknown, the file changed, the read is short, parsing fails or the
        /// first property is not expectedKey. The span is read one byte into a buffer two bytes
        /// longer and wrapped in braces, so 60 bytes become a 62-byte object. The caller must
        /// dispose the returned document.
        /// </summary>
        public JsonDocument ReadRecord(long pathHash, string expectedKey)
        {
            Span span;
            if (!_spans.TryGetValue(pathHash, out span)) return null;
            if (!LooksCurrent()) return null;
            try
            {
                var buf = new byte[span.Length + 2];
                int read;
                using (var fs = new FileStream(CatalogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    fs.Seek(span.Offset, SeekOrigin.Begin);
                    read = 0;
                    while (read < span.Length)
                    {
                        int r = fs.Read(buf, 1 + read, span.Length - read);
                        if (r <= 0) break;
                        read += r;
                    }
                }
                if (read != span.Length) return null;
                buf[0] = (byte)'{';
                buf[span.Length + 1] = (byte)'}';
                var doc = JsonDocument.Parse(buf);
                // Only the first property is checked; a mismatch means a hash collision or shifted
                // data, and the document is disposed.
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    if (!string.Equals(p.Name, expectedKey, StringComparison.Ordinal)) break;
                    return doc;
                }
                doc.Dispose();
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Offset is absolute in the catalog file; Length fits in an int because the scan skips
        /// longer spans.
        /// </summary>
        public readonly struct Span
        {
            public readonly long Offset;
            public readonly int Length;
            public Span(long offset, int length) { Offset = offset; Length = length; }
        }
    }
}
