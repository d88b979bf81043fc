/*
 * Declares an internal enum of four verdicts, with Allowed as its first value.
 */
namespace ZalreRio.Shell.Smtc;

internal enum RemoteStartVerdict { Allowed, Disabled, NoLocalMusicBee, InFlight }
