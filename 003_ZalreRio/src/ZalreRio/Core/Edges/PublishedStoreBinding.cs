namespace ZalreRio.Core.Edges
{
    /// <summary>
    /// Published-store binding: the source a library root resolves to, the
    /// store path to read when that source is the analysis store, and the
    /// bulk generation captured at resolution.
    /// </summary>
    internal sealed class PublishedStoreBinding
    {
        internal PublishedStoreBinding(string source, string storePath, long? generation)
        { Source = source; StorePath = storePath; Generation = generation; }

        /// <summary>companion | store | livedb.</summary>
        internal string Source { get; }
        /// <summary>The store file path; null when none applies.</summary>
        internal string StorePath { get; }
        /// <summary>Bulk generation captured at resolution.</summary>
        internal long? Generation { get; }

        /// <summary>True when the source is the store and a store path is given.</summary>
        internal bool StoreServed => Source == "store" && !string.IsNullOrEmpty(StorePath);
    }
}
