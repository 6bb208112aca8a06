/*
 * Challenge state for an actor is read, accumulated and serialized here. Stat progress lives in a
 * dictionary keyed by ChallengeKey(statId, targetFormId): UpsertChallengeProgress adds to the
 * stored amount, SetChallengeProgress overwrites it, and GetSyncChallenges turns each entry into a
 * ModifyStatChallengeMsg. The debug builders merge several sources into sorted rows. Those sources
 * are the tracked slots, the sent thresholds, the completed set, the wire slot values in the
 * tracker components and the ESM records. A separate helper builds a perk card message that clears
 * the inventory.
 */
using Server76.Common;
using Server76.Logic.Data.Models.DBModels;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using TESForm = Server76.Logic.ESM.ESMProcessor.TESForm;

namespace Server76.Logic.World.Classes
{
    public partial class Actor : TesObject
    {
        /// <summary>
        /// Debug-only enumeration of challenge tracker state. Resolves wire slots back to CHAL form ids.
        /// </summary>
        public List<ChallengeDebugRow> GetChallengeDebugRows()
        {
            ESMDataService dataService = worldState.DataService;

            // Build lookups: FormId -> tracked slot
            Dictionary<uint, TrackedChallengeSlot> trackedByFormId = TrackedChallenges.ToList().GroupBy(t => t.FormId).ToDictionary(g => g.Key, g => g.First());
            // Copying SentChallenges into a dictionary means later lookups work on a fixed view
            // instead of the live collection.
            Dictionary<uint, (uint Threshold, byte Unknown)> sentSnapshot = SentChallenges.ToDictionary(kv => kv.Key, kv => kv.Value);
            HashSet<uint> completedSnapshot;

            // Of all the sources, only CompletedChallenges is copied under a lock, and the lock is
            // held just for the copy.
            lock (CompletedChallenges)
                completedSnapshot = CompletedChallenges.ToHashSet();

            // Wire slot tracking for within-session progress (used to pair a CHAL form id back to its slot value).
            Dictionary<uint, uint> lastWrittenSlotPerFormId = new Dictionary<uint, uint>();

            // The scan covers a fixed range of component ids, and each component holds
            // ChallengeTrackerEntriesPerComponent slots.
            for (uint compId = ChallengeTrackerBaseComponentId; compId < (ChallengeTrackerBaseComponentId + ChallengeTrackerComponentCount); compId++)
            {
                // A component id that has no component on this actor is skipped.
                PlayerPrivateChallengeComponent comp = GetComponent<PlayerPrivateChallengeComponent>(compId);
                if (comp == null) continue;
                for (int i = 0; i < ChallengeTrackerEntriesPerComponent; i++)
                {
                    uint value = comp.Get(i);
                    // A zero value marks an empty slot, so it produces no row.
                    if (value == 0) continue;
                    // globalIndex = ((compId - base) * 63) + i
                    uint globalIndex = (uint)((compId - ChallengeTrackerBaseComponentId) * ChallengeTrackerEntriesPerComponent + i);
                    uint formId = dataService.GetFormIDByWireIndex(globalIndex, Server76.Common.Common.WorldSpaceSignature.CHAL);
                    // A form id of 0 means the wire index has no CHAL form, so the value is
                    // dropped.
                    if (formId == 0) continue;
                    // If two slots resolve to the same form id, the later slot's value wins.
                    lastWrittenSlotPerFormId[formId] = value;
                }
            }

            // Union of all CHAL ids we know about
            IEnumerable<uint> unionIds = sentSnapshot.Keys.Concat(trackedByFormId.Keys).Concat(completedSnapshot).Concat(lastWrittenSlotPerFormId.Keys)
                .Distinct();

            List<ChallengeDebugRow> rows = new List<ChallengeDebugRow>();
            foreach (uint formId in unionIds)
            {
                CHAL chal = dataService.Get<CHAL>(formId);
                trackedByFormId.TryGetValue(formId, out TrackedChallengeSlot tracked);
                // This flag only reports whether the form id appears in the sent snapshot. The
                // tuple's byte field is not used in the row.
                bool sentSceneParticipant = sentSnapshot.TryGetValue(formId, out (uint seenThreshold, byte seenByte) snap);

                // Threshold resolution order: tracked (server tracking) > sent snapshot > ESM fallback
                uint threshold = tracked?.Threshold ?? (sentSceneParticipant ? snap.seenThreshold : 0);
                // The ESM fallback tries Requiredcount first, then the GLOB named by
                // Requiredcountglobal, with its float cast to uint. For example, Requiredcount 0
                // and a global of 25.0 give a threshold of 25. Otherwise the threshold stays 0.
                if (threshold == 0 && chal != null)
                    threshold = chal.Requiredcount != 0 ? chal.Requiredcount
                        : (chal.Requiredcountglobal != 0 ? (uint)(dataService.Get<GLOB>(chal.Requiredcountglobal)?.Fltv ?? 0) : 0);

                // Slot resolution runs on its own for every id. When it fails, Slot is an empty
                // string and nothing else in the row changes.
                bool resolved = TryResolveChallengeTrackerSlot(formId, out ushort componentIdDbg, out uint compIdxDbg, out int slotIdxDbg);

                rows.Add(new ChallengeDebugRow
                {
                    FormId = formId,
                    EditorId = chal?.EditorId ?? "?",
                    Name = chal?.Name ?? "",
                    Frequency = chal?.Challengefrequency ?? -1,
                    Category = chal?.Challengecategory ?? -1,
                    Stat = chal?.Trackedstatused?.Trim() ?? "",
                    Value = lastWrittenSlotPerFormId.TryGetValue(formId, out uint v) ? v : 0,
                    Threshold = threshold,
                    Completed = completedSnapshot.Contains(formId),
                    Sent = sentSceneParticipant,
                    Tracked = tracked != null,
                    TargetCount = tracked?.TargetFormIds.Count ?? 0,
                    SubChallenges = chal != null && chal.Subchallengecompletionlist != 0
                        ? dataService.Get<FLST>(chal.Subchallengecompletionlist)?.Formids?.Count(id => id != 0) ?? 0
                        : 0,
                    Slot = resolved ? $"{compIdxDbg}.{slotIdxDbg} (#{componentIdDbg})" : "",
                });
            }

            // Rows are sorted by frequency, then by editor id. Unresolved forms carry -1 and so
            // sort first.
            return rows.OrderBy(r => r.Frequency).ThenBy(r => r.EditorId).ToList();
        }

