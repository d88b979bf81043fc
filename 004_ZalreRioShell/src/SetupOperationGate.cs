namespace ZalreRio.Shell;

/// <summary>
/// One setup operation at a time. <see cref="TryBegin"/> hands out a token; only the
/// current token completes the operation, and <see cref="Invalidate"/> (the window going
/// away) makes every outstanding token stale.
/// </summary>
internal sealed class SetupOperationGate
{
    private readonly object _gate = new();
    private long _next;
    private long _current;

    public bool Busy { get { lock (_gate) return _current != 0; } }

    public bool TryBegin(out long token)
    {
        lock (_gate)
        {
            token = 0;
            if (_current != 0) return false;
            token = _current = ++_next;
            return true;
        }
    }

    public bool Complete(long token)
    {
        lock (_gate)
        {
            if (token == 0 || token != _current) return false;
            _current = 0;
            return true;
        }
    }

    public void Invalidate()
    {
        lock (_gate) { _current = 0; _next++; }
    }
}
