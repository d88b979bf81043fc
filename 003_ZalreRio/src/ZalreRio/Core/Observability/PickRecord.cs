using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace ZalreRio.Core.Observability
{
    /// <summary>One finished AutoQ select: the pool, what each gate and quota dropped, the scored
    /// candidates and what was queued (PickJournal keeps it).</summary>
    public sealed class PickRecord
    {
        public DateTime WhenUtc = DateTime.UtcNow;
        public string Trigger;
        public string Mode;
        public string Flow;
        public int Pool;
        public List<GateDrop> Gates = new List<GateDrop>();
        public List<ScoredEntry> Scored = new List<ScoredEntry>();
        public List<QuotaDrop> QuotaDrops = new List<QuotaDrop>();
        public List<QueuedEntry> Queued = new List<QueuedEntry>();
        public JoinEnds Join;
    }

    /// <summary>The pick journal's two views of a record: a one-line headline and one JSON object.</summary>
    public static class PickTraceFormatter
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        public static string Headline(PickRecord rec)
        {
            if (rec == null) return "pick: (none)";
            var first = rec.Queued.FirstOrDefault();
            return string.Format(CultureInfo.InvariantCulture,
                "pick {0} mode={1} flow={2} pool={3} gated={4} quota={5} queued={6}{7}",
                rec.Trigger ?? "fill", rec.Mode, rec.Flow, rec.Pool, rec.Gates.Sum(g => g.Dropped),
                rec.QuotaDrops.Count, rec.Queued.Count,
                first == null ? "" : " first=\"" + first.Artist + " - " + first.Title + "\"");
        }

        public static string ToJson(PickRecord rec)
        {
            return JsonSerializer.Serialize(rec, Options);
        }
    }
}
