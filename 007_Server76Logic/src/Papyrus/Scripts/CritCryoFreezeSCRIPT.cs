/*
 * While an effect runs, adds 5 to the target's pFreeze value and sets pAnimationMult to
 * newSpeedPercent, which defaults to 35. When the effect finishes, it takes the 5 back and
 * restores the multiplier to 100.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class critCryoFreezeSCRIPT : ScriptBase
    {
        // Script purpose: critCryoFreezeSCRIPT — Effect script.
        // Applies/removes temporary gameplay changes when a magic effect starts and finishes.
        public override void OnEffectStart(Actor target, TesObject effectHost, Actor caster, float magnitude, uint duration) { if (target==null) return; ModifyActorValue(target, GetObjectProperty("pFreeze"), 5f); SetActorValue(target, GetObjectProperty("pAnimationMult"), GetIntProperty("newSpeedPercent", 35)); }
        public override void OnEffectFinish(Actor target, TesObject effectHost) { if (target==null) return; ModifyActorValue(target, GetObjectProperty("pFreeze"), -5f); SetActorValue(target, GetObjectProperty("pAnimationMult"), 100f); }
        /// <summary>
        /// Clamps the result at 0: a value of 3 becomes 8 on start and 3 again on finish, while a
        /// value of 2 at finish gives -3 and is stored as 0.
        /// </summary>
        private static void ModifyActorValue(Actor actor, uint actorValue, float delta) { if (actorValue==0) return; actor.TryGetDisplayValue(actorValue, out var current); SetActorValue(actor, actorValue, Math.Max(0, current+delta)); }
        /// <summary>
        /// Skips a zero actor-value form; the flag is true for any nonzero value, and the last
        /// argument is the value clamped to the short range, so 40000 is passed as 32767.
        /// </summary>
        private static void SetActorValue(Actor actor, uint actorValue, float value) { if (actorValue!=0) actor.SetActorValue(actorValue, value, value!=0, 0, 0, 0, (short)Math.Clamp(value, short.MinValue, short.MaxValue)); }
        public critCryoFreezeSCRIPT(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        /// <summary>
        /// The Run overloads below and Init do nothing; only the effect start and finish act.
        /// </summary>
        public override void Init() { }

        public override void Run(AccountSession session, TesObject tesObject) { }

        public override void Run(TesObject tesObject) { }

        public override void Run(Actor actor, TesObject tesObject) { }

        public override void Dispose() { }
    }
}
