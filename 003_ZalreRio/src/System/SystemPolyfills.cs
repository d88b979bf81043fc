/*
 * An internal argument-name enum and an async dispose contract that returns ValueTask.
 */
using System.Threading.Tasks;

namespace System
{
    internal enum ExceptionArgument
    {
        task,
        source,
        state,
    }

    public interface IAsyncDisposable
    {
        ValueTask DisposeAsync();
    }
}
