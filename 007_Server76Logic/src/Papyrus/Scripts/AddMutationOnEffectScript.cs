/*
 * Adds mutations to the session's active actor from the MutationSpell properties of every script
 * entry named AddMutationOnEffectScript. Only the session overload of Run acts; no other Run
 * overload is overridden here.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Fallout 76 entity script implementation for AddMutationOnEffectScript.
    /// Original script: rest_scripts/scripts/systemscripts/addmutationoneffectscript.psc
    ///
    /// Grants the mutation named by the MutationSpell property to the session's
    /// active actor.
    /// </summary>
    public class AddMutationOnEffectScript : ScriptBase
    {
        public override void Run(AccountSession session, TesObject tesObject)
        {
            VMAD vmad = this.ESMData;
            // With no VMAD data or no active actor, the call returns before reading any property.
            if (vmad == null || session?.ActiveActor == null)
            {
                return;
            }

            foreach (var script in vmad.Scripts)
            {
                // The name comparison is exact and case-sensitive.
                if (script.Scriptname != "AddMutationOnEffectScript")
                {
                    continue;
                }

                foreach (var prop in script.Properties)
                {
                    if (prop.Propertyname == "MutationSpell")
                    {
                        // Each matching property adds one mutation, using its object data's form
                        // id with false as the second argument.
                        session.ActiveActor.AddMutation(prop.Data.ObjectData.FormID, false);
                    }
                }
            }
        }

        public override void Dispose()
        {

        }

        public AddMutationOnEffectScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
