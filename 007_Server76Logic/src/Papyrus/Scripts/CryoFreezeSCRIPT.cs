/*
 * Builds up a freeze value on an actor each time the effect starts and moves the actor into frozen
 * stages as that value grows. Each start adds one to the freeze actor value, multiplies it by
 * frzMod, compares the result with base health, and then sets stage keywords and the animation
 * multiplier. At the higher stage it can also apply a spell. On finish, boolean properties decide
 * whether freeze is cleared or reset to stage one.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class cryoFreezeSCRIPT : ScriptBase
    {
        // Script purpose: cryoFreezeSCRIPT — Effect script.
        // Applies/removes temporary gameplay changes when a magic effect starts and finishes.
        public override void OnEffectStart(Actor target, TesObject effectHost, Actor caster, float magnitude, uint duration) {
            // Example with base health 100 and frzMod 10: freeze 3 gives 30, which is stage one;
            // freeze 6 gives 60, which is stage two.
            uint freezeAv=GetObjectProperty("pFreeze"); if (target==null||freezeAv==0) return; target.TryGetDisplayValue(freezeAv, out float oldFreeze); float freeze=oldFreeze+1; SetValue(target,freezeAv,freeze); float max=target.GetComponent<Data.Snapshots.Components.ActorCoreSnapshotComponent>()?.BaseHealth ?? 0f; if (max<=0) return; float scaledFreeze=freeze*GetIntProperty("frzMod",10);
            // Scaled values of exactly 25% or 50% of health match neither branch. Stage two is
            // skipped once the actor already has the pfrozenState02 keyword.
            if (scaledFreeze>max*.25f && scaledFreeze<max*.5f){ SetKeyword(target,"pfrozenState01",true); SetValue(target,GetObjectProperty("pAnimationMult"),25); }
            else if (scaledFreeze>max*.5f && !(GetObjectProperty("pfrozenState02") is var state2Keyword && state2Keyword!=0 && target.HasKeyword($"0x{state2Keyword:X8}"))){ SetKeyword(target,"pfrozenState01",false); SetKeyword(target,"pfrozenState02",true); uint spell=GetObjectProperty("pCryoFreezeSpell"); if (spell!=0) worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(target,spell,caster??target,1f,0); SetValue(target,GetObjectProperty("pAnimationMult"),100); }
        }
        /// <summary>
        /// CRYOEFFECTREMOVER is checked first. RANK3 applies only to living targets.
        /// </summary>
        public override void OnEffectFinish(Actor target, TesObject effectHost) { if (target==null) return;
            if (GetBooleanProperty("CRYOEFFECTREMOVER",false)) { SetValue(target,GetObjectProperty("pAnimationMult"),100); SetValue(target,GetObjectProperty("pFreeze"),0); }
            else if (GetBooleanProperty("RANK3",false) && !target.IsDead) { SetValue(target,GetObjectProperty("pAnimationMult"),100); SetValue(target,GetObjectProperty("pFreeze"),20); SetKeyword(target,"pfrozenState01",true); SetKeyword(target,"pfrozenState02",false); }
        }
        /// <summary>
        /// Keywords are passed as 0x followed by eight uppercase hex digits.
        /// </summary>
        private void SetKeyword(Actor target,string property,bool enabled){ uint keyword=GetObjectProperty(property); if (keyword==0) return; if(enabled)target.SetKeyword($"0x{keyword:X8}");else target.DeleteKeyword($"0x{keyword:X8}"); }
        /// <summary>
        /// The last argument is the value clamped to the short range.
        /// </summary>
        private static void SetValue(Actor target,uint av,float value){ if(av!=0)target.SetActorValue(av,value,value!=0,0,0,0,(short)Math.Clamp(value,short.MinValue,short.MaxValue)); }
        public cryoFreezeSCRIPT(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        /// <summary>
        /// The Run overloads and Dispose do nothing, so this script acts only through effect start
        /// and finish.
        /// </summary>
        public override void Run(AccountSession session, TesObject tesObject) { }

        public override void Run(Actor actor, TesObject tesObject) { }

        public override void Run(TesObject tesObject) { }

        public override void Dispose() { }
    }
}
