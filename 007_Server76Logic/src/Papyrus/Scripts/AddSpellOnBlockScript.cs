/*
 * Applies a spell to the actor that was hit when the hit was blocked, subject to a chance read
 * from a property. OnHit returns early on an unblocked hit, a null target or a failed roll, and
 * otherwise applies SpellToCast through the perk handler. The Run overloads and Dispose do
 * nothing.
 */
using System;
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Fallout 76 entity script implementation for AddSpellOnBlockScript.
    /// Original script: rest_scripts/scripts/systemscripts/perks/addspellonblockscript.psc
    ///
    /// Casts SpellToCast on the target of a blocked hit, with ChanceToCast probability.
    /// </summary>
    public class AddSpellOnBlockScript : ScriptBase
    {
        public override void OnHit(Actor target, TesObject hitHost, Actor attacker, UInt32 sourceFormId, Boolean isMeleeHit, Boolean wasBlocked)
        {
            if (target == null || !wasBlocked)
            {
                return;
            }

            // Without a ChanceToCast property the chance is 1.
            Single chanceToCast = GetFloatProperty("ChanceToCast", 1f);
            // A chance of 0 or below never casts, and 1 or above skips the roll. Otherwise the
            // cast goes ahead when the random float is at or below the chance; for example, with
            // 0.3 a roll of 0.25 casts and a roll of 0.4 does not.
            if (chanceToCast <= 0f || (chanceToCast < 1f && MersenneRandom.RandomFloat() > chanceToCast))
            {
                return;
            }

            UInt32 spellToCastFormId = GetObjectProperty("SpellToCast");
            if (spellToCastFormId != 0)
            {
                // A SpellToCast of 0 skips the cast. The spell is applied to the actor that was
                // hit, not to the attacker.
                worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(target, spellToCastFormId, null, 1f, 0u);
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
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

        public AddSpellOnBlockScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
