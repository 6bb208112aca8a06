/*
 * Runs a mirelurk trigger that keeps one mood state, which sets how mirelurks entering or leaving
 * the trigger are treated. Any Run overload switches the state to Angry. Entering as Friendly puts
 * the mirelurk in the friendly faction with aggression 0. Entering as Angry removes that faction
 * and sets aggression 2. Entering as Sleepy marks the actor dead and disables the trigger object.
 * Leaving while Friendly undoes the friendly setup, and actors outside the mirelurk faction are
 * ignored.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class MirelurkHypnosisTowerTrigScript : ScriptBase
{
    /// <summary>
    /// Starts as Friendly because that is the enum's zero member.
    /// </summary>
    private HypnosisState state;

    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public override void Run(AccountSession session, TesObject tesObject) => SetState(HypnosisState.Angry);
    public override void Run(Actor actor, TesObject tesObject) => SetState(HypnosisState.Angry);
    public override void Run(TesObject tesObject) => SetState(HypnosisState.Angry);

    public override void OnTriggerEnter(Actor actor, TesObject tesObject)
    {
        if (!IsMirelurk(actor)) return;
        uint friendlyFaction = GetObjectProperty("DN138MirelurkFaction");
        uint aggression = GetObjectProperty("Aggression");
        switch (state)
        {
            case HypnosisState.Friendly:
                // The faction is added only when the property resolved and the actor lacks it, so
                // entering twice adds no duplicate. A null faction list is created first.
                if (friendlyFaction != 0 && actor.Factions?.Any(item => item.FormID == friendlyFaction) != true)
                    (actor.Factions ??= new()).Add(new Faction { FormID = friendlyFaction, Rank = 0 });
                SetValue(actor, aggression, 0);
                break;
            case HypnosisState.Angry:
                RemoveFriendlyFaction(actor, friendlyFaction);
                SetValue(actor, aggression, 2);
                break;
            case HypnosisState.Sleepy:
                actor.SetDead("MirelurkHypnosisTowerTrigScript");
                tesObject.Disabled = true;
                break;
        }
    }

    public override void OnTriggerLeave(Actor actor, TesObject tesObject)
    {
        // Only the Friendly state changes anything on leave, and it restores the Angry settings.
        if (state != HypnosisState.Friendly || !IsMirelurk(actor)) return;
        RemoveFriendlyFaction(actor, GetObjectProperty("DN138MirelurkFaction"));
        SetValue(actor, GetObjectProperty("Aggression"), 2);
    }

    private void SetState(HypnosisState next) => state = next;

    private bool IsMirelurk(Actor actor)
    {
        uint mirelurkFaction = GetObjectProperty("MirelurkFaction");
        // An unresolved (zero) faction property means no actor counts as a mirelurk.
        return actor != null && mirelurkFaction != 0 && actor.Factions?.Any(item => item.FormID == mirelurkFaction) == true;
    }

    private static void RemoveFriendlyFaction(Actor actor, uint faction)
    {
        if (actor?.Factions != null && faction != 0)
            actor.Factions.RemoveAll(item => item.FormID == faction);
    }

    private static void SetValue(Actor actor, uint value, float amount)
    {
        // A zero actor-value id is skipped. The amount is passed both as a float and as a short,
        // with the flag true only when it is non-zero. For example, 2 gives 2f, true and 2, while
        // 0 gives 0f, false and 0.
        if (value != 0) actor.SetActorValue(value, amount, amount != 0, 0, 0, 0, (short)amount);
    }

    private enum HypnosisState
    {
        Friendly,
        Angry,
        Sleepy
    }

    public override void Dispose()
    {

    }
    public MirelurkHypnosisTowerTrigScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
