/*
 * Defines the in-memory shape of edge analysis data and reads the file header without loading the
 * rest of the file. Each track row holds a head and a tail window, and each window carries
 * optional key, tempo, loudness, RMS, divergence and texture parts. EdgeFileHeader.Parse streams
 * the JSON with a resumable Utf8JsonReader. It collects top-level strings, the track count, the
 * spectralOrder list and origin.generation. It stops at the first top-level "tracks" property, so
 * nothing after it is ever read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ZalreRio.Core.Edges {
    public enum EdgeStatus { Ok, ShortContext, Unavailable, Failed }

    public sealed class EdgeKey {
        public string Name, Code, Scale;
        public double Strength;
        public int Agreement, VotesPresent;
    }

    public sealed class EdgeBpm {
        public double Value, Regularity;
        public int Beats;
    }

    public sealed class EdgeLoudness {
        public double? StartLufs, EndLufs, MeanLufs;
        public int? FadeMs;
        public int SilenceMs;
        public string SilenceSource;
    }

    public sealed class EdgeRms {
        public double CrestDb;
        public int TransitionMs;
    }

    public sealed class EdgeDivergence {
        public double Loudness, Texture, Harmony;
    }

    public sealed class EdgeTexture {
        public double[] MfccMean;
        public double[] MfccSpread;
        public double[] SpectralMean;
        public double[] SpectralSpread;
    }

    public sealed class EdgeWindow {
        /// <summary>
        /// Windows start as Unavailable, so a window built without a status is not usable.
        /// </summary>
        public EdgeStatus Status = EdgeStatus.Unavailable;
        public int StartMs, EndMs;
        public EdgeKey Key;
        public EdgeBpm Bpm;
        public EdgeLoudness Loudness;
        public EdgeRms Rms;
        public EdgeDivergence Divergence;
        public EdgeTexture Texture;
        public double? Centroid, Dissonance;
        /// <summary>
        /// Only Ok and ShortContext count as usable; Unavailable and Failed windows keep their
        /// range, but EdgeSegments shows none of their details.
        /// </summary>
        public bool Usable { get { return Status == EdgeStatus.Ok || Status == EdgeStatus.ShortContext; } }
    }

    public sealed class EdgeRow {
        public int DurationMs;
        public EdgeWindow Head, Tail;
        public EdgeDivergence Divergence;
    }

    public sealed class EdgeFileHeader {
        public const string ContractName = "mbxedges.v1";
        public string Contract, ProducerVersion, Extractor, GeneratedUtc;
        public int TrackCount;
        public long? Generation;
        public string[] SpectralOrder = Array.Empty<string>();

        public int IndexOf(string spectralName) { return Array.IndexOf(SpectralOrder, spectralName); }

        /// <summary>Streams the file up to the "tracks" property and returns the header, or null when the
        /// file is missing, unreadable, has no tracks, or carries another contract.</summary>
        public static EdgeFileHeader Parse(string path) {
            try {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                var header = new EdgeFileHeader();
                // This 64 KiB working buffer is compacted after each pass and grows only when a
                // single token does not fit.
                var buffer = new byte[65536];
                int filled = 0;
                var state = default(JsonReaderState);
                string property = null;
                List<string> order = null;
                bool inOrigin = false;
                string originProperty = null;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    while (true) {
                        // New bytes are appended after the unconsumed tail left by the previous
                        // pass. A read of 0 marks end of file and tells the reader that no more
                        // data follows.
                        int read = fs.Read(buffer, filled, buffer.Length - filled);
                        bool isFinal = read == 0;
                        filled += read;
                        // A new reader is made for each pass over the filled span and resumes from
                        // the saved state, so a token split across two reads is parsed on the next
                        // pass.
                        var reader = new Utf8JsonReader(buffer.AsSpan(0, filled), isFinal, state);
                        while (reader.Read()) {
                            // Depth 1 is a member of the root object; depth 2 is inside a value of
                            // such a member, such as origin's members or spectralOrder's items.
                            int depth = reader.CurrentDepth;
                            switch (reader.TokenType) {
                                case JsonTokenType.PropertyName:
                                    if (depth == 1) {
                                        property = reader.GetString();
                                        // Properties after tracks are never read, so header fields
                                        // must appear before it. The header is returned only when
                                        // its contract equals mbxedges.v1; otherwise the result is
                                        // null.
                                        if (property == "tracks") return header.Contract == ContractName ? header : null;
                                    } else if (depth == 2 && inOrigin) {
                                        originProperty = reader.GetString();
                                    }
                                    break;
                                case JsonTokenType.StartObject:
                                    // On entering the origin object, its member names at depth 2
                                    // are tracked so that only origin.generation is taken.
                                    if (depth == 1 && property == "origin") {
                                        inOrigin = true;
                                        originProperty = null;
                                    }
                                    break;
                                case JsonTokenType.EndObject:
                                    if (depth == 1 && inOrigin) inOrigin = false;
                                    break;
                                case JsonTokenType.String:
                                    // Top-level string values go to Set under the last property
                                    // name seen; Set ignores names it does not know.
                                    if (depth == 1 && property != null) Set(header, property, reader.GetString());
                                    else if (depth == 2 && order != null) order.Add(reader.GetString());
                                    break;
                                case JsonTokenType.Number:
                                    if (depth == 1 && property == "trackCount" && reader.TryGetInt32(out var count)) header.TrackCount = count;
                                    else if (depth == 2 && inOrigin && originProperty == "generation" && reader.TryGetInt64(out var generation)) header.Generation = generation;
                                    break;
                                case JsonTokenType.StartArray:
                                    if (depth == 1 && property == "spectralOrder") order = new List<string>();
                                    break;
                                case JsonTokenType.EndArray:
                                    // This closes spectralOrder: the string items collected at
                                    // depth 2 become the array, and non-string items are skipped.
                                    if (depth == 1 && order != null) {
                                        header.SpectralOrder = order.ToArray();
                                        order = null;
                                    }
                                    break;
                            }
                        }
                        // The whole file was read without finding tracks, so there is no header.
                        if (isFinal) return null;
                        state = reader.CurrentState;
                        int consumed = (int)reader.BytesConsumed;
                        // If nothing was consumed and the buffer is full, one token is longer than
                        // the buffer, so the buffer doubles (e.g. 65536 to 131072 bytes).
                        // Otherwise the unread bytes move to the front.
                        if (consumed == 0 && filled == buffer.Length) {
                            Array.Resize(ref buffer, buffer.Length * 2);
                        } else {
                            Buffer.BlockCopy(buffer, consumed, buffer, 0, filled - consumed);
                            filled -= consumed;
                        }
                    }
                }
            } catch {
                // Any IO or JSON error, including malformed input, yields null, the same as a
                // missing file.
                return null;
            }
        }

        static void Set(EdgeFileHeader h, string name, string value) {
            switch (name) {
                case "contract": h.Contract = value; break;
                case "producerVersion": h.ProducerVersion = value; break;
                case "extractor": h.Extractor = value; break;
                case "generatedUtc": h.GeneratedUtc = value; break;
            }
        }
    }
}
