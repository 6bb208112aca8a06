/*
 * Reacts to an alpha dog's death. OnActorDeath reads two VMAD properties, scans all AI actors for
 * pack members near the corpse, and swaps each one's combat style. Each swap schedules its own
 * timer to put back the base NPC's style. The only state is what those timer closures capture; the
 * class has no fields.
 */
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// When an alpha dies, every living pack member (carrying the pack keyword)
    /// in the same location and within the pack radius gets the demoralized
    /// combat style for a short while, after which its original style is
    /// restored.
    /// </summary>
    public sealed class ViciousAlphaDogDeathScript : ScriptBase
    {
        /// <summary>
        /// Compared against Vector3.Distance. A member at (300, 300, 0) from a corpse at the origin
        /// is about 424 away and is skipped.
        /// </summary>
        private const float PackRadius = 400f;
        private const double DemoralizedDurationSeconds = 8;

        public override void OnActorDeath(Actor deadActor, TesObject tesObject)
        {
            if (deadActor == null)
                return;
            // Both properties are looked up by name. A value of 0 for either ends the handler with
            // no effect.
            uint packKeyword = GetObjectProperty("pActorTypeViciousDogPack");
            uint demoralizedStyle = GetObjectProperty("pcsViciousDogDemoralized");
            if (packKeyword == 0 || demoralizedStyle == 0)
                return;
            CombatStyle style = worldStateService.DataService.GetCombatStyleData(demoralizedStyle);
            if (style == null)
                return;
            int count = 0;
            foreach (Actor candidate in worldStateService.ActorManager.GetAIActors())
            {
                // The location must match exactly, so an actor in another location is excluded
                // even at close coordinates.
                if (candidate == null || candidate.IsDead || candidate.LocationId != deadActor.LocationId)
                    continue;
                if (Vector3.Distance(candidate.Position, deadActor.Position) > PackRadius)
                    continue;
                // Pack membership is read from the keywords of the candidate's reference form id.
                if (!worldStateService.DataService.GetRawKeywords(candidate.ReferenceFormID).Contains(packKeyword))
                    continue;
                // Apply the demoralized style now; the timer below restores the
                // base NPC's original style.
                uint originalStyle = worldStateService.DataService.GetNPCBaseData(candidate.ReferenceFormID)?.CombatStyle ?? 0;
                candidate.AI?.SetCombatProperties(style);
                count++;
                worldStateService.TimerService.CreateTimer(DemoralizedDurationSeconds, (entityId) =>
                {
                    // The actor is fetched again by id when the timer fires. If it is gone or
                    // dead, or the original style was 0, the demoralized style stays in place.
                    Actor current = worldStateService.ActorManager.GetActor(candidate.EntityId);
                    if (current?.AI != null && !current.IsDead && originalStyle != 0)
                        current.AI.SetCombatProperties(worldStateService.DataService.GetCombatStyleData(originalStyle));
                });
            }
            // Logs only when at least one pack member was affected.
            if (count > 0)
                Logging.Write(LogLevel.Info,
                    "ViciousAlphaDogDeathScript: alpha {0} demoralized {1} nearby pack member(s)",
                    deadActor.EntityId.ToHex(), count);
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// Both arguments are handed to ScriptBase; the handler reads properties and services
        /// through it.
        /// </summary>
        public ViciousAlphaDogDeathScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }
}
