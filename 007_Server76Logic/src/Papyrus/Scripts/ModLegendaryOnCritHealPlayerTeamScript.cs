/*
 * On a critical hit, casts the HealSpell on the attacker and then on every living team member who
 * is in the same location and within the Radius distance. A per-attacker cooldown limits how often
 * this fires. The cooldown map is static, keyed by the attacker's entity id and the effect host's
 * reference form id, and stores the timestamp before which further crits are ignored. The radius
 * is read from a global value that the Radius property points to through a GLOB form.
 */
using System.Collections.Concurrent;
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts
{
    public class ModLegendaryOnCritHealPlayerTeamScript : ScriptBase
    {
        /// <summary>
        /// Stores expiry times in worldStateService.Timestamp units; entries are overwritten here
        /// but never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<(uint AttackerActorId, uint EffectHostFormId), uint> cooldowns = new ConcurrentDictionary<(uint AttackerActorId, uint EffectHostFormId), uint>();

        public override void OnCriticalHit(Actor attacker, TesObject effectHost, Actor target, uint sourceFormId, bool isMeleeHit)
        {
            uint healSpellFormId = GetObjectProperty("HealSpell");
            (uint AttackerActorId, uint EffectHostFormId) key;
            if (attacker == null || attacker.IsDead || healSpellFormId == 0)
                return;

            // A null effect host maps to 0, so all such hosts share one cooldown per attacker.
            key = (attacker.EntityId, effectHost?.ReferenceFormID ?? 0);
            uint timestamp = worldStateService.Timestamp;
            if (cooldowns.TryGetValue(key, out uint expiresAt) && timestamp < expiresAt)
                return;

            float cooldown = GetFloatProperty("Cooldown", 0f);
            // Example: a Cooldown of 2.5 at timestamp 10000 stores 12500, so crits before 12500
            // are ignored. A Cooldown of 0 or less stores nothing and leaves any older entry in
            // place.
            if (cooldown > 0f)
                cooldowns[key] = timestamp + (uint)(cooldown * 1000f);

            worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(attacker, healSpellFormId, attacker, 1f, 0);

            uint teamId = attacker.TeamId;
            // Team ids 0 and uint.MaxValue count as no team, so only the attacker is healed.
            if (teamId == 0 || teamId == uint.MaxValue)
                return;

            float radius = GetRadius();
            // An unknown team yields an empty list.
            foreach (TeamSnapshotComponent.TeamMember member in worldStateService.TeamManager[attacker.TeamId]?.GetTeamMembers() ?? [])
            {
                // The attacker was already healed above.
                if (member.EntityId == attacker.EntityId)
                    continue;

                Actor memberActor = worldStateService.ActorManager.GetPeerActor(member.EntityId);
                if (memberActor == null || memberActor.IsDead || memberActor.LocationId != attacker.LocationId || System.Numerics.Vector3.Distance(memberActor.Position, attacker.Position) > radius)
                    continue;

                worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(memberActor, healSpellFormId, attacker, 1f, 0);
            }
        }

        private float GetRadius()
        {
            uint globalFormId = GetObjectProperty("Radius");
            // Returns 0 when Radius is unset or its form is not a GLOB. With a radius of 0, only
            // members at exactly the attacker's position qualify.
            return globalFormId == 0 || worldStateService.DataService.Get<GLOB>(globalFormId) == null
                ? 0f
                : worldStateService.GlobalValues.GetValue((FormIndexLists.Globals)worldStateService.DataService.GetGLOBIndex(globalFormId));
        }

        public override void Dispose() { }
        public ModLegendaryOnCritHealPlayerTeamScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
