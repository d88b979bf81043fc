/*
 * Types for access control and cast status in the REST layer. Action categories and profile
 * actions classify a request. The decision and verdict enums carry the results of the auth,
 * profile-gate, pairing and trust checks. CastStatusReport holds one cast session's state in
 * plain, mutable fields.
 */
using System;
using System.Collections.Generic;
using System.Net;
using PRIVIVIK.Cast;
using ZalreRio.Core;

namespace ZalreRio.REST
{
    /// <summary>
    /// Values 0 to 8 are broad groups; 9 to 19 mostly extend their names, such as PlayerVolume 10
    /// beside Player 1. FleetAdmin is 20 and Passive is 21.
    /// </summary>
    public enum ActionCategory
    {
        Read = 0,
        Player = 1,
        Queue = 2,
        Shuffle = 3,
        Metadata = 4,
        Library = 5,
        Playlist = 6,
        PartyGuest = 7,
        System = 8,
        PlayerPlayback = 9,
        PlayerVolume = 10,
        PlayerSeek = 11,
        QueueAdd = 12,
        QueueRemove = 13,
        QueueReorder = 14,
        LibraryTags = 15,
        LibraryDelete = 16,
        PlaylistCreate = 17,
        PlaylistDelete = 18,
        PlaylistModify = 19,
        FleetAdmin = 20,
        Passive = 21,
    }
    public enum ApiKeyRouteAccess
    {
        Read,
        Write,
        Execute,
    }
    public enum AuthDecision
    {
        NotRequired,
        Authorized,
        Challenge,
    }
    public enum BindKind
    {
        StrongWildcard,
        WeakWildcard,
        Localhost,
    }
    /// <summary>
    /// Unclassified is 0, so an unset ProfileAction reads as Unclassified.
    /// </summary>
    public enum ProfileAction
    {
        Unclassified = 0,
        Read = 1,
        PlayerQueue = 2,
        GuestParticipation = 3,
        LibraryWrite = 4,
        PlaylistWrite = 5,
        Administration = 6,
        Rpc = 7,
    }
    internal enum ProfileGateVerdict
    {
        Pass,
        NotAdmitted,
        GuestOnly,
        AdministrationRestricted,
    }
    public enum UserRole
    {
        Anonymous,
        Guest,
        DJ,
    }

    /// <summary>
    /// Explicit values rise from NotPaired 0 to Valid 3, and NotPaired is the default.
    /// </summary>
    public enum SacDecision
    {
        NotPaired = 0,

        Required = 1,

        Invalid = 2,

        Valid = 3,
    }

    /// <summary>
    /// One cast session's operator-facing status.
    /// </summary>
    public struct CastStatusReport
    {
        /// <summary>
        /// The report is a struct, so it is copied when assigned or passed by value; setting a
        /// field on a copy leaves the source unchanged.
        /// </summary>
        public bool HasActive;
        public bool Active;
        public bool Joined;
        public DateTime? ResumeUntilUtc;
        public DateTime? MediaAccessUntilUtc;
        public string AddressText;
        public IPAddress Address;
        public string Name;
        public bool CanObservePlayback;
        public string ReceiverId;
        public string SessionId;
        public string PlayerState;
        public string QueueMode;
        public bool MusicBeeOwned;
        /// <summary>
        /// As a bool?, this can be true, false, or unset, while MusicBeeOwned is only true or
        /// false.
        /// </summary>
        public bool? ReportedMusicBeeOwned;
        public CastControllerIdentity Controller;
        public string StartSource;
        public int ConnectedIdleVersion;
        public string DestinationId;
        public bool IdlePlaybackAvailable;
        public string RemoteQueuePolicy;
        public long? AdmissionSequence;
        public double? Volume;
        public bool? Muted;
        public CastPlaybackSnapshot Playback;
    }

    public enum CastAllowanceChange
    {
        None,
        Set,
        Cleared,
        NotTrusted,
    }
    public enum CastStatusTrustDecision
    {
        Trusted,
        Untrusted,
        Refused,
        SignatureNotVerified,
    }

}
