using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ZalreRio.Core
{
    /// <summary>
    /// The charm registry over a charms folder: each charm is its definition file
    /// (&lt;id&gt;.json) joined with its record and the revoked and banned lists kept by
    /// <see cref="CharmRecords"/> in the registrations folder beside it.
    /// </summary>
    public static class CharmRegistry
    {
        private static readonly Logger _logger = HubLogger.GetLogger("CharmRegistry");

        /// <summary>Runs the one-time move of registrations out of charm files.</summary>
        public static void EnsureMigrated(string charmsFolder) => CharmRecordMigration.Run(charmsFolder);

        /// <summary>True while the move has not run to its end and the charm's file still carries
        /// its registration block: replacing the file would lose the part not moved yet.</summary>
        public static bool MoveMayHoldTheFile(string charmsFolder, string id)
        {
            if (File.Exists(Path.Combine(CharmRecords.FolderFor(charmsFolder), CharmRecords.MigrationMarkerName))) return false;
            try { return HoldsBlock(File.ReadAllText(Path.Combine(charmsFolder, FileNameFor(id)))); }
            catch (Exception) { return false; }
        }

        private static bool HoldsBlock(string json)
        {
            using (var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }))
                return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.EnumerateObject().Any(p =>
                    string.Equals(p.Name, "registration", StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.Object);
        }

        /// <summary>The charm file's name for an id; throws ArgumentException for an id that cannot name one.</summary>
        public static string FileNameFor(string id)
        {
            if (!CharmRecords.IsStorableId(id)) throw new ArgumentException("\"" + id + "\" cannot name a charm file", nameof(id));
            return id + ".json";
        }

        /// <summary>Reads the revoked and banned lists; a list that cannot be read is said in its refusal.</summary>
        internal static CharmLists ReadLists(string charmsFolder)
        {
            var lists = new CharmLists();
            lists.RevokedRefusal = ReadList(charmsFolder, CharmRecords.RevokedListName, "revoked", lists.Revoked, out lists.RevokedBusy);
            lists.BannedRefusal = ReadList(charmsFolder, CharmRecords.BannedListName, "ban", lists.Banned, out lists.BannedBusy);
            return lists;
        }

        private static string ReadList(string charmsFolder, string name, string what, List<CharmListEntry> into, out bool busy)
        {
            busy = false;
            var path = CharmRecords.ListPath(charmsFolder, name);
            string text;
            try { text = File.Exists(path) ? File.ReadAllText(path) : null; }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                busy = true;
                return "the " + what + " list could not be read just now";
            }
            CharmListFile list;
            var read = CharmRecords.TryParseList(text, out list);
            if (read == CharmListRead.Unreadable) return "the " + what + " list could not be read";
            if (read == CharmListRead.Newer) return "the " + what + " list was written by a newer build";
            into.AddRange(list.Entries);
            return null;
        }

        /// <summary>
        /// Joins a charm file's manifest with its record and the lists: sets its Registration (the
        /// record's, never a block left in the file), DefinitionHash and Exclusion ("banned",
        /// "revoked" or "lists-unreadable"). Throws CharmFileRefusedException for a record that
        /// cannot be read, CharmFileBusyException for one held open, and
        /// CharmRegistrationUnmovedException while the file still holds a block not yet moved.
        /// </summary>
        internal static void Join(string charmsFolder, string file, string json, CharmManifest m, CharmLists lists)
        {
            if (m.Registration != null && MoveMayHoldTheFile(charmsFolder, m.Id))
                throw new CharmRegistrationUnmovedException("its registration has not been moved out of " + Path.GetFileName(file) + " yet");
            m.Registration = null;
            m.DefinitionHash = CharmRecords.HashOf(json);
            if (!string.Equals(Path.GetFileName(file), m.Id + ".json", StringComparison.OrdinalIgnoreCase))
                return;

            CharmRecord record;
            var read = CharmRecords.TryRead(charmsFolder, m.Id, out record);
            if (read == CharmRecordRead.Busy)
                throw new CharmFileBusyException("the registration record of " + m.Id + " could not be read just now", null);
            if (read == CharmRecordRead.Unreadable || read == CharmRecordRead.Newer)
                throw new CharmFileRefusedException("the registration record of " + m.Id + (read == CharmRecordRead.Newer ? " was written by a newer build" : " could not be read"));
            if (record != null) m.Registration = record.Registration;

            var publisher = m.Registration?.Publisher ?? m.Publisher;
            if (lists.Refusal != null)
            {
                if (!string.IsNullOrEmpty(publisher)) m.Exclusion = "lists-unreadable";
                return;
            }
            m.Exclusion = ExclusionOf(lists, publisher, m.Id, m.Registration?.ManifestHash ?? m.DefinitionHash);
        }

        /// <summary>"banned" for any version on the ban list, "revoked" for the version on the revoked
        /// list (an entry without a hash covers every version), else null.</summary>
        private static string ExclusionOf(CharmLists lists, string publisher, string id, string hash)
        {
            if (lists.Banned.Any(e => CharmRecords.Matches(e, publisher, id))) return "banned";
            if (lists.Revoked.Any(e => CharmRecords.Matches(e, publisher, id)
                    && (string.IsNullOrEmpty(e.ManifestHash) || e.ManifestHash == hash))) return "revoked";
            return null;
        }

        /// <summary>The registered definition: the manifest as JSON without its registration and grants.</summary>
        public static string DefinitionTextAsRegistered(CharmManifest manifest)
        {
            var copy = JsonSerializer.Deserialize<CharmManifest>(JsonSerializer.Serialize(manifest, JsonOptions.Default), JsonOptions.Read);
            copy.Registration = null;
            copy.Grants = null;
            return JsonSerializer.Serialize(copy, JsonOptions.Default);
        }

        public static CharmManifest TryGet(string charmsFolder, string id) => TryGet(charmsFolder, id, out _, out _);

        /// <summary>
        /// The charm under this id, joined with its registration; null when there is no charm file for it.
        /// <paramref name="busy"/>: something could not be read just now; <paramref name="refused"/>:
        /// its record cannot be read at all.
        /// </summary>
        public static CharmManifest TryGet(string charmsFolder, string id, out bool busy, out bool refused)
        {
            busy = false;
            refused = false;
            if (string.IsNullOrEmpty(charmsFolder) || !CharmRecords.IsStorableId(id)) return null;
            var file = Path.Combine(charmsFolder, FileNameFor(id));
            try
            {
                if (!File.Exists(file)) return null;
                var json = File.ReadAllText(file);
                var m = JsonSerializer.Deserialize<CharmManifest>(json, JsonOptions.Read);
                if (m == null || !string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase)) return null;
                var lists = ReadLists(charmsFolder);
                busy = lists.Refusal != null && lists.Busy;
                Join(charmsFolder, file, json, m, lists);
                return m;
            }
            catch (CharmFileRefusedException) { refused = true; }
            catch (JsonException) { }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { busy = true; }
            return null;
        }

        /// <summary>The record as it reads, for a report.</summary>
        public static CharmRecordRead ReadRecordToReport(string charmsFolder, string id, out CharmRecord record)
            => CharmRecords.TryRead(charmsFolder, id, out record);

        /// <summary>A status that holds the id for its publisher.</summary>
        public static bool IsClaimed(string status)
            => string.Equals(status, "active", StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, "pending", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Registers an announced manifest: writes its definition as the charm file and creates or
        /// updates its record. A first registration, one from another hub (the hub was reset) or one
        /// for a changed definition is pending until approved in the Charm Manager; an unchanged one
        /// keeps its state. Banned and revoked charms are refused.
        /// </summary>
        public static RegistryResult Upsert(string charmsFolder, CharmManifest manifest, string hubId)
        {
            var id = manifest.Id;
            var result = new RegistryResult { CharmId = id };
            EnsureMigrated(charmsFolder);
            var lists = ReadLists(charmsFolder);
            if (lists.Refusal != null)
            {
                result.Refusal = lists.Busy ? "REGISTRY_BUSY" : "REGISTRY_RECORD_REFUSED";
                result.RefusalMessage = "'" + id + "' cannot register: " + lists.Refusal + ".";
                return result;
            }
            var definition = DefinitionTextAsRegistered(manifest);
            var hash = CharmRecords.HashOf(definition);
            var exclusion = ExclusionOf(lists, manifest.Publisher, id, hash);
            if (exclusion != null)
            {
                result.Refusal = exclusion == "banned" ? "CHARM_BANNED" : "CHARM_REVOKED";
                result.RefusalMessage = "'" + id + "' is " + exclusion + " on this hub";
                return result;
            }

            CharmRecord record;
            var read = CharmRecords.TryRead(charmsFolder, id, out record);
            if (read == CharmRecordRead.Busy)
            {
                result.Refusal = "REGISTRY_BUSY";
                return result;
            }
            if (read == CharmRecordRead.Unreadable || read == CharmRecordRead.Newer)
                throw new CharmFileRefusedException("the registration record of " + id + " cannot be read");

            var now = DateTime.UtcNow.ToString("o");
            var reg = record?.Registration;
            if (reg == null || !string.Equals(reg.HubId, hubId, StringComparison.Ordinal))
            {
                reg = new CharmRegistration { SchemaVersion = 1, CharmId = id, Status = "pending", HubId = hubId, GrantedScopes = new List<string>() };
                result.Created = true;
            }
            else if (reg.ManifestHash != hash && string.Equals(reg.Status, "active", StringComparison.OrdinalIgnoreCase))
            {
                // The approval was given for another definition.
                reg.Status = "pending";
                reg.Stamp = null;
            }
            reg.RegisteredAt = now;
            reg.ManifestHash = hash;
            reg.Publisher = manifest.Publisher ?? reg.Publisher ?? "";
            if (reg.GrantedScopes != null && manifest.Scopes != null)
                reg.GrantedScopes = reg.GrantedScopes.Where(s => manifest.Scopes.Contains(s)).ToList();

            CharmRecords.WriteIfChanged(Path.Combine(charmsFolder, FileNameFor(id)), definition);
            var fresh = new CharmRecord { SchemaVersion = 1, Id = id, Registration = reg };
            if (record != null || !CharmRecords.CreateRecord(charmsFolder, fresh))
                CharmRecords.WriteRecord(charmsFolder, fresh);
            _logger.Info("charm: {Id} registered, {Status}", id, reg.Status);
            result.Status = reg.Status;
            result.GrantedScopes = reg.GrantedScopes;
            return result;
        }

        /// <summary>
        /// Mints a ticket for an active registration, keeps its digest in the record and returns it;
        /// an earlier ticket stops working. Null when the charm is not active.
        /// </summary>
        public static string ClaimTicket(string charmsFolder, string id)
        {
            CharmRecord record;
            if (CharmRecords.TryRead(charmsFolder, id, out record) != CharmRecordRead.Record
                || !string.Equals(record.Registration.Status, "active", StringComparison.OrdinalIgnoreCase))
                return null;
            var ticket = CharmTicket.Mint();
            record.Registration.TicketDigest = CharmTicket.Digest(ticket);
            record.Registration.TicketDelivered = true;
            CharmRecords.WriteRecord(charmsFolder, record);
            return ticket;
        }

        /// <summary>The charm whose record holds this ticket digest, or null.</summary>
        public static CharmManifest FindByTicketDigest(string charmsFolder, string digest)
        {
            var folder = CharmRecords.FolderFor(charmsFolder ?? "");
            if (string.IsNullOrEmpty(digest) || !Directory.Exists(folder)) return null;
            foreach (var path in Directory.GetFiles(folder, "*.json"))
            {
                var id = Path.GetFileNameWithoutExtension(path);
                CharmRecord record;
                if (CharmRecords.TryRead(charmsFolder, id, out record) == CharmRecordRead.Record
                    && string.Equals(record.Registration.TicketDigest, digest, StringComparison.Ordinal))
                    return TryGet(charmsFolder, id);
            }
            return null;
        }

        /// <summary>Records the image, digest and tier observed for a proc charm's caller. An
        /// unresolved caller (no path) changes nothing.</summary>
        public static void RecordObservation(string charmsFolder, string id, string imagePath, string imageDigest, string tier)
        {
            CharmRecord record;
            if (string.IsNullOrEmpty(imagePath) || CharmRecords.TryRead(charmsFolder, id, out record) != CharmRecordRead.Record) return;
            record.Registration.ObservedImagePath = imagePath;
            record.Registration.ObservedImageDigest = imageDigest;
            record.Registration.Tier = tier;
            CharmRecords.WriteRecord(charmsFolder, record);
        }
    }
}
