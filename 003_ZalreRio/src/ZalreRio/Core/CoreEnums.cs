/*
 * Shared enums for reactions, repeat, replay gain, retry steps, shell address refusals, skips,
 * store writes, undo, socket auth and window state. All but WindowState start at 0, so their first
 * member is their default value.
 */
namespace ZalreRio.Core
{
    public enum ReactionType
    {
        Fire,
        Heart,
        Like,
        Dislike,
        Ban
    }

    public enum RepeatMode
    {
        None,
        All,
        One
    }

    public enum ReplayGainMode
    {
        Off,
        Track,
        Album,
        Smart
    }

    public enum RestRetryStep
    {
        Continue,
        BackOff,
        Stop
    }

    public enum ShellAddressRefusal
    {
        None,
        Unreadable,
        NotPaired,
        PairedElsewhere,
        SecretUnreadable
    }

    public enum SkipDecision
    {
        /// <summary>
        /// None is pinned to 0, so a default SkipDecision means no skip; the reasons follow as
        /// DuplicateCooldown 1 through AlreadyPlayed 5.
        /// </summary>
        None = 0,
        DuplicateCooldown,
        Duplicate,
        Banned,
        ZeroLength,
        AlreadyPlayed,
    }

    public enum StoreWriteResult
    {
        Ok,
        TooLarge,
        InvalidJson,
        NoSuchCharm,
        WriteFailed
    }

    public enum UndoKind
    {
        Queue,
        Volume,
        Mute,
        Ban,
        Rating,
        Love,
        Skip
    }

    public enum WebSocketAuthMode
    {
        Auto,
        Clear,
        Restricted
    }

    public enum WindowState
    {
        /// <summary>
        /// Off is -1, so a zero-initialised WindowState reads as Normal, not Off.
        /// </summary>
        Off = -1,
        Normal = 0,
        Fullscreen = 1,
        Desktop = 2,
    }
}
