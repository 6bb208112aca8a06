/*
 * Three script classes for the E01B_Encryptid quest push boss, player and pylon states to clients
 * through SetClientScriptState, each tagged with its own Papyrus script name; their ScriptBase
 * lifecycle overrides do nothing. The boss class also changes server-side components.
 * SetVulnerable switches invulnerability and sneaking together from one flag. Hunt gives an idle
 * boss the nearest living player as its combat target. The player and pylon classes only turn a
 * bool into an "active" or "inactive" state.
 */
using System.Collections.Generic;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    // Quests:E01B_Encryptid:AssaultronBossScript
    public class QuestsE01B_EncryptidAssaultronBossScript : ScriptBase
    {
        /// <summary>
        /// Sent with every state change so the client applies the state to this script rather than
        /// to another script on the same entity.
        /// </summary>
        private const string Script = "Quests:E01B_Encryptid:AssaultronBossScript";
        public override void Init() { }
        public override void Run(AccountSession session, TesObject tesObject) { }
        public override void Run(TesObject tesObject) { }
        public override void Run(Actor actor, TesObject tesObject) { }
        public override void Dispose() { }

        /// <summary>
        /// Both component fields take the negation of the flag. vulnerable=true gives
        /// Invulnerable=false, Sneaking=false and the state "vulnerable"; false sets both fields
        /// true and sends "invulnerable". A null boss changes nothing and sends no state.
        /// </summary>
        public void SetVulnerable(Actor boss, bool vulnerable)
        {
            if (boss == null)
            {
                return;
            }

            // The changes are not flagged as updates: clients learn of the switch only through the
            // script state sent at the end.
            boss.UpdateComponent<ActorCoreSnapshotComponent>(
                item =>
                {
                    item.Invulnerable = !vulnerable;
                },
                dontFlagUpdate: true
            );

            boss.UpdateComponent<RemoteServerActorBehaviorComponent>(
                item =>
                {
                    // Sneaking follows the invulnerability flag, so the boss is sneaking exactly
                    // while it cannot be hurt.
                    item.BehaviorComponent.Sneaking = !vulnerable;
                },
                dontFlagUpdate: true
            );

            SetClientScriptState(boss.EntityId, vulnerable ? "vulnerable" : "invulnerable", Script);
        }

        // Targets the nearest living player. Only triggers if not currently engaged.
        public void Hunt(Actor boss, IEnumerable<Actor> players)
        {
            // A null boss, a boss without AI, or a dead boss returns before any target search.
            if (boss?.AI == null || boss.IsDead)
            {
                return;
            }

            // Already has a live target — don't override it.
            if (boss.AI.Combat?.HasTarget ?? false)
            {
                // A null Combat counts as having no target through the ?? false, so the search
                // still runs.
                return;
            }

            // closestDist starts at float.MaxValue, so the first living player always wins the
            // first comparison. Because the test is strict less-than, ties keep the earlier
            // player: distances 12, 5, 5 pick the second player. An empty or all-dead list leaves
            // closest null and the check below exits.
            Actor closest = null;
            float closestDist = float.MaxValue;

            foreach (Actor player in players)
            {
                if (player == null || player.IsDead)
                {
                    continue;
                }

                float dist = System.Numerics.Vector3.Distance(boss.Position, player.Position);
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closest = player;
                }
            }

            if (closest == null)
            {
                return;
            }

            // Both AI calls happen only after a living player was found; otherwise the boss's
            // roaming and target stay as they were.
            boss.AI.SetCanRoam(true);
            boss.AI.SetCombatTarget(closest);
        }

        public QuestsE01B_EncryptidAssaultronBossScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }

    // Quests:E01B_Encryptid:PlayerScript
    public class QuestsE01B_EncryptidPlayerScript : ScriptBase
    {
        private const string Script = "Quests:E01B_Encryptid:PlayerScript";
        public override void Init() { }
        public override void Run(AccountSession session, TesObject tesObject) { }
        public override void Run(TesObject tesObject) { }
        public override void Run(Actor actor, TesObject tesObject) { }
        public override void Dispose() { }

        /// <summary>
        /// A null player is ignored. Otherwise the state is keyed by the player's EntityId under
        /// the PlayerScript name.
        /// </summary>
        public void SetConduit(Actor player, bool active)
        {
            if (player == null)
            {
                return;
            }
            SetClientScriptState(player.EntityId, active ? "active" : "inactive", Script);
        }

        public QuestsE01B_EncryptidPlayerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }

    // Quests:E01B_Encryptid:PylonScript
    public class QuestsE01B_EncryptidPylonScript : ScriptBase
    {
        private const string Script = "Quests:E01B_Encryptid:PylonScript";
        public override void Init() { }
        public override void Run(AccountSession session, TesObject tesObject) { }
        public override void Run(TesObject tesObject) { }
        public override void Run(Actor actor, TesObject tesObject) { }
        public override void Dispose() { }

        /// <summary>
        /// This method takes a raw reference id instead of an Actor, so there is nothing to
        /// null-check and every call sends a state.
        /// </summary>
        public void SetActive(uint pylonModelRef, bool active)
        {
            SetClientScriptState(pylonModelRef, active ? "active" : "inactive", Script);
        }

        public QuestsE01B_EncryptidPylonScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
