/*
 * Applies the pSpell spell to an actor that enters furniture. When bRemoveSpellOnExit is set, the
 * exit handler removes that spell as the actor leaves. Both handlers read the same property, so
 * exit removes the same spell that enter applied.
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
    /// Fallout 76 entity script implementation for AddSpellOnFurnitureEnter.
    /// Original script: rest_scripts/scripts/systemscripts/addspellonfurnitureenter.psc
    ///
    /// Grants pSpell to the actor on furniture enter and, when
    /// bRemoveSpellOnExit is True, removes it again on furniture exit.
    /// </summary>
    public class AddSpellOnFurnitureEnter : ScriptBase
    {
        public override void OnFurnitureEntered(Actor actor, TesObject furniture)
        {
            // The property is read before the actor check. A null actor or a pSpell of 0 ends the
            // call.
            UInt32 spellId = GetObjectProperty("pSpell");
            if (actor == null || spellId == 0)
            {
                return;
            }

            worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(actor, spellId);
            // A null furniture is logged as a null argument instead of a hexadecimal id.
            Logging.Write(LogLevel.INFORMATION, "AddSpellOnFurnitureEnter: applied {0} to {1} from {2}.", TypeHelpers.ToHex(spellId), TypeHelpers.ToHex(actor.EntityId), furniture != null ? TypeHelpers.ToHex(furniture.EntityId) : null);
        }

        public override void OnFurnitureExited(Actor actor, TesObject furniture)
        {
            // bRemoveSpellOnExit defaults to false, so without the property the spell stays on the
            // actor after exit.
            if (actor == null || !GetBooleanProperty("bRemoveSpellOnExit", false))
            {
                return;
            }

            UInt32 spellId = GetObjectProperty("pSpell");
            if (spellId != 0)
            {
                // Removal runs whether or not the enter handler applied the spell for this actor.
                worldStateService.PerkHandler.RemoveMagicEffectsFromSPEL(actor, spellId);
            }
        }

        public override void Dispose()
        {

        }

        public AddSpellOnFurnitureEnter(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
