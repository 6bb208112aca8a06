using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Terminal-enter script that sets the configured actor value on the entering
/// player to the configured value.
/// </summary>
public class RSVP02_OnTerminalEnterSetAV(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override void Run(AccountSession session, TesObject tesObject)
    {
        Actor actor = session?.ActiveActor;
        uint avForm = GetObjectProperty("AVToSet");
        // Defaults to 1 when the property is absent.
        int value = GetIntProperty("SetToValue", 1);
        // A missing session actor or an unresolved actor value form id leaves the actor untouched.
        if (actor is null || avForm is 0)
            return;
        // The flag is true for any non-zero value. The short cast keeps only the low 16 bits, so
        // 70000 arrives as 4464.
        actor.SetActorValue(avForm, value, value is not 0, 0, 0, 0, (short)value);
    }

    public override void Dispose() { }
}
