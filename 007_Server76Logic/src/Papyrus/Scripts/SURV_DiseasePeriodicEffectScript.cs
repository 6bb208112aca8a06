/*
 * Entry points that only log: Init and the object and actor Run overloads write an error-level
 * message on every call, while the session overload and Dispose do nothing.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.Papyrus.Scripts;
public class SURV_DiseasePeriodicEffectScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override void Init() => Logging.Write(LogLevel.Error, "Init called but method is not yet present.");
    public override void Run(AccountSession session, TesObject tesObject)
    {
    }

    public override void Run(TesObject tesObject)
    {
        // The script name comes from the first script entry in the VMAD data, and the object's
        // entity ID is written in hex.
        Logging.Write(LogLevel.Error, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Logging.Write(LogLevel.Error, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
    }
    public override void Dispose() { }
}
