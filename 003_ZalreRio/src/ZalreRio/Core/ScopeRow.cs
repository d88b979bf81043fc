namespace ZalreRio.Core
{
    /// <summary>
    /// One charm scope grant for the Panel surface, pre-split into the scope grant file's columns.
    /// </summary>
    public sealed class ScopeRow
    {
        /// <summary>The grant path exactly as written.</summary>
        public string Path { get; set; }
        public bool Exact { get; set; }
        /// <summary>The granted methods, exactly as written.</summary>
        public string[] Methods { get; set; }
        public string Scope { get; set; }
        /// <summary>The scope file's fourth field, exactly as written.</summary>
        public string Suffix { get; set; }
    }
}
