/*
 * Sets one configured actor value when an effect starts and again when it ends. Both
 * actor-carrying Run overloads write ValueToSetOnStart, and OnEffectFinish writes
 * ValueToSetOnFinish. All three go through SetValue, which reads ActorValueToSet and the value
 * property afresh on each call.
 */
using System;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// DefaultSetActorValueEffectScript — magic effect with VMAD properties `ActorValueToSet`,
/// `ValueToSetOnStart`, and `ValueToSetOnFinish`.
///
/// Running the script sets the actor's named AV to `ValueToSetOnStart`;
/// `OnEffectFinish(target, effectHost)` sets it to `ValueToSetOnFinish`.
/// </summary>
public class Defaultsetactorvalueeffectscript : ScriptBase
{
    public Defaultsetactorvalueeffectscript(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService) {}

    public override void Run(
        Server76.Logic.NetworkHandling.AccountSession session,
        Server76.Logic.World.Classes.TesObject tesObject)
    {
        // A null session yields a null target, which SetValue ignores.
        SetValue(session?.ActiveActor, "ValueToSetOnStart");
    }

    public override void Run(
        Server76.Logic.World.Classes.Actor actor,
        Server76.Logic.World.Classes.TesObject tesObject)
    {
        SetValue(actor, "ValueToSetOnStart");
    }

    public override void OnEffectFinish(Actor target, TesObject effectHost)
    {
        SetValue(target, "ValueToSetOnFinish");
    }

    private void SetValue(Actor target, string valueProperty)
    {
        uint actorValue = GetObjectProperty("ActorValueToSet");
        // An unset actor value or a missing target ends without writing anything.
        if (target == null || actorValue == 0) return;

        float value = GetFloatProperty(valueProperty);
        // The flag is true for any nonzero value; the short argument is the truncated value
        // clamped to short range, so -2.9 gives -2 and 1000000 gives 32767.
        target.SetActorValue(actorValue, value, value != 0f, 0f, 0f, 0f,
            (short)Math.Clamp((int)value, short.MinValue, short.MaxValue));
    }

    /// <summary>
    /// This overload has no actor to write to, so it does nothing.
    /// </summary>
    public override void Run(TesObject tesObject) {}
    public override void Dispose() {}
}
