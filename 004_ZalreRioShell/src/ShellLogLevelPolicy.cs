using PRIVIVIK.Log;

namespace ZalreRio.Shell;

/// <summary>Effective Shell threshold plus the freshness and inheritance context beneath it.</summary>
/// <param name="FollowHub">Whether Shell inherits ZalreRio’s most recent global level announcement.</param>
/// <param name="LocalLevel">The current “Shell override” level retained when following is turned off.</param>
/// <param name="EffectiveLevel">The threshold actually given to Shell’s native log adapter.</param>
/// <param name="Source">Where the most recently inherited level was announced.</param>
/// <param name="IsFresh">Whether the latest announcement was valid and has not since been marked unavailable.</param>
/// <param name="HasInherited">Whether an inherited level has been observed.</param>
internal sealed record ShellLogLevelSnapshot(
    bool FollowHub,
    string LocalLevel,
    LogLevel EffectiveLevel,
    string Source,
    bool IsFresh,
    bool HasInherited)
{
    internal LogLevel? InheritedLevel { get; init; }

    internal string Description
    {
        get
        {
            var level = EffectiveLevel == LogLevel.Warn ? "Warning" : EffectiveLevel.ToString();

            if (!FollowHub) return $"{level} (Shell override)";

            // Source is set only together with the inherited level, so it is read only after this
            // check.
            if (!HasInherited) return $"{level} (fallback; ZalreRio level unavailable)";

            return IsFresh
                ? $"{level} (following ZalreRio on {Source})"
                : $"{level} (last known ZalreRio on {Source}; level unavailable)";
        }
    }
}

/// <summary>
/// Decision for Shell’s native logger.
///
/// Until ZalreRio announces its level, Shell uses its local level.
/// A session that has established an inherited level keeps its last value while following, so a vanished control instance
/// downgrades the reported source rather than reverting to the local override.
/// </summary>
internal sealed class ShellLogLevelPolicy
{
    private readonly object _gate = new();

    private bool _follow;
    private LogLevel _local;
    private LogLevel? _inherited;
    private string _source;
    private bool _fresh;

    internal ShellLogLevelPolicy(bool followHub, string localLevel) => Select(followHub, localLevel);

    internal ShellLogLevelSnapshot Snapshot
    {
        get
        {
            lock (_gate)
            {
                // While following, the inherited level wins and the local level is used only until
                // a first valid announcement. Nothing clears _inherited, so following never
                // reverts to local after that.
                var effective = _follow ? _inherited ?? _local : _local;

                return new(_follow, _local.ToString(), effective, _source, _fresh, _inherited is not null) { InheritedLevel = _inherited };
            }
        }
    }

    internal void Select(bool followHub, string localLevel)
    {
        lock (_gate)
        {
            _follow = followHub;
            // An unrecognised or null local level falls back to Info rather than failing.
            _local = TryParse(localLevel, out var level) ? level : LogLevel.Info;
        }
    }

    internal void Observe(string level, string source)
    {
        lock (_gate)
        {
            // An unparseable announcement marks the state stale but keeps the previous inherited
            // level and source. "verbose" after "debug" leaves Debug in effect, now reported as
            // last known.
            _fresh = TryParse(level, out var parsed);

            if (_fresh)
            {
                _inherited = parsed;
                _source = source;
            }
        }
    }

    internal void MarkUnavailable()
    {
        // Only freshness drops here; the inherited level and source stay in effect.
        lock (_gate) _fresh = false;
    }

    internal static bool TryParse(string? text, out LogLevel level)
    {
        // Matching ignores case and surrounding whitespace. Null falls to the default branch.
        switch (text?.Trim().ToLowerInvariant())
        {
            case "trace": level = LogLevel.Trace; return true;
            case "debug": level = LogLevel.Debug; return true;
            case "info" or "information": level = LogLevel.Info; return true;
            case "warn" or "warning": level = LogLevel.Warn; return true;
            case "error": level = LogLevel.Error; return true;
            default: level = LogLevel.Info; return false;
        }
    }
}
