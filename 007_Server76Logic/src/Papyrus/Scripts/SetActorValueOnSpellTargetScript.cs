using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class SetActorValueOnSpellTargetScript : ScriptBase
{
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
        if (target == null)
            return;

        // This finds this script's entry case-insensitively, then its ActorValuesToSet property,
        // and takes that property's array. Any missing link in the chain yields an empty list, so
        // the loop sets nothing.
        List<VMAD.ScriptpropertiesStruct> actorValues = ESMData?.Scripts?
            .FirstOrDefault(script => string.Equals(script.Scriptname, "SetActorValueOnSpellTargetScript", StringComparison.OrdinalIgnoreCase))?
            .Properties?
            .FirstOrDefault(property => string.Equals(property.Propertyname, "ActorValuesToSet", StringComparison.OrdinalIgnoreCase))?
            .Data?
            .ScriptArray
            ?? [];

        foreach (var actorValue in actorValues)
        {
            // Each array element is a struct with ValueToSet, the actor value form id, and
            // iNewValue. A missing field defaults to 0.
            uint avFormId = actorValue.Properties?
                .FirstOrDefault(property => string.Equals(property.Propertyname, "ValueToSet", StringComparison.OrdinalIgnoreCase))?
                .Data?.ObjectData?.FormID ?? 0;

            int value = actorValue.Properties?
                .FirstOrDefault(property => string.Equals(property.Propertyname, "iNewValue", StringComparison.OrdinalIgnoreCase))?
                .Data?.Int32Data ?? 0;

            // Entries whose form id is 0 are skipped. The third argument is false only when the
            // new value is 0. The last argument clamps the int to the short range: 40000 becomes
            // 32767, while -5 stays -5.
            if (avFormId != 0)
                target.SetActorValue(avFormId, value, value != 0, 0f, 0f, 0f, (short)Math.Clamp(value, short.MinValue, short.MaxValue));
        }
    }

    /// <summary>
    /// With no actor supplied, this overload has no target and does nothing.
    /// </summary>
    public override void Run(TesObject tesObject) { }

    public override void Dispose() { }

    public SetActorValueOnSpellTargetScript(ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
