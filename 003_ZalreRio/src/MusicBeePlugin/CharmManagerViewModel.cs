/*
 * Carries out the Charm Manager's actions on a charm's stored record and on the revoked and banned
 * list files, and reports each outcome as a CharmActionResult. The actions that edit a record
 * first call EnsureMigrated, then read the record and refuse without writing anything unless a
 * readable record comes back. Scope edits go through EditScopes, which applies one change and then
 * removes from the granted scopes any that are now declined or banned. List actions read both
 * lists and then rewrite only the file they changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalreRio.Core;

namespace MusicBeePlugin
{
    // What a Charm Manager action did: the line shown under the list, green when it went through.
    public sealed class CharmActionResult
    {
        /// <summary>
        /// Ok and Message can only be set through Done and Refused, so every result arrives with
        /// both values set together.
        /// </summary>
        public bool Ok { get; private set; }
        public string Message { get; private set; }

        public static CharmActionResult Done(string message)
        {
            return new CharmActionResult { Ok = true, Message = message };
        }

        public static CharmActionResult Refused(string message)
        {
            return new CharmActionResult { Ok = false, Message = message };
        }
    }

    // The Charm Manager's decisions, written to the charm's record and the revoked and banned
    // lists the registry reads; nothing else changes what a charm may do.
    public static partial class CharmManagerViewModel
    {
        // Grants exactly the ticked scopes the charm asked for and has not had banned, for the
        // definition that was on screen; a charm on the ban or revoked list is refused.
        public static CharmActionResult Approve(string charmsFolder, string id, IEnumerable<string> scopes, string shownHash)
        {
            // The record store is migrated before the record is read, as in EditScopes and
            // AddToList.
            CharmRegistry.EnsureMigrated(charmsFolder);
            CharmRecord record;
            // Any outcome other than Record refuses the approval, and nothing is written.
            if (CharmRegistry.ReadRecordToReport(charmsFolder, id, out record) != CharmRecordRead.Record)
            {
                return CharmActionResult.Refused("'" + id + "' has no readable registration to approve.");
            }
            var manifest = CharmRegistry.TryGet(charmsFolder, id);
            if (manifest != null && manifest.Exclusion != null)
            {
                return CharmActionResult.Refused("'" + id + "' is " + manifest.Exclusion + " on this hub.");
            }
            var reg = record.Registration;
            // A null shownHash skips this check. If the screen showed hash A and the registration
            // now holds B, the approval is refused and the user has to reopen the charm.
            if (shownHash != null && !string.Equals(reg.ManifestHash, shownHash, StringComparison.Ordinal))
            {
                return CharmActionResult.Refused("'" + id + "' registered a changed definition since it was shown; look again before approving.");
            }
            // When the charm file is gone, the manifest is null and nothing counts as asked for,
            // so the approval still succeeds but grants nothing.
            var asked = manifest == null || manifest.Scopes == null ? new List<string>() : manifest.Scopes;
            // Ticked scopes are kept only if they were asked for and are not banned, and
            // duplicates are dropped. For example, with asked [a, b, c], banned [b] and ticked [a,
            // b, d, a], the result is [a].
            reg.GrantedScopes = (scopes ?? Enumerable.Empty<string>())
                .Where(s => asked.Contains(s) && (reg.Banned == null || !reg.Banned.Contains(s)))
                .Distinct().ToList();
            // A scope granted now is removed from Declined, so no scope ends up both granted and
            // declined.
            if (reg.Declined != null)
            {
                reg.Declined = reg.Declined.Where(s => !reg.GrantedScopes.Contains(s)).ToList();
            }
            reg.Status = "active";
            // The stamp is minted again from the id, hub and current manifest hash on every
            // approval.
            reg.Stamp = CharmStamp.Mint(id, reg.HubId, reg.ManifestHash);
            CharmRecords.WriteRecord(charmsFolder, record);
            return CharmActionResult.Done("'" + id + "' approved"
                + (reg.GrantedScopes.Count == 0 ? " with nothing granted." : ": " + string.Join(", ", reg.GrantedScopes) + "."));
        }

        // Puts this version of the charm on the revoked list; a changed definition may register again.
        public static CharmActionResult Revoke(string charmsFolder, string id)
        {
            // Passing true stores the manifest hash in the entry, which ties the revocation to
            // this one definition.
            return AddToList(charmsFolder, id, CharmRecords.RevokedListName, true, null, "revoked");
        }

        // Bans every version of the charm from this publisher.
        public static CharmActionResult BanCharm(string charmsFolder, string id, string reason)
        {
            // Passing false leaves the hash null, so the entry is not tied to one definition.
            return AddToList(charmsFolder, id, CharmRecords.BannedListName, false, reason, "banned");
        }

        public static CharmActionResult UnbanCharm(string charmsFolder, string publisher, string id)
        {
            return RemoveFromList(charmsFolder, publisher, id, CharmRecords.BannedListName, "unbanned");
        }

        public static CharmActionResult Unrevoke(string charmsFolder, string publisher, string id)
        {
            return RemoveFromList(charmsFolder, publisher, id, CharmRecords.RevokedListName, "restored");
        }

        // One scope refused: no longer granted, and asked about again only by a changed definition.
        public static CharmActionResult Decline(string charmsFolder, string id, string scope)
        {
            return EditScopes(charmsFolder, id, reg => reg.Declined = Add(reg.Declined, scope), scope + " declined");
        }

        // One scope never to be granted to this definition, whatever is ticked.
        public static CharmActionResult Ban(string charmsFolder, string id, string scope)
        {
            return EditScopes(charmsFolder, id, reg => reg.Banned = Add(reg.Banned, scope), scope + " banned");
        }

        public static CharmActionResult Unban(string charmsFolder, string id, string scope)
        {
            // If Banned is null, or the scope is not in it, nothing changes, but the record is
            // still rewritten and the action is reported as done. Unbanning does not grant the
            // scope again.
            return EditScopes(charmsFolder, id, reg => reg.Banned?.Remove(scope), scope + " unbanned");
        }

        private static List<string> Add(List<string> scopes, string scope)
        {
            // The list is created when absent and an existing scope is not added twice. It is
            // returned so the caller can assign it back to the registration.
            scopes = scopes ?? new List<string>();
            if (!scopes.Contains(scope)) scopes.Add(scope);
            return scopes;
        }

        private static CharmActionResult EditScopes(string charmsFolder, string id, Action<CharmRegistration> edit, string done)
        {
            CharmRegistry.EnsureMigrated(charmsFolder);
            CharmRecord record;
            if (CharmRegistry.ReadRecordToReport(charmsFolder, id, out record) != CharmRecordRead.Record)
            {
                return CharmActionResult.Refused("'" + id + "' has no readable registration.");
            }
            edit(record.Registration);
            // This runs after every edit: any granted scope that is now declined or banned is
            // removed. If GrantedScopes is null, this step is skipped.
            record.Registration.GrantedScopes?.RemoveAll(s =>
                (record.Registration.Declined != null && record.Registration.Declined.Contains(s))
                || (record.Registration.Banned != null && record.Registration.Banned.Contains(s)));
            CharmRecords.WriteRecord(charmsFolder, record);
            return CharmActionResult.Done("'" + id + "': " + done + ".");
        }

        private static CharmActionResult AddToList(string charmsFolder, string id, string listName, bool thisVersion, string reason, string done)
        {
            CharmRegistry.EnsureMigrated(charmsFolder);
            CharmRecord record;
            if (CharmRegistry.ReadRecordToReport(charmsFolder, id, out record) != CharmRecordRead.Record)
            {
                return CharmActionResult.Refused("'" + id + "' has no readable registration.");
            }
            // If either list cannot be read, the action stops here, so the file is not rewritten
            // holding only the new entry.
            var lists = CharmRegistry.ReadLists(charmsFolder);
            if (lists.Refusal != null)
            {
                return CharmActionResult.Refused("'" + id + "' cannot be " + done + ": " + lists.Refusal + ".");
            }
            var entries = listName == CharmRecords.BannedListName ? lists.Banned : lists.Revoked;
            // A missing publisher is stored as an empty string. The time is written in the
            // round-trip ("o") format, in UTC.
            entries.Add(new CharmListEntry
            {
                Publisher = record.Registration.Publisher ?? "", Id = id,
                ManifestHash = thisVersion ? record.Registration.ManifestHash : null,
                AtUtc = DateTime.UtcNow.ToString("o"), Reason = reason
            });
            // The whole list is rewritten at schema version 1; the other list is left untouched.
            CharmRecords.WriteList(charmsFolder, listName, new CharmListFile { SchemaVersion = 1, Entries = entries });
            return CharmActionResult.Done("'" + id + "' " + done + ".");
        }

        private static CharmActionResult RemoveFromList(string charmsFolder, string publisher, string id, string listName, string done)
        {
            // This step does not read the record, so an entry can be taken off a list even when
            // the charm's registration is unreadable or gone.
            var lists = CharmRegistry.ReadLists(charmsFolder);
            if (lists.Refusal != null)
            {
                return CharmActionResult.Refused("'" + id + "' cannot be " + done + ": " + lists.Refusal + ".");
            }
            var entries = listName == CharmRecords.BannedListName ? lists.Banned : lists.Revoked;
            // Every entry that Matches accepts for this publisher and id is removed. If none
            // match, the action is refused and nothing is written.
            if (entries.RemoveAll(e => CharmRecords.Matches(e, publisher, id)) == 0)
            {
                return CharmActionResult.Refused("'" + id + "' is not on that list.");
            }
            CharmRecords.WriteList(charmsFolder, listName, new CharmListFile { SchemaVersion = 1, Entries = entries });
            return CharmActionResult.Done("'" + id + "' " + done + ".");
        }
    }
}
