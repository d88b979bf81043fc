/*
 * Holds one prepared follow step, with its source URLs and cue timing, and runs the supplied apply
 * delegate at most once on the thread pool, so every ApplyAsync caller shares one task.
 */
using System;
using System.Threading.Tasks;

namespace ZalreRio.Core {
  public sealed class NativeCastFollowPreparation {
    private Func<Func<bool>, NativeCastFollowResult>? _apply;
    private Task<NativeCastFollowResult>? _pending;
    private readonly object _gate = new();

    public int PhysicalIndex { get; }
    public string RawSourceUrl { get; }
    public string SourceUrl { get; }
    public int CueTrack { get; }
    public long CueStartMs { get; }
    public long DurationMs { get; }

    internal NativeCastFollowPreparation(
        int index,
        string rawSource,
        string source,
        int cueTrack,
        long cueStart,
        long duration,
        Func<Func<bool>, NativeCastFollowResult> apply) {
      PhysicalIndex = index;
      RawSourceUrl = rawSource;
      SourceUrl = source;
      CueTrack = cueTrack;
      CueStartMs = cueStart;
      DurationMs = duration;
      // Rejecting null here lets ApplyAsync call the delegate without checking it.
      _apply = apply ?? throw new ArgumentNullException(nameof(apply));
    }

    public Task<NativeCastFollowResult> ApplyAsync(Func<bool> isCurrent) {
      if (isCurrent == null) throw new ArgumentNullException(nameof(isCurrent));
      Func<Func<bool>, NativeCastFollowResult> apply;
      lock (_gate) {
        // Later calls get the first task back, and their own isCurrent is never used.
        if (_pending != null) return _pending;
        // Copied to a local so the task keeps its delegate after the finally block clears the
        // field.
        apply = _apply!;
        return _pending = Task.Run(() => {
          // If apply throws, the shared task faults, and the delegate reference is dropped either
          // way.
          try { return apply(isCurrent); }
          finally { lock (_gate) _apply = null; }
        });
      }
    }
  }

  public sealed class NativeCastFollowResult {
    public string Outcome { get; }
    public int? PhysicalIndex { get; }
    public string Observation { get; }

    internal NativeCastFollowResult(string outcome, int? index, string observation) {
      Outcome = outcome; PhysicalIndex = index; Observation = observation;
    }
  }
}
