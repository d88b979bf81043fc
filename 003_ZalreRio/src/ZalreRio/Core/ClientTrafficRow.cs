/*
 * Holds one peer's byte counts with a computed total.
 */
namespace ZalreRio.Core
{
    /// One traffic sample for a peer.
    public sealed class ClientTrafficRow
    {
        public string Address { get; internal set; }
        public string Name { get; internal set; }
        public bool IsLocal { get; internal set; }
        public long BytesIn { get; internal set; }
        public long BytesOut { get; internal set; }
        /// <summary>
        /// Converting to decimal first keeps the sum from overflowing, even for two long.MaxValue
        /// counters.
        /// </summary>
        public decimal TotalBytes { get { return (decimal)BytesIn + BytesOut; } }
    }
}
