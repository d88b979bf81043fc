// The custom-field writer: stamps each provider's values into MusicBee tag fields.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace ZalreRio.Core.CustomFields
{
    /// <summary>A MusicBee tag field a provider writes, with the name it shows under.</summary>
    internal sealed class CustomFieldTarget
    {
        public MetaDataType Field { get; set; }
        public string Name { get; set; }
    }

    /// <summary>How many of a provider's candidate tracks it has data for.</summary>
    internal sealed class CustomFieldCoverage
    {
        public int Total { get; set; }
        public int WithData { get; set; }
    }

    /// <summary>
    /// Holds the custom-field providers and writes their values into the library: a retag stamps
    /// each candidate track's produced values into the provider's target fields, a clear empties
    /// them. One write runs at a time; a second gets -1 ("in progress").
    /// </summary>
    internal sealed class CustomFieldManager
    {
        private static readonly Logger _logger = HubLogger.GetLogger("Fields");
        private readonly IMusicBeeApi _api;
        private readonly List<ICustomFieldProvider> _providers;
        private int _busy;

        public CustomFieldManager(IMusicBeeApi api, IEnumerable<ICustomFieldProvider> providers)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _providers = (providers ?? Enumerable.Empty<ICustomFieldProvider>()).ToList();
        }

        public IReadOnlyList<ICustomFieldProvider> Providers => _providers;

        public ICustomFieldProvider GetProvider(string id)
            => _providers.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

        /// <summary>Writes the provider's values; returns the tracks stamped, or -1 while another write runs.</summary>
        public int RetagProvider(string id, string requestedBy, out long durationMs)
            => Write(id, requestedBy, "retag", true, out durationMs);

        /// <summary>Empties the provider's fields on its tracks; returns the tracks cleared, or -1 while another write runs.</summary>
        public int ClearProvider(string id, string requestedBy, out long durationMs)
            => Write(id, requestedBy, "clear", false, out durationMs);

        private int Write(string id, string requestedBy, string what, bool stamp, out long durationMs)
        {
            durationMs = 0;
            var provider = GetProvider(id) ?? throw new ArgumentException("unknown provider '" + id + "'", nameof(id));
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return -1;
            var sw = Stopwatch.StartNew();
            int done = 0;
            try
            {
                if (stamp) provider.Refresh();
                foreach (var url in provider.CandidateTracks())
                {
                    if (stamp && !provider.HasData(url)) continue;
                    var values = stamp ? provider.Produce(url) : null;
                    bool changed = false;
                    for (int i = 0; i < provider.Targets.Count; i++)
                    {
                        var value = values != null && i < values.Count ? values[i] ?? "" : "";
                        changed |= _api.Library_SetFileTag(url, provider.Targets[i].Field, value);
                    }
                    if (changed && _api.Library_CommitTagsToFile(url)) done++;
                }
            }
            finally
            {
                durationMs = sw.ElapsedMilliseconds;
                Interlocked.Exchange(ref _busy, 0);
            }
            _logger.Info($"{what} {provider.Id} by {requestedBy}: {done} tracks in {durationMs}ms");
            return done;
        }
    }
}
