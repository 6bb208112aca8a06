/*
 * Tracks a burn buildup on the effect target, held in the actor value named by the Incendiary
 * property. Without RANK2, each effect start below 5 adds one, then schedules a check that zeroes
 * the value if it is still under 5. With RANK2, a start at 5 or more adds the pOnFireState
 * keyword. Finishing the effect under RANK2 sets the buildup to 3 and removes that keyword.
 */
using System;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class IncendiaryBurnSCRIPT : ScriptBase
    {
        public override void OnEffectStart(Actor target, TesObject effectHost, Actor caster, float magnitude, uint duration)
        {
            uint buildup = GetObjectProperty("Incendiary");
            if (target == null || buildup == 0)
                return;

            target.TryGetDisplayValue(buildup, out float current);
            if (!GetBooleanProperty("RANK2") && current < 5f)
            {
                SetBuildup(target, buildup, current + 1f);
                // Example: a buildup of 2 becomes 3 now. If it is still below 5 when the timer
                // fires, it resets to 0; if it has reached 5, it is kept. A disabled target is
                // left untouched.
                worldStateService.TimerService.CreateTimer(1, _ =>
                {
                    if (target.Disabled)
                        return;
                    target.TryGetDisplayValue(buildup, out float buildupLocal);
                    if (buildupLocal < 5f)
                        SetBuildup(target, buildup, 0f);
                });
                return;
            }

            if (GetBooleanProperty("RANK2") && current >= 5f)
            {
                uint onFire = GetObjectProperty("pOnFireState");
                if (onFire != 0)
                    target.SetKeyword($"0x{onFire:X8}");
            }
        }

        public override void OnEffectFinish(Actor target, TesObject effectHost)
        {
            if (target == null || !GetBooleanProperty("RANK2"))
                return;

            uint buildup = GetObjectProperty("Incendiary");
            if (buildup != 0)
                SetBuildup(target, buildup, 3f);

            uint onFire = GetObjectProperty("pOnFireState");
            if (onFire != 0)
                target.DeleteKeyword($"0x{onFire:X8}");
        }

        /// <summary>
        /// A nonzero value sets the flag argument. The value is also passed clamped into the short
        /// range and truncated, so 3f becomes 3.
        /// </summary>
        private static void SetBuildup(Actor target, uint actorValue, float value)
        {
            target.SetActorValue(actorValue, value, value != 0, 0, 0, 0, (short)Math.Clamp(value, short.MinValue, short.MaxValue));
        }

        public override void Run(AccountSession session, TesObject tesObject) { }
        public override void Run(Actor actor, TesObject tesObject) { }
        public override void Run(TesObject tesObject) { }
        public override void Dispose() { }

        public IncendiaryBurnSCRIPT(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
