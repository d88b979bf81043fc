/*
 * Turns a MusicBee launch outcome into a pass-or-fail restart result with an error message for the
 * UI, and keeps the launch outcome attached.
 */
namespace ZalreRio.Shell;

/// <summary>
/// UI-facing result of relaunching MusicBee only (for Settings maintenance).
/// </summary>
internal sealed record MusicBeeRestartOutcome(
    bool Succeeded,
    string? ErrorMessage = null,
    MusicBeeLaunchOutcome? Launch = null)
{
    /// <summary>
    /// Only Launched counts as success. AlreadyRunning means the running instance never exited, so
    /// it gets a fixed message. Every other status reuses the launch's UserMessage.
    /// </summary>
    internal static MusicBeeRestartOutcome FromLaunch(MusicBeeLaunchOutcome launch) =>
        launch.Status switch
        {
            LaunchResult.Launched => new MusicBeeRestartOutcome(true, null, launch),
            LaunchResult.AlreadyRunning => new MusicBeeRestartOutcome(
                false,
                "MusicBee is still running; the restart did not finish.",
                launch),
            _ => new MusicBeeRestartOutcome(false, launch.UserMessage, launch),
        };
}
