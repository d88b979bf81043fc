/*
 * Collects named actions and runs them once, in order, reporting per-step timing and the first
 * failure. Run checks the cancel callback before each step and stops at the first exception. It
 * hands each finished step's name and elapsed milliseconds to an optional observer. The returned
 * StartupOutcome lists every registered step, including those never reached.
 */
namespace MusicBeePlugin
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;

    // Ordered steps with cancellation checks between them.
    internal sealed class PluginStartupSequence
    {
        private readonly List<KeyValuePair<string, Action>> _steps = new();

        /// <summary>
        /// A sequence runs at most once; a second Run throws.
        /// </summary>
        private bool _ran;

        public PluginStartupSequence Add(string name, Action run)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("step needs a name", nameof(name));
            }

            if (run == null)
            {
                throw new ArgumentNullException(nameof(run));
            }

            this._steps.Add(new KeyValuePair<string, Action>(name, run));
            return this;
        }

        public StartupOutcome Run(
            Func<bool> cancel,
            Action<string, long>? onStepDone = null)
        {
            if (cancel == null)
            {
                throw new ArgumentNullException(nameof(cancel));
            }

            if (this._ran)
            {
                throw new InvalidOperationException(
                    "startup sequence already ran");
            }

            this._ran = true;
            // Results are created for all steps up front, so steps skipped by cancel or failure
            // appear with Ran false.
            var steps = new List<StartupStepResult>(this._steps.Count);
            foreach (var step in this._steps)
            {
                steps.Add(new StartupStepResult { Name = step.Key });
            }

            var outcome = new StartupOutcome { Steps = steps };
            // Exactly one of Completed, Canceled or FailedStep ends up set. With no steps the loop
            // is skipped, cancel is never called, and Completed is true.
            for (var i = 0; i < this._steps.Count; i++)
            {
                // Cancel is consulted before each step, the first included, but not after the
                // last.
                if (cancel())
                {
                    outcome.Canceled = true;
                    return outcome;
                }

                var current = steps[i];
                var clock = Stopwatch.StartNew();
                try
                {
                    // Ran is set before the call, so a step that throws is reported as ran, with
                    // its elapsed time and error.
                    current.Ran = true;
                    this._steps[i].Value();
                    current.ElapsedMs = clock.ElapsedMilliseconds;
                }
                catch (Exception ex)
                {
                    current.ElapsedMs = clock.ElapsedMilliseconds;
                    current.Error = ex;
                    outcome.FailedStep = current.Name;
                    outcome.Error = ex;
                    return outcome;
                }

                try
                {
                    // Only steps that returned normally are reported, and a throwing observer
                    // cannot stop the sequence.
                    onStepDone?.Invoke(current.Name, current.ElapsedMs);
                }
                catch
                {
                    // Diagnostics only.
                }
            }

            outcome.Completed = true;
            return outcome;
        }
    }

    /// <summary>
    /// Per-step record filled in by Run; Error stays null unless that step threw.
    /// </summary>
    internal sealed class StartupStepResult
    {
        public string Name { get; internal set; }

        public long ElapsedMs { get; internal set; }

        public bool Ran { get; internal set; }

        public Exception Error { get; internal set; }
    }

    /// <summary>
    /// Result of Run: the step that failed and its exception, plus the per-step records in
    /// registration order.
    /// </summary>
    internal sealed class StartupOutcome
    {
        public bool Completed { get; internal set; }

        public bool Canceled { get; internal set; }

        public string FailedStep { get; internal set; }

        public Exception Error { get; internal set; }

        public IReadOnlyList<StartupStepResult> Steps { get; internal set; }
    }
}
