#nullable enable

using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core
{
    /// <summary>
    /// What a capability is and whether anything backs it. Reserved capabilities
    /// exist only as a word, with no implementation behind them.
    /// </summary>
    public sealed class Capability
    {
        /// <summary>The wire scope, exactly as a manifest writes it.</summary>
        public string Scope { get; set; }

        /// <summary>What this is called when shown to a person.</summary>
        public string Name { get; set; }

        /// <summary>Completes the phrase "agreeing lets this ..."</summary>
        public string Agreeing { get; set; }

        /// <summary>
        /// How finished and how risky:
        /// "default" is in regular use, "lab" is early and may not hold.
        /// </summary>
        public string Maturity { get; set; }

        /// <summary>Whether the capability is only a reserved name with nothing behind it.</summary>
        public bool Reserved { get; set; }

        /// <summary>
        /// What is missing before a reserved capability could become real.
        /// </summary>
        public string? ReservedReason { get; set; }

        /// <summary>
        /// Whether the session's own projection is what enforces this scope.
        /// </summary>
        public bool EnforcedByProjection { get; set; }
    }

    /// <summary>
    /// Every capability scope the hub recognises, what it means to a person, and
    /// whether it is real yet.
    /// </summary>
    public static class Capabilities
    {
        /// <summary>
        /// The full table, in display order.
        /// </summary>
        public static readonly IReadOnlyList<Capability> All = new[]
        {
            new Capability {
                // Entries that leave out Reserved or EnforcedByProjection get false for both, so
                // only the entries that set them are reserved or enforced by projection. Lookups
                // return the first match, so a new scope must not repeat an existing one, and its
                // position here decides where it is shown.
                Scope = "playback:control", Name = "Playback control",
                Agreeing = "play, pause, skip, seek and change the volume",
                Maturity = "default",
            },
            new Capability {
                Scope = "library:read", Name = "Library",
                Agreeing = "browse your tracks, playlists and metadata",
                Maturity = "default",
            },
            new Capability {
                Scope = "library:write", Name = "Tags",
                Agreeing = "change tags on your files",
                Maturity = "default",
            },
            new Capability {
                Scope = "proxy:lan", Name = "Network devices",
                Agreeing = "make requests to devices on your network",
                Maturity = "default",
            },
            new Capability {
                Scope = "automation:status", Name = "Automation status",
                Agreeing = "see whether automation is available",
                Maturity = "default",
            },
            new Capability {
                Scope = "automation:wake", Name = "Remote wake",
                Agreeing = "wake this computer",
                Maturity = "default",
            },
            new Capability {
                Scope = "automation:scan", Name = "Library maintenance",
                Agreeing = "trigger a library scan",
                Maturity = "default",
            },
            new Capability {
                Scope = "automation:presets", Name = "Saved automations",
                Agreeing = "run a routine you wrote yourself",
                Maturity = "default",
            },
            new Capability {
                Scope = "aria:input", Name = "Remote control",
                Agreeing = "type and click on this computer",
                Maturity = "default",
            },
            // Lab - early words, may not hold.
            new Capability {
                Scope = "render:spout", Name = "Video",
                Agreeing = "show a live picture inside ZalreRio's surfaces",
                Maturity = "lab", EnforcedByProjection = true,
            },
            new Capability {
                Scope = "verbs", Name = "Verbs",
                Agreeing = "post to hub routes its manifest names",
                Maturity = "lab", EnforcedByProjection = true,
            },
            new Capability {
                Scope = "store", Name = "Store",
                Agreeing = "keep a small document on the hub",
                Maturity = "lab",
            },
            new Capability {
                Scope = "settings", Name = "Settings",
                Agreeing = "offer knobs the hub renders",
                Maturity = "lab", EnforcedByProjection = true,
            },
            // Lab - reserved: the word is spoken, nothing backs it.
            new Capability {
                Scope = "audio:tap", Name = "Audio",
                Agreeing = "receive the audio being played",
                Maturity = "lab", Reserved = true,
                ReservedReason = "no in-process audio source exists yet",
            },
            new Capability {
                Scope = "bridge:internet", Name = "Internet",
                Agreeing = "reach the internet through ZalreRio",
                Maturity = "lab", Reserved = true, ReservedReason = "the bridge is not built",
            },
        };

        /// <summary>Whether a scope is one the hub names at all.</summary>
        public static bool IsKnown(string scope) => All.Any(c => c.Scope == scope);

        /// <summary>The table entry for a scope, when the hub names it.</summary>
        public static bool TryGet(string scope, out Capability? capability)
        {
            // The scan uses string equality, which is ordinal and case-sensitive, so a scope must
            // match the table exactly: "Playback:control" or a scope with trailing spaces is not
            // found. A null scope matches no entry and yields false rather than throwing. If two
            // entries ever shared a scope, the earlier one in display order would always win, so
            // scopes must stay unique.
            capability = All.FirstOrDefault(c => c.Scope == scope);
            // True only means the hub names the scope. Reserved entries such as "audio:tap" also
            // return true, so a caller deciding whether something can actually be granted has to
            // check Reserved as well. On false, capability is null.
            return capability != null;
        }
    }
}
