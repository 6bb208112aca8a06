/*
 * Opens a keypad's authored doors when a session-bound actor with a positive gate value activates
 * it. The session overload resolves the active actor and defers to the actor overload; Init and
 * the object-only overload log once and do nothing else. Finding and opening the doors is left to
 * OpenAuthoredDoors in the base class, driven by the property name given here.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Vault 79 room-entry keypad. On activation by a session-bound actor whose
    /// W05_PlayerCanAccessVault79Entrance value is set, it opens the doors authored
    /// in the thisDoorToOpen property.
    /// </summary>
    public class W05_RE_V79KeypadActivatorScript : AuthoredTriggerScriptBase
    {
        /// <summary>
        /// These are static once-only log flags, shared across every instance of this class.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun2;

        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Error, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            // A null session yields a null actor, which the actor overload rejects, so no door
            // opens.
            Run(session?.ActiveActor, tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Error, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (actor?.IsSessionBound == true)
            {
                // The test is strictly greater than zero: a value of exactly 0f keeps the doors
                // shut, while 1f opens them.
                if (ActorValue(actor, "W05_PlayerCanAccessVault79Entrance") > 0f)
                {
                    OpenAuthoredDoors(actor, tesObject, "thisDoorToOpen");
                }
            }
        }

        public override void Dispose()
        {
        }

        public W05_RE_V79KeypadActivatorScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
