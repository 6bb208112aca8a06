/*
 * Applies a spell to a magic effect's target at the moment the effect finishes. OnEffectFinish
 * reads the SpellToAdd form, applies it through the perk handler and logs the spell and target
 * ids. The Run overloads and Dispose do nothing.
 */
using System;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Fallout 76 magic-effect script implementation for AddSpellOnEffectFinish.
    /// Original script: rest_scripts/scripts/systemscripts/addspelloneffectfinish.psc
    ///
    /// When the effect finishes it casts SpellToAdd on the effect target.
    /// </summary>
    public class AddSpellOnEffectFinish : ScriptBase
    {
        public override void OnEffectFinish(Actor target, TesObject effectHost)
        {
            // The property is read before target is checked. Either a null target or a SpellToAdd
            // of 0 ends the call without effect.
            UInt32 spellId = GetObjectProperty("SpellToAdd");
            if (target == null || spellId == 0)
            {
                return;
            }

            // Each finish applies the spell again; nothing here checks whether the target already
            // has it.
            worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(target, spellId);
            // This is logged only after the spell has been applied.
            Logging.Write(LogLevel.INFORMATION, "AddSpellOnEffectFinish: applied spell {0} to {1}.", TypeHelpers.ToHex(spellId), TypeHelpers.ToHex(target.EntityId));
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

        public AddSpellOnEffectFinish(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
