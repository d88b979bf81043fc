/*
 * Describes truedat's four tool modes — preview, apply-decisions, paths and scan — with their
 * command templates, preconditions, expected outputs and next steps. It also installs resolvers
 * that answer those preconditions and launch lookups from TruedatLauncher.Resolve. These resolvers
 * replace any the service already holds instead of chaining to them. So the ffmpeg resolvers,
 * which chain to their predecessors, keep working only when they are installed after these.
 */
namespace ZalreRio.Core
{
    public static class TruedatModes
    {
        public const string Tool = "truedat";

        public static void Register(ToolModeRegistry registry)
        {
            registry.Register(Tool, new[]
            {
                new ToolMode
                {
                    // Preview and scan run asynchronously; apply-decisions and paths run
                    // synchronously.
                    Key = "preview", Label = "Preview", Run = ToolRunKind.Async,
                    Description = "Read-only forecast: what a scan would "
                                  + "analyze, skip, and flag for review.",
                    CommandTemplate = "--preview {longMins} {moods} {exclusions}",
                    Preconditions = new[] { "toolResolved", "libraryXmlFound", "notRunning" },
                    ExpectedOutputs = new[] { "preview.json", "mbxmoods-preview.html" },
                    NextSteps = new[] { "review", "scan" },
                    DefaultProfile = new ExecutionProfile { Visible = true },
                },
                new ToolMode
                {
                    Key = "apply-decisions", Label = "Apply decisions",
                    Run = ToolRunKind.Sync,
                    Description = "Merge a decisions delta into the exclusion "
                                  + "file (truedat owns the merge).",
                    CommandTemplate = "--apply-exclusions {temp} --exclusions {path}",
                    Preconditions = new[] { "toolResolved", "notRunning" },
                    ExpectedOutputs = new[] { "apply-result.json" },
                    NextSteps = new[] { "preview" },
                    DefaultProfile = new ExecutionProfile { Visible = false },
                },
                new ToolMode
                {
                    Key = "paths", Label = "Resolved paths", Run = ToolRunKind.Sync,
                    CaptureStdout = true,
                    Description = "Ask truedat where it resolves each artifact. "
                                  + "Read-only; touches nothing.",
                    CommandTemplate = "--paths --json {moods}",
                    Preconditions = new[] { "toolResolved" },
                    DefaultProfile = new ExecutionProfile { Visible = false },
                },
                new ToolMode
                {
                    Key = "scan", Label = "Run scan", Run = ToolRunKind.Async,
                    Description = "Analyze new/changed tracks into mbxmoods.json.",
                    CommandTemplate = "{args}",
                    Preconditions = new[] { "toolResolved", "libraryXmlFound", "notRunning" },
                    ExpectedOutputs = new[] { "mbxmoods.json" },
                    NextSteps = new[] { "reload" },
                    DefaultProfile = new ExecutionProfile { Visible = true },
                },
            });
        }

        public static void WireResolvers(ToolLifecycleService svc,
            HubSettings settings, IMusicBeeApi api)
        {
            svc.PreconditionResolver = (name) =>
            {
                switch (name)
                {
                    // This check always passes here; the resolver itself does not look for a
                    // running run.
                    case "notRunning":
                        return (true, (string)null);
                    case "toolResolved":
                    case "libraryXmlFound":
                        // Both checks resolve truedat again on each call, which can also write
                        // back an auto-discovered path. toolResolved needs only the executable;
                        // libraryXmlFound needs the XML as well.
                        var st = TruedatLauncher.Resolve(settings, api);
                        return name == "toolResolved"
                            ? (st.ExePath != null, st.Reason)
                            : (st.Available, st.Reason);
                    default:
                        // Unknown precondition names pass.
                        return (true, (string)null);
                }
            };
            svc.LaunchResolver = (mode, args) =>
            {
                // Every mode, whatever its key, gets the same executable and its folder. When
                // truedat is not found, both values are null.
                var st = TruedatLauncher.Resolve(settings, api);
                return (st.ExePath, st.ExePath != null ? System.IO.Path.GetDirectoryName(st.ExePath) : null);
            };
        }
    }

    public sealed class TruedatPathEntry
    {
        public string Key;
        public string Label;
        public string Path;
        public bool Present;
        public string Note;
    }
}
