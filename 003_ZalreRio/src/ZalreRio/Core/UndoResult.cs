/*
 * Holds one undo outcome: whether it was done, its message and the action kind.
 */
namespace ZalreRio.Core
{
    public sealed class UndoResult
    {
        public bool Done;
        public string Message;
        public UndoKind? Kind;
    }
}
