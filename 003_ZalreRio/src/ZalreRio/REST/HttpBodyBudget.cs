/*
 * Tracks request-body bytes held in memory against two pools under one lock: a shared pool that
 * every lease draws from first, and a host pool that only host leases may spill into. Each request
 * opens a Lease and grows it through TryRetain. Disposing the lease hands all of its bytes back.
 */
namespace ZalreRio.REST;
using System;

/// <summary>
/// Global request-body retention budget.
/// </summary>
internal sealed class HttpBodyBudget
{
    private readonly long _sharedLimit;
    private readonly long _hostLimit;
    private readonly object _gate = new();
    /// <summary>
    /// Bytes held across all live leases. TryRetain never pushes these past their limits, so limit
    /// minus held stays non-negative.
    /// </summary>
    private long _shared;
    private long _host;

    internal HttpBodyBudget(long sharedLimit = 64 * 1024 * 1024, long hostLimit = 8 * 1024 * 1024)
    {
        if (sharedLimit < 0 || hostLimit < 0) throw new ArgumentOutOfRangeException();
        _sharedLimit = sharedLimit;
        _hostLimit = hostLimit;
    }

    internal long RetainedBytes { get { lock (_gate) return _shared + _host; } }
    internal Lease Open(bool isHost) => new(this, isHost);

    internal sealed class Lease : IDisposable
    {
        private readonly HttpBodyBudget _owner;
        private readonly bool _isHost;
        private long _shared, _host;
        private bool _disposed;

        internal Lease(HttpBodyBudget owner, bool isHost)
        {
            _owner = owner;
            _isHost = isHost;
        }

        internal bool TryRetain(int bytes)
        {
            if (bytes < 0) throw new ArgumentOutOfRangeException(nameof(bytes));
            lock (_owner._gate)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(Lease));
                // Shared bytes are taken first and any overflow goes to the host pool. Example:
                // with 100 shared bytes left, retaining 300 takes 100 shared and 200 host. A
                // non-host lease is refused instead, and nothing is recorded.
                var shared = Math.Min((long)bytes, _owner._sharedLimit - _owner._shared);
                var host = bytes - shared;
                if (host > 0 && (!_isHost || host > _owner._hostLimit - _owner._host)) return false;
                _owner._shared += shared; _shared += shared;
                _owner._host += host; _host += host;
                return true;
            }
        }

        public void Dispose()
        {
            lock (_owner._gate)
            {
                // A repeated Dispose returns early, so bytes are never given back twice.
                if (_disposed) return;
                _disposed = true;
                _owner._shared -= _shared;
                _owner._host -= _host;
            }
        }
    }
}
