/*
 * Status enums for a batch store and the process that produces it: what is known about the
 * producer, how a result ended, the process and store states, notice level and value shape. Each
 * enum's first member, such as Unknown, Pending or Absent, is its zero default.
 */
namespace ZalreRio.Core.Store
{
    // Whether the produce path has a batch store to write to at all.
    internal enum StoreProducerKnowledge
    {
        Unknown,
        NotFound,
        FoundCapabilityUnknown,
        StoreCapable
    }

    internal enum StoreResultKnowledge
    {
        Pending,
        DiedBeforeFinalizing,
        Completed,
        Failed,
        Interrupted,
        UnknownOutcome
    }

    internal enum StoreProcessState
    {
        Unknown,
        Running,
        Exited
    }

    internal enum StoreNoticeLevel
    {
        Info,
        Warn
    }

    internal enum StoreState
    {
        Absent,
        Empty,
        Older,
        Ready,
        Newer,
        Unreadable
    }

    internal enum StoreShape
    {
        Int,
        Fixed,
        FixedVec,
        IntVec,
        SparseFixedVec
    }
}