        public List<ChallengeStatDebugRow> GetChallengeStatDebugRows()
        {
            // The values are copied to a list before sorting, and unknown stat names show as "?".
            return challengeProgress.Values.ToList()
                .OrderBy(p => p.StatID)
                .ThenBy(p => p.TargetFormID)
                .Select(p => new ChallengeStatDebugRow
                {
                    StatId = p.StatID,
                    StatName = ChallengeStatTable.GetStatName(p.StatID) ?? "?",
                    TargetFormId = p.TargetFormID,
                    TargetEditorId = p.TargetFormID == 0 ? "" : (worldState.ESM?.GetRawForm(p.TargetFormID)?.EditorId ?? ""),
                    Amount = p.Amount,
                })
                .ToList();
        }

        // Adds (or creates) a ChallengeStatProgress entry by stat key + target.
        public void UpsertChallengeProgress(ModifyStatChallengeMsg msg)
        {
            // Each (stat, target form) pair owns one entry, so the same stat against different
            // targets is tracked separately.
            ulong key = ChallengeKey(msg.StatID, msg.TargetFormID);
            // A pair with no entry starts from 0.
            uint existing = challengeProgress.TryGetValue(key, out ChallengeStatProgress p) ? p.Amount : 0;
            // The entry is replaced, not mutated. Only Amount accumulates, while TargetID and
            // TargetCounts come from the latest message. For example, a stored 3 plus an incoming
            // 2 gives 5.
            challengeProgress[key] = new ChallengeStatProgress
            {
                StatID = msg.StatID,
                Amount = existing + msg.Amount,
                TargetID = msg.TargetID,
                TargetFormID = msg.TargetFormID,
                TargetCounts = msg.TargetCounts != null ? new List<uint>(msg.TargetCounts) : new List<uint>(),
            };
        }

        // Replace the cumulative progress for a (statId, targetFormId) pair with an absolute value.
        public void SetChallengeProgress(uint statId, uint targetFormId, uint amount)
        {
            // An absolute set clears TargetID to 0 and makes TargetCounts a single element equal
            // to the amount.
            challengeProgress[ChallengeKey(statId, targetFormId)] = new ChallengeStatProgress
            {
                StatID = statId,
                Amount = amount,
                TargetID = 0,
                TargetFormID = targetFormId,
                TargetCounts = new List<uint> { amount },
            };
        }

        // Each entry gets a fresh BaseGameNetworkMessage instance.
        public List<BaseGameNetworkMessage> GetSyncChallenges()
        {
            List<BaseGameNetworkMessage> messages = new List<BaseGameNetworkMessage>();
            // One message is built per progress entry, in dictionary order.
            foreach (ChallengeStatProgress progress in challengeProgress.Values)
                messages.Add(MessageTransformer.New<ModifyStatChallengeMsg>(item =>
                {
                    item.StatID = progress.StatID;
                    item.Amount = progress.Amount;
                    item.TargetID = progress.TargetID;
                    item.TargetFormID = progress.TargetFormID;
                    // Copying the list keeps the outgoing message from sharing TargetCounts with
                    // the stored progress.
                    item.TargetCounts = new List<uint>(progress.TargetCounts);
                    // The count travels as a ushort, so it is truncated when it exceeds ushort
                    // range.
                    item.uitargetCount = (ushort) progress.TargetCounts.Count;
                }));
            return messages;
        }

        /// <summary>
        /// Builds a message that wipes every perk card from the player's inventory.
        /// </summary>
        public BaseGameNetworkMessage GetClearInventoryPerkCardChanges()
        {
            return MessageTransformer.New<PerkCardChangesMsg>(item =>
            {
                // Only ClearInventory is set. The other fields of PerkCardNetworkData keep their
                // defaults.
                item.PerkCardNetworkData = new PerkCardNetworkData { ClearInventory = true };
            });
        }
    }
}
