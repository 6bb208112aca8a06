using Server76.Common.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class Defaultdismemberonload : ScriptBase
{
    public Defaultdismemberonload(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    /// <summary>
    /// Kills the spawned actor when bKillifNotDead is set. Non-actor objects and actors that are
    /// already dead are left alone, so SetDead is not called on a dead actor here.
    /// </summary>
    public override void OnObjectSpawn(TesObject tesObject)
    {
        //This should be the actor executing the script. It could be another REFR, actor or creature.
        if(tesObject is not Actor actor || actor.IsDead || !GetBooleanProperty("bKillifNotDead"))
            return;
        
        //The actor is not dead yet, so kill it.
        actor.SetDead("DefaultDismemberOnLoad");
    }
    
    public override void Dispose()
    {
    }
}
