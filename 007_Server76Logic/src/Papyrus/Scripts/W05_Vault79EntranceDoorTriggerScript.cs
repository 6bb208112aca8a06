/*
 * Opens a vault entrance trigger's authored doors through the base class's OpenAuthoredDoors,
 * passing an empty list of property names from every entry point. The actor comes from the
 * session's active actor, the object's interacting actor, a direct actor call, or trigger entry.
 */
using System;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class W05_Vault79EntranceDoorTriggerScript : AuthoredTriggerScriptBase
    {
        public override void Init()
        {
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            OpenAuthoredDoors(session?.ActiveActor, tesObject, Array.Empty<string>());
        }

        public override void Run(TesObject tesObject)
        {
            // Acts only when the activation flag is set and clears it afterwards, so each
            // activation opens the doors once.
            if (tesObject?.IsActivated != true)
            {
                return;
            }

            OpenAuthoredDoors(tesObject.InteractingActor, tesObject, Array.Empty<string>());
            tesObject.IsActivated = false;
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            OpenAuthoredDoors(actor, tesObject, Array.Empty<string>());
        }

        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            OpenAuthoredDoors(actor, tesObject, Array.Empty<string>());
        }

        public override void Dispose()
        {
        }

        public W05_Vault79EntranceDoorTriggerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
