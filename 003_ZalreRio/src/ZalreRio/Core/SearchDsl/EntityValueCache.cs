using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MBXU.Search;

namespace ZalreRio.Core.SearchDsl
{
    /// <summary>
    /// Library values (artists, albums, genres, …) for the DSL's entity suggestions. Each field is
    /// read once from MusicBee's lookup table off the UI thread, kept sorted with its folded form,
    /// and filtered by prefix through <see cref="EntityValueFilter"/>.
    /// </summary>
    public sealed class EntityValueCache
    {
        /// <summary>Qualifiers whose values come from the library.</summary>
        public static readonly IReadOnlyCollection<string> Fields = new[] { "artist", "albumartist", "album", "genre", "composer" };

        private sealed class Values
        {
            public List<string> Raw;
            public List<string> Folded;
        }

        private readonly IMusicBeeApi _api;
        private readonly object _lock = new object();
        private readonly Dictionary<string, Values> _values = new Dictionary<string, Values>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Task> _loading = new Dictionary<string, Task>(StringComparer.OrdinalIgnoreCase);

        public EntityValueCache(IMusicBeeApi api)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
        }

        /// <summary>True when <paramref name="field"/> is loaded; <paramref name="values"/> then holds up to
        /// <paramref name="cap"/> values starting with <paramref name="prefix"/>.</summary>
        public bool TryFilter(string field, string prefix, int cap, out IReadOnlyList<string> values)
        {
            values = null;
            Values v;
            lock (_lock)
                if (field == null || !_values.TryGetValue(field, out v)) return false;
            values = EntityValueFilter.Match(v.Raw, v.Folded, prefix, cap);
            return true;
        }

        /// <summary>Loads <paramref name="field"/> in the background once; <paramref name="loaded"/> runs when it is ready.</summary>
        public Task EnsureAsync(string field, Action loaded)
        {
            if (field == null || !Fields.Contains(field, StringComparer.OrdinalIgnoreCase)) return Task.CompletedTask;
            lock (_lock)
            {
                if (_values.ContainsKey(field)) return Task.CompletedTask;
                if (!_loading.TryGetValue(field, out var running))
                    _loading[field] = running = Task.Run(() => Load(field));
                return running.ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion) loaded?.Invoke(); });
            }
        }

        private void Load(string field)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                lock (CursorLock.Lock)
                {
                    try
                    {
                        if (_api.Library_QueryLookupTable(field.ToLowerInvariant(), null, null))
                        {
                            string value;
                            while ((value = _api.Library_QueryGetLookupTableValue(null)) != null)
                                foreach (var part in value.Split('\0'))
                                    if (!string.IsNullOrWhiteSpace(part)) seen.Add(part.Trim());
                        }
                    }
                    finally { _api.Library_QueryLookupTable(null, null, null); }
                }
                var raw = seen.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
                lock (_lock)
                    _values[field] = new Values { Raw = raw, Folded = raw.Select(Normalizer.Normalize).ToList() };
            }
            finally
            {
                lock (_lock) _loading.Remove(field);
            }
        }
    }
}
