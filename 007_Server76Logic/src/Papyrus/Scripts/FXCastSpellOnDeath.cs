/*
 * Defines two ScriptBase classes. FXCastSpellOnDeath reacts to an actor's death by looking up a
 * spell form id among the script's object properties, applying it as an instant effect on that
 * actor through the world state service, and then logging the cast. FXCriticalPlasmaScript has no
 * game behavior: its Init and Run overloads each write one Stubbed-level entry on their first call
 * per process.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class FXCastSpellOnDeath : ScriptBase
    {
        public override void OnActorDeath(Actor deadActor, TesObject tesObject)
        {
            if (deadActor == null)
            {
                return;
            }

            // Property names are tried in the order SpellToCast, SpellToApply, Spell, and a value
            // of 0 counts as unset. For example, SpellToCast 0 and SpellToApply 0x1234 give
            // 0x1234, and Spell is never read.
            uint spellFormId = GetObjectProperty("SpellToCast");
            if (spellFormId == 0)
            {
                spellFormId = GetObjectProperty("SpellToApply");
            }

            if (spellFormId == 0)
            {
                spellFormId = GetObjectProperty("Spell");
            }

            // With none of the three set there is no spell to apply, so nothing is applied or
            // logged.
            if (spellFormId == 0)
            {
                return;
            }

            // The dead actor's own EntityId fills both id arguments, with CastingSource.Other and
            // zeros for the last two values.
            worldStateService.AddInstantEffect(
                deadActor,
                deadActor.EntityId,
                spellFormId,
                deadActor.EntityId,
                Server76.Common.Common.CastingSource.Other,
                0f,
                0);

            Logging.Write(LogLevel.Info, "FXCastSpellOnDeath: {0} cast spell {1}",
                deadActor.EntityId.ToHex(), spellFormId.ToHex());
        }

        public override void Dispose()
        {
        }

        public FXCastSpellOnDeath(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }

    public class FXCriticalPlasmaScript : ScriptBase
    {
        /// <summary>
        /// Static and per method, so every FXCriticalPlasmaScript instance shares it.
        /// </summary>
        private static bool _stubLoggedInit;
        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Stubbed, "Init called but method is not yet present.");
            }
        }
        
        private static bool _stubLoggedRun;
            public override void Run(AccountSession? session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                // Reads ESMData.Scripts[0], so at least one script entry is required. A null
                // session gives a null username and id.
                Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session?.AccountInfo.Username, session?.AccountInfo.Id.ToString());
            }
        }
                private static bool _stubLoggedRun2;
        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }
                private static bool _stubLoggedRun3;
        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }
        
        public override void Dispose()
        {
        }

        public FXCriticalPlasmaScript(VMAD esmData, WorldStateService worldStateService) 
            : base(esmData, worldStateService)
        {
        }
    }
}
