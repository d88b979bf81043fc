using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ZalreRio.Core
{
    /// <summary>One process launch for <see cref="ToolRunner"/>.</summary>
    public class ToolLaunchSpec
    {
        /// <summary>The tool's name: one run per name at a time.</summary>
        public string Name { get; set; }
        public string ExePath { get; set; }
        public string Args { get; set; }
        public string WorkingDirectory { get; set; }
        /// <summary>No window; output is drained into the runner's tail.</summary>
        public bool Hidden { get; set; }
        /// <summary>A visible console waits for a key after the tool exits.</summary>
        public bool PauseOnExit { get; set; }
        /// <summary>RunToCompletion hands back the child's stdout.</summary>
        public bool CaptureStdout { get; set; }
        public ProcessPriorityClass? Priority { get; set; }
    }

    /// <summary>
    /// A named way of running a tool: its command-line template (placeholders in braces), the
    /// preconditions that must hold first, the files it leaves and the modes that usually follow.
    /// </summary>
    public class ToolMode
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        public string CommandTemplate { get; set; }
        public ToolRunKind Run { get; set; }
        public bool CaptureStdout { get; set; }
        public string[] Preconditions { get; set; } = new string[0];
        public string[] ExpectedOutputs { get; set; } = new string[0];
        public string[] NextSteps { get; set; } = new string[0];
        public ExecutionProfile DefaultProfile { get; set; }
    }

    /// <summary>The modes of each tool, by tool name and mode key (both case-insensitive).</summary>
    public class ToolModeRegistry
    {
        private readonly Dictionary<string, Dictionary<string, ToolMode>> _tools =
            new Dictionary<string, Dictionary<string, ToolMode>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Adds <paramref name="modes"/> to <paramref name="tool"/>; a mode with a key already registered replaces it.</summary>
        public void Register(string tool, IEnumerable<ToolMode> modes)
        {
            if (string.IsNullOrEmpty(tool)) throw new ArgumentException("tool name required", nameof(tool));
            lock (_tools)
            {
                if (!_tools.TryGetValue(tool, out var byKey))
                    _tools[tool] = byKey = new Dictionary<string, ToolMode>(StringComparer.OrdinalIgnoreCase);
                foreach (var mode in modes ?? new ToolMode[0])
                    if (!string.IsNullOrEmpty(mode?.Key)) byKey[mode.Key] = mode;
            }
        }
    }

    /// <summary>
    /// What a tool's modes need from the host before they run: whether a named precondition holds
    /// (and why not), and the executable and working folder for a mode with its arguments. Each
    /// tool's WireResolvers sets these, chaining to the resolvers set before it.
    /// </summary>
    public class ToolLifecycleService
    {
        public Func<string, (bool Ok, string Reason)> PreconditionResolver { get; set; }
        public Func<ToolMode, IDictionary<string, string>, (string ExePath, string WorkingDirectory)> LaunchResolver { get; set; }
    }
}
