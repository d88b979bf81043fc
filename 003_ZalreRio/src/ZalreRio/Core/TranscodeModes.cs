/*
 * Registers ffmpeg's "transcode" tool mode and hooks the tool lifecycle service so that this
 * mode's precondition and launch lookups find ffmpeg. WireResolvers wraps whatever resolvers the
 * service already holds: it answers only its own precondition name and mode key and passes
 * everything else on. ResolveFfmpeg does the lookup: a configured path, then ffmpeg.exe beside the
 * resolved truedat executable, then each PATH entry. A discovered path is written back to
 * settings.
 */
using System;
using System.IO;

namespace ZalreRio.Core
{
    public static class TranscodeModes
    {
        public const string Tool = "ffmpeg";
        public const string ModeKey = "transcode";

        private static readonly Logger _log = HubLogger.GetLogger("Transcode");

        /// <summary>
        /// The command copies metadata from the input (-map_metadata 0), encodes audio with {codec}
        /// at compression level 0, and overwrites {dst} (-y). Both paths are quoted.
        /// </summary>
        public static void Register(ToolModeRegistry registry)
        {
            registry.Register(Tool, new[]
            {
                new ToolMode
                {
                    Key = ModeKey, Label = "Transcode",
                    Run = ToolRunKind.Sync,
                    Description =
                        "Convert one source file into a browser-playable copy "
                        + "in the transcode cache.",
                    CommandTemplate =
                        "-hide_banner -loglevel error -i \"{src}\" " +
                        "-map_metadata 0 -c:a {codec} -compression_level 0 -y \"{dst}\"",
                    Preconditions = new[] { "ffmpeg-present" },
                    ExpectedOutputs = new[] { "{dst}" },
                    DefaultProfile = new ExecutionProfile { Background = true, Visible = false },
                },
            });
        }

        public static void WireResolvers(ToolLifecycleService svc,
            HubSettings settings, IMusicBeeApi api)
        {
            // The previous resolvers are captured before replacement, so other names and modes
            // fall through to them. With no previous resolver, unknown preconditions pass and
            // unknown modes get no executable. Resolvers installed after this call that do not
            // chain will replace these.
            var prevPre = svc.PreconditionResolver;
            svc.PreconditionResolver = (name) =>
            {
                if (name == "ffmpeg-present")
                {
                    // ffmpeg is resolved again on every check, so changes to settings or files are
                    // seen.
                    var (p, why) = ResolveFfmpeg(settings, api);
                    return (p != null, why);
                }
                return prevPre != null ? prevPre(name) : (true, (string)null);
            };
            var prevLaunch = svc.LaunchResolver;
            svc.LaunchResolver = (mode, args) =>
            {
                if (mode.Key == ModeKey)
                {
                    var (p, _) = ResolveFfmpeg(settings, api);
                    // The working directory is ffmpeg's own folder, or null when ffmpeg is not
                    // found.
                    return (p, p != null ? Path.GetDirectoryName(p) : null);
                }
                return prevLaunch != null
                    ? prevLaunch(mode, args)
                    : ((string)null, (string)null);
            };
        }

        public static (string Path, string Reason) ResolveFfmpeg(HubSettings settings, IMusicBeeApi api)
        {
            var configured = settings?.Transcode?.FfmpegPath;
            // A configured path is final: if that file does not exist, no fallback search runs.
            if (!string.IsNullOrWhiteSpace(configured))
            {
                if (File.Exists(configured)) return (configured, null);
                return (null, "ffmpeg not found at the configured path: " + configured);
            }

            string exe = null;
            try
            {
                // Resolve returns ExePath even when the library XML is not found, so ffmpeg beside
                // truedat is found whenever truedat itself resolves. Probe errors are only logged.
                var tru = TruedatLauncher.Resolve(settings, api);
                if (tru.ExePath != null)
                {
                    var beside = System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(tru.ExePath) ?? "", "ffmpeg.exe");
                    if (File.Exists(beside)) exe = beside;
                }
            }
            catch (Exception e)
            { _log.Debug("truedat-neighbourhood probe failed: " + e.Message); }

            if (exe == null)
            {
                // PATH entries are checked in order and the first hit wins. Blank entries are
                // skipped and entries that throw are ignored.
                foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
                    .Split(System.IO.Path.PathSeparator))
                {
                    if (string.IsNullOrWhiteSpace(dir)) continue;
                    try
                    {
                        var probe = System.IO.Path.Combine(dir.Trim(), "ffmpeg.exe");
                        if (File.Exists(probe)) { exe = probe; break; }
                    }
                    catch { }
                }
            }
            if (exe == null)
                return (null, "ffmpeg.exe not found (searched transcode.ffmpegPath, "
                              + "alongside truedat, and PATH). See "
                              + "docs/ffmpeg-and-transcoding.md.");

            try
            {
                // The write-back runs only when a storage path is available, and it sets
                // FfmpegPath only when a Transcode section exists. A failure is logged and the
                // found path is still returned.
                var dataPath = api?.Setting_GetPersistentStoragePath();
                if (!string.IsNullOrEmpty(dataPath))
                {
                    _log.Info("Discovered ffmpeg at " + exe + " - writing back to transcode.ffmpegPath");
                    settings.Mutate(dataPath, (s) =>
                    { if (s.Transcode != null) s.Transcode.FfmpegPath = exe; });
                }
            }
            catch (Exception e)
            { _log.Warn("transcode.ffmpegPath write-back failed: " + e.Message); }

            return (exe, null);
        }
    }
}
