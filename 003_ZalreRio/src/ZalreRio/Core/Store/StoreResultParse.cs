namespace ZalreRio.Core.Store
{
    /// <summary>
    /// One store-result read: Ok with a record, or refused with a reason,
    /// plus the absence flag.
    /// </summary>
    internal sealed class StoreResultParse
    {
        internal StoreResultRecord Record;
        internal string Refusal;

        /// <summary>
        /// The file (or the store directory) is not there. Distinct from a
        /// present-but-refused file, which also carries a null Record.
        /// </summary>
        internal bool Absent;

        /// <summary>
        /// Ok looks only at Record. Absent and refused reads both report false and are told apart
        /// by Absent.
        /// </summary>
        internal bool Ok { get { return this.Record != null; } }

        /// <summary>
        /// A refusal built here always has Absent false, so it means present but unreadable.
        /// </summary>
        internal static StoreResultParse Refused(string why)
        {
            return new StoreResultParse { Refusal = why };
        }
    }
}
