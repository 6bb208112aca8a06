/*
 * Shows a configured message once a hit leaves a player's health ratio below the Damaged property,
 * keeping at most one pending check per actor. OnHit records the actor in a static set and
 * schedules CheckHealth. CheckHealth either clears the record and stops, or it raises a client
 * global, shows the HUD message, removes a spell's effects and schedules a timer that lowers the
 * global and clears the record. OnEffectFinish also clears the record.
 */
using System;
using System.Collections.Concurrent;
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts
{
    public class PlayerDeathMessageScript : ScriptBase
    {
        /// <summary>
        /// Used as a set of entity IDs, and the byte values are unused. It is static, so every
        /// instance of this script shares it.
        /// </summary>
        private static readonly ConcurrentDictionary<uint, byte> pendingActors = new ConcurrentDictionary<uint, byte>();

        public override void OnHit(Actor target, TesObject hitHost, Actor attacker, uint sourceFormId, bool isMeleeHit, bool wasBlocked)
        {
            // TryAdd fails when the actor already has a cycle pending, so repeated hits schedule
            // only one check until the entry is removed.
            if (target?.Session == null || !pendingActors.TryAdd(target.EntityId, 0))
            {
                return;
            }

            worldStateService.TimerService.CreateTimer(0.01d, _ => CheckHealth(target), false);
        }

        private void CheckHealth(Actor target)
        {
            var coreState = target?.GetComponent<ActorCoreSnapshotComponent>();
            var currentHealth = target?.GetCurrentHP() ?? 0;
            var triggerRatio = GetFloatProperty("Damaged");
            // Ends the cycle with no message when the actor has no session, no core component, a
            // base health of zero or less, no health left, or a ratio at or above Damaged. With
            // Damaged at 0.5, a ratio of 0.3 goes on to the message.
            if (target?.Session == null || coreState == null || coreState.BaseHealth <= 0 || currentHealth <= 0 ||
                (currentHealth / coreState.BaseHealth) >= triggerRatio)
            {
                if (target != null)
                {
                    pendingActors.TryRemove(target.EntityId, out _);
                }
                return;
            }

            var blockedGlobal = GetObjectProperty("MessageBoxTutorialBlocked");
            // The global is raised to 1 here and lowered to 0 by the timer below. A zero form ID
            // sends nothing.
            SendGlobal(target.Session, blockedGlobal, 1f);

            var messageFormId = GetObjectProperty("PlayerDeathMessage");
            if (messageFormId != 0)
            {
                worldStateService.ShowHUDMessage(target.Session, messageFormId);
            }

            var spellFormId = GetObjectProperty("abDeathMessage");
            if (spellFormId != 0)
            {
                worldStateService.PerkHandler.RemoveMagicEffectsFromSPEL(target, spellFormId);
            }

            // The wait comes from a global's server value, with a floor of 0.01. If
            // MessageBoxTutorialWait yields zero, GetGlobalValue returns 0 and the delay becomes
            // 0.01.
            var delay = Math.Max(0.01f, GetGlobalValue(GetObjectProperty("MessageBoxTutorialWait")));
            worldStateService.TimerService.CreateTimer(delay, timerId =>
            {
                // The session may be gone when the timer fires, but the entry is still removed so
                // the actor can start later cycles.
                if (target.Session != null)
                {
                    SendGlobal(target.Session, blockedGlobal, 0f);
                }
                pendingActors.TryRemove(target.EntityId, out _);
            }, false);
        }

        /// <summary>
        /// Maps the form ID to a Globals index through the data service and reads the server-side
        /// value. A zero form ID returns 0 without a lookup.
        /// </summary>
        private float GetGlobalValue(uint formId)
        {
            if (formId == 0)
            {
                return 0f;
            }
            var globalIndex = (Globals)worldStateService.DataService.GetGLOBIndex(formId);
            return worldStateService.GlobalValues.GetValue(globalIndex);
        }

        /// <summary>
        /// Queues a Global-type large data transfer to this session only, holding the single index
        /// and value.
        /// </summary>
        private void SendGlobal(NetworkHandling.AccountSession session, uint formId, float value)
        {
            if (session == null || formId == 0)
            {
                return;
            }

            var globalIndex = (Globals)worldStateService.DataService.GetGLOBIndex(formId);
            worldStateService.QueueService.Queue(session, MessageTransformer.New<StartLargeDataTransferMsg>(item =>
            {
                item.TransferType = LargeDataTransferTypes.Global;
                item.DataStream = new LargeDataGlobalInfo
                {
                    Globals = new System.Collections.Generic.List<LargeDataGlobalInfo.GlobalInfo>
                    {
                        new LargeDataGlobalInfo.GlobalInfo
                        {
                            GlobalIndex = globalIndex,
                            GlobalValue = value
                        }
                    }
                };
            }));
        }

        public override void OnEffectFinish(Actor target, TesObject effectHost)
        {
            if (target != null)
            {
                pendingActors.TryRemove(target.EntityId, out _);
            }
        }

        public override void Run(NetworkHandling.AccountSession session, TesObject tesObject)
        {
        }

        public override void Run(TesObject tesObject)
        {
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
        }

        public override void Dispose()
        {
        }

        public PlayerDeathMessageScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
