/*
 * Toggles a two-state object by flipping a synced state code between 1 and 4 in the object's
 * ScriptObjectSnapshotComponent, and tells every client to play an open or closed animation. Every
 * Run overload calls ToggleState. ToggleState first offers the activation to the quest manager,
 * then reads isOpen from matching script records in ESMData. Afterwards it clears the activation
 * flag, and HoldForStateReplication briefly raises the flag again on timers. A static per-entity
 * generation counter makes sure only the latest activation's timers act.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Server76.Logic.Papyrus.Scripts
{
    public class Default2StateActivator : ScriptBase
    {
        /// <summary>
        /// Counts activations per entity id across all instances, and a timer callback acts only
        /// when the count it captured is still the latest.
        /// </summary>
        private static readonly ConcurrentDictionary<uint, int> replicationHoldGenerations = new ConcurrentDictionary<uint, int>();

        public override void Init()
        {
            Logging.Write(LogLevel.Notice, "Init called but method is not yet present.");
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            ToggleState(tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            ToggleState(tesObject);
        }

        private void ToggleState(TesObject tesObject)
        {
            if (!tesObject.IsActivated)
            {
                return;
            }
            if (ESMData == null)
            {
                return;
            }
            // A quest that takes the activation wins: the trigger is cleared, and no state change
            // or broadcast happens.
            if (worldStateService.QuestManager.TryQuestActivation(tesObject.InteractingActor, tesObject))
            {
                tesObject.IsActivated = false;
                return;
            }
            // The toggle runs once per script record named Default2StateActivator, so two such
            // records would flip the state twice and broadcast twice.
            foreach (var script in ESMData.Scripts)
            {
                if (script.Scriptname != "Default2StateActivator")
                {
                    continue;
                }
                bool is_open = false;
                // If several isOpen properties exist, the last one wins, and without one is_open
                // stays false.
                foreach (var proerty in script.Properties)
                {
                    if (proerty.Propertyname == "isOpen")
                    {
                        is_open = proerty.Data.BooleanData;
                    }
                }
                // Registers the entity with the object manager so that the indexer lookups below
                // can find it.
                worldStateService.ObjectManager.TrackObject(tesObject.EntityId, tesObject.ResourceId, tesObject.ReferenceFormID, false, new System.Numerics.Vector3(), new System.Numerics.Vector3(), 0, tesObject.FormType);
                var activator = worldStateService.ObjectManager[tesObject.EntityId]?.GetComponent<ScriptObjectSnapshotComponent>();
                // A missing component is enabled and given an empty list, so the empty-list branch
                // below seeds it.
                if (activator == null)
                {
                    worldStateService.ObjectManager[tesObject.EntityId]?.EnableComponent<ScriptObjectSnapshotComponent>();
                    activator = worldStateService.ObjectManager[tesObject.EntityId]?.GetComponent<ScriptObjectSnapshotComponent>();
                    if (activator != null)
                    {
                        activator.CurrentSyncedStates = new List<uint>();
                    }
                }
                // If the object or component is still unavailable, a throwaway list is used: the
                // broadcast still happens but nothing is stored.
                var states = activator?.CurrentSyncedStates ?? new List<uint>();
                bool opening;
                // Example: a stored [1] becomes [4] with opening true, and [4] becomes [1] with
                // opening false. 1 is checked first, so [1, 4] also becomes [4].
                if (states.Count > 0)
                {
                    if (states.Contains(1u))
                    {
                        states.Clear();
                        states.Add(4u);
                        opening = true;
                    }
                    else if (states.Contains(4u))
                    {
                        states.Clear();
                        states.Add(1u);
                        opening = false;
                    }
                    else
                    {
                        // Missing/invalid sync state: trust the place's isOpen authoring hint.
                        opening = !is_open;
                    }
                }
                else
                {
                    // An empty list is seeded from isOpen, true giving [1] and false giving [4],
                    // and the animation sent is the opposite of isOpen.
                    states.Add((uint)(is_open ? 0x01 : 0x04)); // start
                    opening = !is_open;
                }
                var newScriptStates = states;
                worldStateService.ObjectManager[tesObject.EntityId]?.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
                {
                    item.CurrentSyncedStates = newScriptStates;
                    item.CurrentSyncedStatesCount = (ushort)newScriptStates.Count;
                });
                // Every client is told to play the animation matching the new state.
                worldStateService.QueueAll(MessageTransformer.New<ScriptRMIMsgToClient>(item =>
                {
                    item.ScriptRMIMsg = new ScriptRMIMsg
                    {
                        m_entityId = tesObject.EntityId,
                        m_functionName = "OnSyncVariableNetworkChanged",
                        m_scriptName = "Default2StateActivator",
                        paramValues = new List<System.Tuple<byte, object>>{ new System.Tuple<byte, object>(0x2, opening ? "SetOpenAnim" : "SetClosedAnim") }
                    };
                }));
            }
            // Clear the trigger immediately and only flip its latch if no later
            // activation replaced this one while it waited.
            tesObject.IsActivated = false;
            HoldForStateReplication(tesObject);
        }

        /// <summary>
        /// Bumps the entity's generation, then after a 0.01 delay sets IsActivated again unless the
        /// object is disabled, and after a further 0.25 clears it. Example: two quick activations
        /// get generations 1 and 2. The first callback sees 2 and does nothing, so only the second
        /// raises and resets the flag.
        /// </summary>
        private void HoldForStateReplication(TesObject tesObject)
        {
            int generation = replicationHoldGenerations.AddOrUpdate(tesObject.EntityId, 1, (_, current) => current + 1);
            worldStateService.TimerService.CreateTimer(0.01, _ =>
            {
                if (!replicationHoldGenerations.TryGetValue(tesObject.EntityId, out int latestGeneration)
                    || latestGeneration != generation
                    || tesObject.Disabled)
                {
                    return;
                }
                tesObject.IsActivated = true;
                // Hold the latch briefly, then reset it unless a newer activation took over.
                worldStateService.TimerService.CreateTimer(0.25, __ =>
                {
                    if (replicationHoldGenerations.TryGetValue(tesObject.EntityId, out int current) && current == generation)
                    {
                        tesObject.IsActivated = false;
                    }
                });
            });
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            ToggleState(tesObject);
        }

        public override void Dispose()
        {
        }

        public Default2StateActivator(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
