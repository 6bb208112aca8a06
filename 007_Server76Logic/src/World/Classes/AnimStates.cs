/*
 * Static table that lists, for seven animation states, the animation event names matching each
 * state. It holds no logic of its own.
 */
using System.Collections.Generic;

namespace Server76.Logic.World.Classes
{
    /// <summary>
    /// Event names are not unique across states: StaggerMedium and StaggerSmall are listed under
    /// both HitReaction and Stagger, so a reverse lookup by event name can match two states. Names
    /// also differ in case, such as death and DeathAnimation, so matching depends on the string
    /// comparison the caller uses.
    /// </summary>
    public static class AnimStates
    {
        // Maps each AnimState value to the animation event names that trigger it.
        public static readonly Dictionary<AnimState, string[]> Events
            = new Dictionary<AnimState, string[]>
            {
                [AnimState.Death] = new[]
                {
                    "DeathAnimation",
                    "death",
                    "Ragdoll",
                },
                [AnimState.GetUp] = new[]
                {
                    "GetUpStart",
                    "RagdollAndGetUp",
                },
                [AnimState.HitReaction] = new[]
                {
                    "hitReactionStart",
                    "hitFlinchStart",
                    "StaggerMedium",
                    "StaggerSmall",
                    "recoilStart",
                    "FlinchStart",
                },
                [AnimState.Stagger] = new[]
                {
                    "StaggerLarge",
                    "StaggerMedium",
                    "StaggerSmall",
                    "staggerStart",
                },
                [AnimState.Block] = new[]
                {
                    "blockStart",
                },
                [AnimState.WeaponDraw] = new[]
                {
                    "weaponDraw",
                    "weapEquip",
                    "weapForceEquip",
                },
                [AnimState.WeaponSheathe] = new[]
                {
                    "weaponSheathe",
                    "weapUnequip",
                },
            };
    }
}
