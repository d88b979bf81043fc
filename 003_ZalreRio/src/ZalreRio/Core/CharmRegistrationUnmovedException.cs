using System.IO;

namespace ZalreRio.Core;

/// <summary>
/// Raised when a charm registration could not move its files into place.
/// </summary>
public sealed class CharmRegistrationUnmovedException : IOException
{
    /// <summary>
    /// Being an IOException, it is caught by any IOException handler.
    /// </summary>
    public CharmRegistrationUnmovedException(string message) : base(message)
    {
    }
}
