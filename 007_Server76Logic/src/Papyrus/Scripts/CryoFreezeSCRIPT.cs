/*
 * Raises freeze on the target by one at each effect start and moves the target through two frozen
 * states. Freeze times frzMod (default 10) is compared with the target's base health. The result
 * switches the pfrozenState keywords and the animation multiplier, and at the higher stage it
 * casts a freeze spell. On finish, the script either clears the values or, for a living target
 * with RANK3 set, resets freeze to 20 in the first state.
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
            // Freeze is written before the health check, so a target without base health still
            // gains it. With base health 200 and frzMod 10, freeze 6 gives 60, which enters the
            // first state; freeze 11 gives 110, which enters the second.
            uint pF=GetObjectProperty("pFreeze"); if (target==null||pF==0) return; target.TryGetDisplayValue(pF, out float v0); float v=v0+1; SetValue(target,pF,v); float max=target.GetComponent<Data.Snapshots.Components.ActorCoreSnapshotComponent>()?.BaseHealth ?? 0f; if (max<=0) return; float f=v*GetIntProperty("frzMod",10);
            // Both bounds are strict, so a value exactly at a quarter or half of base health
            // changes nothing; the second stage is skipped once pfrozenState02 is on the target,
            // and the spell uses the target as caster when none is given.
            if (f>max*.25f && f<max*.5f){ SetKeyword(target,"pfrozenState01",true); SetValue(target,GetObjectProperty("pAnimationMult"),25); }
            else if (f>max*.5f && !(GetObjectProperty("pfrozenState02") is var k2 && k2!=0 && target.HasKeyword($"0x{k2:X8}"))){ SetKeyword(target,"pfrozenState01",false); SetKeyword(target,"pfrozenState02",true); uint spell=GetObjectProperty("pCryoFreezeSpell"); if (spell!=0) worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(target,spell,caster??target,1f,0); SetValue(target,GetObjectProperty("pAnimationMult"),100); }
        }
        public override void OnEffectFinish(Actor target, TesObject effectHost) { if (target==null) return;
            // CRYOEFFECTREMOVER takes priority over RANK3; with neither set, all values stay as
            // they are.
            if (GetBooleanProperty("CRYOEFFECTREMOVER",false)) { SetValue(target,GetObjectProperty("pAnimationMult"),100); SetValue(target,GetObjectProperty("pFreeze"),0); }
            else if (GetBooleanProperty("RANK3",false) && !target.IsDead) { SetValue(target,GetObjectProperty("pAnimationMult"),100); SetValue(target,GetObjectProperty("pFreeze"),20); SetKeyword(target,"pfrozenState01",true); SetKeyword(target,"pfrozenState02",false); }
        }
        /// <summary>
        /// Looks up the keyword form from the named property, skips it when 0, and adds or removes
        /// it as "0x" plus eight hex digits.
        /// </summary>
        private void SetKeyword(Actor target,string property,bool enabled){ uint k=GetObjectProperty(property); if (k==0) return; if(enabled)target.SetKeyword($"0x{k:X8}");else target.DeleteKeyword($"0x{k:X8}"); }
        /// <summary>
        /// Same write as the crit freeze script: the flag is true for any nonzero value and the
        /// last argument is clamped to the short range.
        /// </summary>
        private static void SetValue(Actor target,uint av,float value){ if(av!=0)target.SetActorValue(av,value,value!=0,0,0,0,(short)Math.Clamp(value,short.MinValue,short.MaxValue)); }
        public cryoFreezeSCRIPT(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public override void Run(AccountSession session, TesObject tesObject) { }

        public override void Run(Actor actor, TesObject tesObject) { }

        public override void Run(TesObject tesObject) { }

        public override void Dispose() { }
    }
}
