using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace ZalreRio.Core
{
    /// <summary>
    /// Each charm's own store: one JSON object per charm, &lt;id&gt;.json in the store folder, at
    /// most <see cref="MaxBytes"/> bytes of UTF-8.
    /// </summary>
    public sealed class CharmStore
    {
        public const int MaxBytes = 65536;

        private readonly string _folder;
        private readonly object _gate = new object();

        public CharmStore(string folder)
        {
            _folder = folder ?? throw new ArgumentNullException(nameof(folder));
        }

        /// <summary>The stored document; false when the charm has none yet. IO failures are thrown.</summary>
        public bool TryRead(string id, out string document)
        {
            document = null;
            if (!CharmRecords.IsStorableId(id)) return false;
            var path = PathFor(id);
            lock (_gate)
            {
                if (!File.Exists(path)) return false;
                document = File.ReadAllText(path);
                return true;
            }
        }

        /// <summary>Replaces the charm's document with <paramref name="body"/>.</summary>
        public StoreWriteResult Write(string id, string body) => Update(id, _ => body);

        /// <summary>
        /// Reads the stored document (null when none), writes what <paramref name="edit"/> makes of
        /// it, under one lock. A failed read is thrown before anything is written.
        /// </summary>
        public StoreWriteResult Update(string id, Func<string, string> edit)
        {
            if (!CharmRecords.IsStorableId(id)) return StoreWriteResult.NoSuchCharm;
            var path = PathFor(id);
            lock (_gate)
            {
                var text = edit(File.Exists(path) ? File.ReadAllText(path) : null);
                if (text == null || Encoding.UTF8.GetByteCount(text) > MaxBytes) return text == null ? StoreWriteResult.InvalidJson : StoreWriteResult.TooLarge;
                try
                {
                    using (var doc = JsonDocument.Parse(text))
                        if (doc.RootElement.ValueKind != JsonValueKind.Object) return StoreWriteResult.InvalidJson;
                }
                catch (JsonException) { return StoreWriteResult.InvalidJson; }
                try
                {
                    Directory.CreateDirectory(_folder);
                    CharmRecords.WriteIfChanged(path, text);
                    return StoreWriteResult.Ok;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    return StoreWriteResult.WriteFailed;
                }
            }
        }

        private string PathFor(string id) => Path.Combine(_folder, id + ".json");
    }
}
