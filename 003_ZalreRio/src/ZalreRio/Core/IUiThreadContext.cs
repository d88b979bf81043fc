namespace ZalreRio.Core
{
    /// <summary>
    /// A UI synchronization context that can tell whether the calling thread is its UI thread
    /// (UiMarshal then runs the action inline instead of posting and waiting).
    /// </summary>
    public interface IUiThreadContext
    {
        bool IsOnUiThread { get; }
    }
}
