/*
 * Admits work items into one of three lanes before queuing them: the shared lane, a small reserve
 * for loopback callers, and a small reserve for addresses with nothing in flight. Lane counters
 * and per-address in-flight counts sit under one lock. Each admitted item frees its slot exactly
 * once, and the rejected callback runs when an item is refused, cannot be queued or is stale.
 */
namespace ZalreRio.REST;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using ZalreRio.Core;

/// <summary>
/// Bounded dispatch authority.
/// </summary>
internal sealed class HttpWorkAdmission
{
    private readonly int _sharedLimit;
    private readonly int _hostLimit;
    private readonly int _newPeerLimit;
    private readonly Func<Action, bool> _queue;
    private readonly Func<Action, bool> _recoveryQueue;
    private readonly object _gate = new();
    /// <summary>
    /// Counts in-flight items per address. An entry is removed when it reaches zero, so a missing
    /// key means that address has nothing running.
    /// </summary>
    private readonly Dictionary<IPAddress, int> _peers = new();
    private int _shared, _host, _newPeer;

    internal HttpWorkAdmission(
        int sharedLimit = 8192,
        int hostLimit = 2,
        int newPeerLimit = 2,
        Func<Action, bool> queue = null,
        Func<Action, bool> recoveryQueue = null)
    {
        if (sharedLimit < 1 || hostLimit < 0 || newPeerLimit < 0) throw new ArgumentOutOfRangeException();
        _sharedLimit = sharedLimit;
        _hostLimit = hostLimit;
        _newPeerLimit = newPeerLimit;
        _queue = queue ?? (work => ThreadPool.QueueUserWorkItem(_ => work()));
        _recoveryQueue = recoveryQueue ?? (work =>
        {
            new Thread(() => work()) { IsBackground = true, Name = "ZalreRio-REST-Recovery" }.Start();
            return true;
        });
    }

    internal int Outstanding { get { lock (_gate) return _shared + _host + _newPeer; } }
    internal int PeerCount { get { lock (_gate) return _peers.Count; } }

    internal bool TryDispatch(IPAddress address, Action work, Action rejected, Func<bool> isCurrent = null)
    {
        address ??= IPAddress.None;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        int lane;
        lock (_gate)
        {
            _peers.TryGetValue(address, out var existing);
            // The reserves are used only once the shared lane is full. With 8192 shared items
            // running, a loopback caller takes lane 1 while _host is below 2, and an address with
            // nothing in flight takes lane 2.
            if (_shared < _sharedLimit) { _shared++; lane = 0; }
            else if (IPAddress.IsLoopback(address) && _host < _hostLimit) { _host++; lane = 1; }
            else if (existing == 0 && _newPeer < _newPeerLimit && !address.Equals(IPAddress.None)) { _newPeer++; lane = 2; }
            else lane = -1;
            if (lane >= 0) _peers[address] = existing + 1;
        }
        if (lane < 0) { rejected(); return false; }

        var released = 0;
        Action release = () =>
        {
            // Both the run wrapper and the queue-failure paths call release; the exchange lets
            // only the first call decrement.
            if (Interlocked.Exchange(ref released, 1) != 0) return;
            lock (_gate)
            {
                if (lane == 0) _shared--;
                else if (lane == 1) _host--;
                else _newPeer--;
                var peers = _peers[address] - 1;
                if (peers == 0) _peers.Remove(address); else _peers[address] = peers;
            }
        };
        Action run = () =>
        {
            try
            {
                if (isCurrent == null || isCurrent()) work();
                else rejected();
            }
            finally { release(); }
        };
        bool queued;
        // Reserve lanes go to the recovery queue, which by default starts its own background
        // thread per item, so they do not wait behind thread-pool work.
        try { queued = (lane == 0 ? _queue : _recoveryQueue)(run); }
        catch { release(); rejected(); return false; }
        if (!queued) { release(); rejected(); }
        return queued;
    }
}
