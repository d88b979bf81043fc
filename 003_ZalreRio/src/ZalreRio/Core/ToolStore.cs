/*
 * Tool warning tiers, run phases from Idle to Failed, and async or sync run kinds; None, Idle and
 * Async are the defaults.
 */
using System.Collections.Concurrent;
using MusicBeePlugin;
using ZalreRio.Core;
namespace ZalreRio.Core
{
    // Declared risk tier for a tool file.
    public enum ToolWarningTier
    {
        None,
        Some,
        Severe,
    }

    public enum ToolPhase
    {
        Idle,
        AwaitingConfirm,
        Running,
        Done,
        Failed,
    }

    public enum ToolRunKind
    {
        Async,
        Sync,
    }

}
