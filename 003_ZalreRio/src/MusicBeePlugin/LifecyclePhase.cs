using System.Security.Cryptography;
using MusicBeePlugin;

namespace MusicBeePlugin
{
    /// <summary>
    /// Declared in lifecycle order from Created to Closed. Faulted sits between Started and Closed.
    /// </summary>
    internal enum LifecyclePhase
    {
        Created,    // constructor ran, nothing more
        SetupDone,
        Starting,
        Started,
        Faulted,
        Closed,     // Close ran; this instance is finished, do not reuse
    }

}
