/*
 * Declares an exception that carries a status number and a short code next to its message, and a
 * plain mutable record of a media item's URL, title, artist, cue track and start offset.
 */
using System;
using System.Collections.Concurrent;
using PRIVIVIK;

namespace ZalreRio.REST
{
    internal sealed class PartyMediaException : Exception
    {
        internal int StatusCode { get; }
        internal string Code { get; }
        internal PartyMediaException(int status, string code, string message)
            : base(message) { StatusCode = status; Code = code; }
    }

    internal sealed class PartyMedia
    {
        internal string Url;
        internal string Title;
        internal string Artist;
        internal int CueTrack;
        internal int StartTimeMs;
    }
}
