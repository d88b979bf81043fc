using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ZalreRio.Core.Store
{
    /// <summary>One notify the hub owes: the stable key it is remembered under, and what to say.</summary>
    internal sealed class StorePush
    {
        /// <summary>
        /// Key is what the ledger remembers; Text is only what is shown.
        /// </summary>
        internal string Key;
        internal string Text;
        public override string ToString() { return Key + " " + Text; }
    }

    /// <summary>
    /// Which store notices the hub has already pushed, remembered beside the config and carried
    /// across hub restart. Keys are stable across restarts: a notice's key or id, or a result
    /// message's own id — never a position in an array.
    /// </summary>
    internal static class StoreNoticeLedger
    {
        internal const string FileName = "store-notices.json";

        /// <summary>
        /// The toast <c>kind</c> a store notice travels under — one toast family, so per-kind
        /// throttling and the notification history read it as one kind.
        /// </summary>
        internal const string NotifyKind = "store-notice";

        /// <summary>
        /// The ledger's bound: the ledger file must not grow without limit. Oldest keys go first — a
        /// key that has aged out may be pushed one more time.
        /// </summary>
        internal const int MaxKeys = 500;

        /// <summary>
        /// What of a read is owed a notify now, in order, without repeats, for a single notice.
        /// </summary>
        internal static IReadOnlyList<StorePush> Due(string hubId, StoreNotice notice, StoreResultRecord record, ICollection<string> sent)
        {
            return DueAll(hubId, new[] { notice }, record, sent);
        }

        /// <summary>
        /// What of a read is owed a notify now across several store notices, in order, without
        /// repeats. Key <c>notice|&lt;hubId&gt;|&lt;toastKey or id&gt;</c> for each notice whose
        /// <see cref="StoreNotice.Toast"/> flag is set; key
        /// <c>message|&lt;hubId&gt;|&lt;verb&gt;|&lt;finishUtc&gt;|&lt;id&gt;</c> for each displayed
        /// message of a finished result record.
        /// </summary>
        internal static IReadOnlyList<StorePush> DueAll(string hubId, IEnumerable<StoreNotice> notices, StoreResultRecord record, ICollection<string> sent)
        {
            var due = new List<StorePush>();
            // A missing hub id still yields a stable key segment instead of an empty one.
            string hub = string.IsNullOrEmpty(hubId) ? "(no hub id)" : hubId;

            foreach (StoreNotice n in notices ?? Enumerable.Empty<StoreNotice>())
            {
                if (n == null || !n.Toast)
                    continue;
                // A ToastKey, when set, replaces the id. M9 keys carry both generations, so each
                // new generation pair toasts again, while a plain id toasts once per hub.
                Add(due, sent, "notice|" + hub + "|" + (n.ToastKey ?? n.Id), n.Text);
            }

            // Only a finished run has messages to push; a record still without an exit code or
            // finish time contributes nothing.
            if (record != null && record.ExitCode.HasValue && record.FinishedUtc.HasValue)
            {
                // The round-trip "o" format in invariant culture keeps the key text identical
                // across cultures and restarts, so one run always gives one key.
                string result = record.Verb + "|" + record.FinishedUtc.Value.UtcDateTime.ToString("o", CultureInfo.InvariantCulture);
                foreach (StoreResultMessage m in StoreNotices.DisplayedFromRecord(record))
                    Add(due, sent, "message|" + hub + "|" + result + "|" + m.Id, m.Text);
            }

            return due;
        }

        private static void Add(List<StorePush> due, ICollection<string> sent, string key, string text)
        {
            // Empty text is never pushed or keyed. A key already sent, or already due this round,
            // is skipped, so one call never yields two pushes under one key.
            if (string.IsNullOrEmpty(text) || (sent != null && sent.Contains(key)) || due.Any(d => d.Key == key))
                return;
            due.Add(new StorePush { Key = key, Text = text });
        }

        /// <summary>
        /// The ledger's remembered keys. An unreadable ledger reads back as empty, with the reason —
        /// missing a toast is recoverable, repeating one on every restart is not.
        /// </summary>
        internal static List<string> Load(string path, out string problem)
        {
            problem = null;
            var keys = new List<string>();
            try
            {
                // A missing ledger is a first run, not a problem, so problem stays null.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return keys;
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(path)))
                {
                    JsonElement sent;
                    // A file of the wrong shape reads as no keys, with the reason in problem.
                    if (doc.RootElement.ValueKind != JsonValueKind.Object
                        || !doc.RootElement.TryGetProperty("sent", out sent)
                        || sent.ValueKind != JsonValueKind.Array)
                    {
                        problem = StoreNoticeLedger.FileName + " has no 'sent' list";
                        return keys;
                    }
                    // Non-string entries are skipped and duplicates collapsed, keeping file order
                    // so Save's oldest-first trimming still holds.
                    foreach (JsonElement key in sent.EnumerateArray())
                        if (key.ValueKind == JsonValueKind.String && !keys.Contains(key.GetString()))
                            keys.Add(key.GetString());
                }
            }
            catch (Exception ex)
            {
                problem = StoreNoticeLedger.FileName + " could not be read: " + ex.Message;
                // Cleared so a partial read never comes back as if it were the whole ledger.
                keys.Clear();
            }
            return keys;
        }

        /// <summary>Writes the keys atomically (temp + replace); returns a problem, or null.</summary>
        internal static string Save(string path, IList<string> keys)
        {
            // keys must be in insertion order, oldest first. With 520 keys the first 20 are
            // dropped and the last 500 written.
            try
            {
                // Oldest first in; only the newest MaxKeys kept.
                List<string> keep = keys.Count > StoreNoticeLedger.MaxKeys
                    ? keys.Skip(keys.Count - StoreNoticeLedger.MaxKeys).ToList()
                    : keys.ToList();
                byte[] json;
                using (var ms = new MemoryStream())
                {
                    using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
                    {
                        w.WriteStartObject();
                        // Written for the file's readers; Load itself reads only "sent".
                        w.WriteNumber("schemaVersion", 1);
                        w.WriteStartArray("sent");
                        foreach (string key in keep)
                            w.WriteStringValue(key);
                        w.WriteEndArray();
                        w.WriteEndObject();
                    }
                    json = ms.ToArray();
                }
                // A unique temp name beside the target keeps concurrent saves out of each other's
                // temp file.
                string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(tmp, json);
                // File.Replace needs an existing destination, so the first save moves instead.
                if (File.Exists(path))
                    File.Replace(tmp, path, null);
                else
                    File.Move(tmp, path);
                return null;
            }
            catch (Exception ex)
            {
                return StoreNoticeLedger.FileName + " could not be written: " + ex.Message;
            }
        }
    }
}
