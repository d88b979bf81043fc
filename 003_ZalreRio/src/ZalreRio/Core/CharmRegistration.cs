using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalreRio.Core
{
    /// <summary>
    /// One charm's record, kept outside the charm file in <see cref="CharmRecords.FolderName"/>.
    /// </summary>
    public sealed class CharmRecord
    {
        public int SchemaVersion { get; set; }
        public string Id { get; set; }
        public CharmRegistration Registration { get; set; }
    }

    /// <summary>One row in a list file: <c>Publisher</c> and <c>Id</c> name the
    /// charm, <c>ManifestHash</c> the version of it, <c>AtUtc</c> and <c>Reason</c>
    /// keep a line for what is no longer installed.</summary>
    public sealed class CharmListEntry
    {
        public string Publisher { get; set; }
        public string Id { get; set; }
        public string ManifestHash { get; set; }
        public string AtUtc { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>A list file: <see cref="CharmRecords.RevokedListName"/> or <see cref="CharmRecords.BannedListName"/>.</summary>
    public sealed class CharmListFile
    {
        public int SchemaVersion { get; set; }
        public List<CharmListEntry> Entries { get; set; }
    }

    /// <summary>What is there when a registration file is asked for.</summary>
    public enum CharmRecordRead
    {
        /// <summary>No file.</summary>
        Absent,
        /// <summary>A record this build can use.</summary>
        Record,
        /// <summary>There, but not readable; left as it is and never overwritten.</summary>
        Unreadable,
        /// <summary>There, but written by a newer build; left as it is.</summary>
        Newer,
        /// <summary>There, but not open long enough to be read. Nothing about the
        /// record is known, so the caller waits rather than starting one.</summary>
        Busy
    }

    /// <summary>What a list file that was asked for turned out to be.</summary>
    public enum CharmListRead
    {
        /// <summary>No file: the list is empty.</summary>
        Absent,
        /// <summary>A list this build can use.</summary>
        List,
        /// <summary>There, but not readable; the files are left as they are.</summary>
        Unreadable,
        /// <summary>There, but written by a newer build; the files are left as they are.</summary>
        Newer
    }

    /// <summary>
    /// A file this build found is one it must not write over: a record or list it
    /// cannot read, or one a newer build wrote. Rewriting from what this build
    /// believes would lose a fact.
    /// </summary>
    public sealed class CharmFileRefusedException : IOException
    {
        public CharmFileRefusedException(string message) : base(message) { }
    }

    /// <summary>
    /// A registration or list could not be read or rewritten just now, but may be
    /// read in a moment: it is held open by another program.
    /// </summary>
    public sealed class CharmFileBusyException : IOException
    {
        public CharmFileBusyException(string message, Exception inner) : base(message, inner) { }
    }
}
