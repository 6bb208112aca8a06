/*
 * Disables activation of an object as it spawns by clearing CanActivate, unless
 * bBlockActivationOnLoad is set false; nothing in this script sets the flag back.
 */
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

public class DefaultBlockActivationOnLoad : ScriptBase
{
    public DefaultBlockActivationOnLoad(ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override void OnObjectSpawn(World.Classes.TesObject tesObject)
    {
        if (tesObject == null)
        {
            return;
        }

        // bBlockActivationOnLoad defaults true.
        if (GetBooleanProperty("bBlockActivationOnLoad", true))
        {
            tesObject.CanActivate = false;
        }
    }

    public override void Dispose()
    {
    }
}
