/*
 * Clears the story teller's quest targets, reports their removal to the quest manager, and
 * provides small helpers for script events. ClearAllTargets turns the objective targets into
 * removal records, empties both target collections, then passes the records to SendTargets. A
 * static table maps alias event kinds to script event names. The other helpers resolve alias
 * entities, positions, stages and the owner's item counts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.StoryTeller
{
    public sealed partial class StoryTeller
    {
        // -- Targets ---------------------------------------------------
        private void ClearAllTargets()
        {
            if (objectiveTargets.Count == 0)
                return;

            // The removal records must be built before the clear below, or the instance IDs and
            // quest keys would be lost.
            var removed = objectiveTargets.Values.Select(t => new LargeDataQuestTargetUpdate.RemovedTarget()
            {
                TargetInstanceID = t.TargetInstanceID,
                _QuestKey = t._QuestKey
            }).ToList();

            objectiveTargets.Clear();
            questTargets.Clear();
            SendTargets(removed);
        }

        private void SendTargets(List<LargeDataQuestTargetUpdate.RemovedTarget> removed)
            => world.QuestManager.UpdateQuestTargetList(Owner, questTargets.ToList(), removed);

        // Maps each alias event kind to the script event names that count as that event.
        private static readonly Dictionary<string, string[]> AliasScriptEventNames = new()
        {
            ["read"]        = new[] { "OnRead", "OnPlayerHolotape" },
            ["activated"]   = new[] { "OnActivate", "OnRead", "OnOpen", "DoorPortalScript", "ChallengeMessageOnActivate" },
            ["pickedup"]    = new[] { "OnPickUp", "OnItemAdded", "OnActivate", "InventoryManagement", "OnPlayerHolotape", "OnContainerChangedTo" },
            ["bounds"]      = new[] { "OnTriggerEnter", "OnTrigger", "VentMarkerScript", "CowerTriggerScript", "StartSceneScript", "IntercomTriggerScript" },
            ["boundsleave"] = new[] { "OnTriggerLeave" },
            ["crafted"]     = new[] { "OnItemCrafted" },
            ["death"]       = new[] { "OnDeath", "OnDying" },
            ["dying"]       = new[] { "OnDeath", "OnDying", "OnEnterBleedout" },
            ["hit"]         = new[] { "OnHit", "AddPlayerOnHit" },
            ["keypad"]      = new[] { "OnKeypadSuccess", "KeypadFurn", "Keypad" },
            ["deposited"]   = new[] { "OnContainerChangedTo", "DropSite" },
            ["furniture"]   = new[] { "OnSit", "OnActivate" },
            ["terminal"]    = new[] { "OnActivate" },
        };

        /// <summary>
        /// The quest index is not used; any script stop ends the whole quest.
        /// </summary>
        private void OnScriptStop(uint questIndex) => StopQuest();

        private bool IsPlayerReference(uint form)
        {
            var signature = world.DataService.GetSignatureByFormID(form);
            // A missing signature gives false rather than failing.
            return signature != null && signature.Signature == WorldSpaceSignature.ACHR;
        }

        private uint ResolveAliasParameter(int alias)
            => GetAliasEntityId((uint)alias);

        private Vector3? ResolvePositionParameter(uint id)
            => ResolvePosition(id);

        private bool IsAssignedStage(int value)
            => value > CurrentStage && value < ushort.MaxValue;

        private int InventoryCount(uint form)
            => (int?)OwnerActor?.Inventory?.GetItem(form)?.Count ?? 0;
    }
}
