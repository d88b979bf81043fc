using System.Collections.Generic;

namespace MusicBeePlugin
{
    // One line of the Charm Manager's list and what its detail panel shows; built by
    // CharmManagerViewModel.Rows from the charm file, its record and the lists.
    public sealed class CharmRow
    {
        public string Id { get; set; }
        public string Kind { get; set; }
        public string PublisherLabel { get; set; }
        public string VersionLabel { get; set; }
        public string StatusLabel { get; set; }
        public string TierLabel { get; set; }
        public string GrantedLabel { get; set; }
        // A charm file that could not be loaded: its path and why.
        public string ManifestPath { get; set; }
        public string LoadError { get; set; }
        // False for a registration whose charm file is gone.
        public bool ManifestOnFile { get; set; }
        public string NoCharmFileNote { get; set; }
        public bool IsRegistered { get; set; }
        public string ManifestHash { get; set; }
        public string CredentialLabel { get; set; }
        public string SignerLabel { get; set; }
        public string ObservedImagePath { get; set; }
        public string LaunchTargetLabel { get; set; }
        public string LaunchFallbackTarget { get; set; }
        public string LaunchFallbackTargetLabel { get; set; }
        public string LaunchNote { get; set; }
        public string LaunchFallbackNote { get; set; }
        public string PlacementsLabel { get; set; }
        public string VerbPathsLabel { get; set; }
        public string SourcesLabel { get; set; }
        public IReadOnlyList<CharmScopeRow> Scopes { get; set; } = new List<CharmScopeRow>();
        public IReadOnlyList<SchemaEntry> Settings { get; set; } = new List<SchemaEntry>();
        public string SettingsNote { get; set; }
        public bool CanApprove { get; set; }
        public string CannotApproveReason { get; set; }
        // "Dismiss" for a request never approved, "Revoke" otherwise.
        public string RevokeVerb { get; set; }
        public bool CanRevoke { get; set; }
        public bool CanBan { get; set; }
        public string CannotBanReason { get; set; }
        public string BanTip { get; set; }
    }

    // One scope of a charm: asked for, granted, declined, banned or licensed, and whether it can be ticked.
    public sealed class CharmScopeRow
    {
        public string Scope { get; set; }
        public string Line { get; set; }
        public string State { get; set; }
        public bool Known { get; set; }
        public bool Requested { get; set; }
        public bool Granted { get; set; }
        public bool Declined { get; set; }
        public bool Banned { get; set; }
        public bool CanGrant { get; set; }
        public string CannotGrantReason { get; set; }
        public string ReleasedLabel { get; set; }
        public string EnforcementLabel { get; set; }
        public string LicenseLabel { get; set; }
    }

    // One charm setting as the detail panel edits it: "charm.<id>.<key>", its declared type and
    // bounds, and the value the charm's store holds (else the declared default).
    public sealed class SchemaEntry
    {
        public string Key { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public List<string> Options { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
        public double? Step { get; set; }
        public object Current { get; set; }
    }

    // The bounds and value a NumericUpDown takes for an int or double setting.
    public sealed class NumberEditor
    {
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; }
        public decimal Increment { get; set; }
        public int DecimalPlaces { get; set; }
        public decimal Value { get; set; }
    }

    // One line of the revoked and banned lists, with the verb that takes it back.
    public sealed class CharmListRow
    {
        public string List { get; set; }
        public string Publisher { get; set; }
        public string Id { get; set; }
        public string Line { get; set; }
        public string Verb { get; set; }
        public string VerbTip { get; set; }
    }
}
