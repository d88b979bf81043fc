// Custom field providers.
using System.Collections.Generic;

namespace ZalreRio.Core.CustomFields
{
    /// <summary>
    /// Produce and HasData work on one track URL; CandidateTracks yields URLs, and GetCoverage and
    /// Refresh act on the whole provider.
    /// </summary>
    internal interface ICustomFieldProvider
    {
        string Id { get; }

        string DisplayName { get; }

        bool Enabled { get; }

        IReadOnlyList<CustomFieldTarget> Targets { get; }

        IEnumerable<string> CandidateTracks();

        bool HasData(string trackUrl);

        /// <summary>
        /// The return type is a read-only list of strings, so one track can yield several values or
        /// none.
        /// </summary>
        IReadOnlyList<string> Produce(string trackUrl);

        CustomFieldCoverage GetCoverage();

        /// <summary>
        /// Takes no arguments and returns nothing; any state it renews is inside the
        /// implementation.
        /// </summary>
        void Refresh();
    }
}
