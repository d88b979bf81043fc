/*
 * Keeps a map from sort Id to SortDefinition, read through Resolve and Snapshot. Builtin sorts are
 * added one at a time, while custom sorts are rebuilt wholesale from tag/label rows, each valid
 * tag becoming a custom entry whose MetaDataType is parsed from the tag. The rebuild runs under a
 * lock, adds the current rows, then removes custom entries absent from them, leaving builtins in
 * place.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core
{
    /// <summary>
    /// Registry of every registered sort the hub knows about.
    /// </summary>
    public sealed class SortRegistry
    {
        public SortDefinition Resolve(string sortId)
        {
            // Null or empty ids return null before reaching the dictionary, which would throw on a
            // null key; unknown ids also give null.
            if (string.IsNullOrEmpty(sortId)) return null;
            return _entries.TryGetValue(sortId, out var d) ? d : null;
        }

        /// <summary>
        /// Materialise a sorted snapshot of every registered sort, builtins first.
        /// </summary>
        public IReadOnlyList<SortDefinition> Snapshot() =>
            _entries.Values
                .OrderBy(d => d.Kind == SortKind.Builtin ? 0 : 1)
                .ThenBy(d => d.Id, StringComparer.Ordinal)
                .ToList();

        public void RegisterBuiltin(SortDefinition def)
        {
            if (def == null) throw new ArgumentNullException(nameof(def));
            if (def.Kind != SortKind.Builtin) throw new ArgumentException("RegisterBuiltin requires SortKind.Builtin", nameof(def));
            // A later builtin with the same Id replaces the earlier one rather than failing.
            _entries[def.Id] = def;
        }

        public void ReregisterCustoms(IEnumerable<CustomSortEntry> rows)
        {
            // A null list is treated as empty, so every custom entry is then removed.
            var source = rows?.ToList() ?? new List<CustomSortEntry>();

            lock (_writeLock)
            {
                var newIds = new HashSet<string>(StringComparer.Ordinal);
                // Tags are deduplicated ignoring case but parsed case-sensitively: with rows
                // 'Artist' then 'artist', the second is dropped as a duplicate.
                var seenTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in source)
                {
                    if (row == null || string.IsNullOrWhiteSpace(row.Tag)) continue;
                    var label = string.IsNullOrWhiteSpace(row.Label) ? row.Tag : row.Label;
                    if (!seenTags.Add(row.Tag))
                    {
                        _log.Warn($"ReregisterCustoms: duplicate tag '{row.Tag}' (label='{label}') — dropped");
                        continue;
                    }
                    // Resolve Tag -> MetaDataType.
                    if (!Enum.TryParse<MetaDataType>(row.Tag, ignoreCase: false, out var metaType))
                    {
                        _log.Warn($"ReregisterCustoms: unknown MetaDataType '{row.Tag}' (label='{label}') — dropped");
                        continue;
                    }
                    // The id embeds the tag, so tag 'Genre' gives 'custom-Genre', and rerunning
                    // with that tag overwrites the entry in place.
                    var id = "custom-" + row.Tag;
                    _entries[id] = new SortDefinition(
                        Id: id,
                        Label: label,
                        Kind: SortKind.Custom,
                        MetaDataType: metaType,
                        IsBuiltIn: false);
                    newIds.Add(id);
                }

                // Drop entries that are no longer in the source list.
                foreach (var key in _entries
                    .Where(kv => kv.Value.Kind == SortKind.Custom && !newIds.Contains(kv.Key))
                    .Select(kv => kv.Key).ToList())
                {
                    // Stale keys are collected into a list first, then removed one by one.
                    _entries.TryRemove(key, out _);
                }
            }
        }

        private readonly ConcurrentDictionary<string, SortDefinition> _entries =
            new ConcurrentDictionary<string, SortDefinition>(StringComparer.Ordinal);
        /// <summary>
        /// Only ReregisterCustoms takes this lock; RegisterBuiltin and the readers use the
        /// dictionary directly.
        /// </summary>
        private readonly object _writeLock = new object();

        private static readonly Logger _log = HubLogger.GetLogger(nameof(SortRegistry));
    }
}
