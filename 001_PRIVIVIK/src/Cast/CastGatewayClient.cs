/*
 * Declares seven enums for cast preparation, selection, queue decisions, queue mode, position,
 * remote policy and native projection; none sets explicit values, so members number from zero in
 * order.
 */
namespace PRIVIVIK.Cast;

using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

/// <summary>
/// Ready comes first, so an unset CastPrepareResult is Ready rather than Unknown.
/// </summary>
public enum CastPrepareResult
{
    Ready,
    Failed,
    Unknown
}

public enum CastSelectionOutcome
{
    Pending,
    Acknowledged,
    Uncertain,
    Refused
}

public enum CastQueueDecision
{
    Accepted,
    Duplicate,
    SessionMismatch,
    Ended,
    RequestConflict,
    Capacity,
    AnchorChanged,
    RevisionChanged,
    AdmissionClosed,
    RequestExpired,
    RequestInvalid
}

public enum CastQueueMode
{
    Shared,
    Dedicated
}

public enum CastQueuePosition
{
    Next,
    Last
}

public enum CastRemoteQueuePolicy
{
    Fifo,
    Lifo,
    AlwaysTail
}

public enum NativeCastProjectionOutcome
{
    Applied,
    Unknown,
    Changed,
    Unavailable,
    Refused,
    Superseded
}
