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
    /// Fallout 76 entity script implementation for AddSpellOnEffectScript.
    /// Original script: rest_scripts/scripts/systemscripts/addspelloneffectscript.psc
    ///
    /// Two properties drive it:
    ///   ApplyOnServer (bool, default False): the server casts nothing unless this is True.
    ///   OnEffectSpell (spell): the spell cast on the target when ApplyOnServer is True.
    /// </summary>
    public class AddSpellOnEffectScript : ScriptBase
    {
        /// <summary>
        /// Both the session and actor entry points funnel into Apply; the object-only overload does
        /// nothing.
        /// </summary>
        public override void Run(AccountSession session, TesObject tesObject)
        {
            Apply(session?.ActiveActor);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Apply(actor);
        }

        private void Apply(Actor target)
        {
            // ApplyOnServer defaults to false, so a record without it casts nothing here.
            if (target == null || !GetBooleanProperty("ApplyOnServer", false))
            {
                return;
            }

            UInt32 spellId = GetObjectProperty("OnEffectSpell");
            // A set flag with no OnEffectSpell form still casts nothing.
            if (spellId == 0)
            {
                return;
            }

            worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(target, spellId);
            Logging.Write(LogLevel.INFORMATION, "AddSpellOnEffectScript: applied spell {0} to {1}.", TypeHelpers.ToHex(spellId), TypeHelpers.ToHex(target.EntityId));
        }

        public override void Run(TesObject tesObject)
        {

        }
        public override void Dispose()
        {

        }

        public AddSpellOnEffectScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
