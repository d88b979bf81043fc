using System;
using PRIVIVIK.Cast;

namespace ZalreRio.Core
{
    /// <summary>
    /// The queue mode a Cast start from MusicBee is armed with, as the one-time intent ("mode:token") that
    /// Cast Control opens with; the caller keeps the latest and consumes it once.
    /// </summary>
    public sealed class ConsoleStartIntent
    {
        public static ConsoleStartIntent Shared { get; } = new ConsoleStartIntent();

        public string Arm(CastQueueMode mode)
        {
            return NativeCastQueueConfiguration.ModeText(mode) + ":" + Guid.NewGuid().ToString("N");
        }
    }
}
