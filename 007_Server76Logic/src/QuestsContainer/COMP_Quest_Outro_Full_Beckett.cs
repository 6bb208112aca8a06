/*
 * Drives the Beckett companion outro as a stage table. At each stage, OnStoryStage fills aliases
 * from the plan, gives a key, sets actor values on the owner, or queues an authored scene. When a
 * scene cannot be queued, its fallback stage is set instead. When the owning player, or an event
 * with no actor id, activates the Beckett alias, the story advances from stage 200 or 700 through
 * the same Queue helper. Every stage change goes through the guarded SetStage, so it ignores
 * stages the story does not define, stages it has already reached, and any stage while it is
 * inactive.
 */
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.QuestsContainer;

using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;

public sealed class COMP_Quest_Outro_Full_Beckett : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.COMP_Quest_Outro_Full_Beckett;
        base.Init(eventData);
    }

    internal override void OnStoryStarted() => Fill("Player", "Button", "WUDoor");

    internal override void OnStoryStage(ushort stage)
    {
        switch (stage)
        {
            case 1:
                SetStage(100);
                break;
            case 150:
                Give("pWU_GarageAKey");
                Fill("WUDoor");
                break;
            case 200:
                Fill("Beckett", "Ronny");
                break;
            case 300:
                Fill("Button", "Beckett", "Ronny");
                break;
            case 500:
                FillCollection("BloodEagleEnemies");
                FillCollection("RaiderAllies");
                break;
            case 600:
                Fill("FrankieClaw", "AtFrankyTrigger");
                break;
            case 650:
                Queue("Confrontation", 700);
                break;
            case 700:
                // Fallback 0 means a failed queue requests stage 0, which the SetStage guard drops
                // unless the story defines that stage and has not reached it.
                Queue("ConfrontationResolution", 0);
                break;
            case 705:
                Queue("KillFrankie", 720);
                break;
            case 710:
                Queue("SaveFrankie", 750);
                break;
            case 750:
                Queue("FrankieLives", 800);
                break;
            case 760:
                SetActorValue("COMP_AV_Beckett_FrankieDies", 1);
                Queue("FrankieDead", 800);
                break;
            case 800:
                Fill("Beckett");
                break;
            case 1000:
                SetActorValue("pCOMP_AV_Beckett_FinaleComplete", 1);
                SetStage(9999);
                break;
        }
    }

    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind) =>
        kind == "activated" && aliasId == Alias("Beckett");

    internal override bool HandleStoryAliasEvent(
        uint aliasId,
        string kind,
        uint actorEntityId,
        uint targetEntityId)
    {
        if (kind != "activated"
            || aliasId != Alias("Beckett")
            || (actorEntityId != 0 && actorEntityId != Story.OwningPlayer))
        {
            return false;
        }

        // Returns whether the scene was queued; a failed queue still sets the fallback stage but
        // reports false.
        return Story.CurrentStage switch
        {
            200 => Queue("WatogaStart", 300),
            700 => Queue("ConfrontationResolution", 0),
            _ => false
        };
    }

    private void Give(string binding)
    {
        var form = Story.BoundForm(binding);
        // Skips when the form is unbound, when there is no owner actor, or when the owner already
        // holds one or more, so a player already holding the key gets no second copy.
        if (form == 0 || Story.OwnerActor is null || Story.OwnerActor.Inventory.GetItem(form)?.Count is not null and > 0)
        {
            return;
        }

        Story.World.Inventories.AddItem(Story.OwningPlayer, form, 1, -2,
            transferReason: ItemTransferReason.QuestReward);
    }

    private void SetActorValue(string binding, float value)
    {
        var form = Story.BoundForm(binding);
        if (form != 0 && Story.OwnerActor is not null)
        {
            // The flag argument is true for any nonzero value, and the value is also passed
            // truncated to short; for example, 1 gives true and 1.
            Story.OwnerActor.SetActorValue(form, value, value != 0, 0f, 0f, 0f, (short)value);
        }
    }

    private bool Queue(string scene, ushort fallback = 0)
    {
        if (Story.TryQueueAuthoredScene(scene, fallback))
        {
            return true;
        }

        SetStage(fallback);
        return false;
    }

    private void FillCollection(string name)
    {
        var alias = Alias(name);
        if (alias != uint.MaxValue)
        {
            Story.TryFillAliasCollectionFromPlan(alias);
        }
    }

    private void Fill(params string[] names)
    {
        foreach (var name in names)
        {
            var alias = Alias(name);
            if (alias != uint.MaxValue)
            {
                Story.TryFillAliasFromPlan(alias);
            }
        }
    }

    /// <summary>
    /// Callers treat uint.MaxValue from AliasNamed as an unknown alias and skip it.
    /// </summary>
    private uint Alias(string name) => Story.AliasNamed(name);
    private void SetStage(ushort stage)
    {
        if (Story.Active && Story.DefinesStage(stage) && !Story.HasStage(stage))
        {
            Story.SetStage(stage, true);
        }
    }
}
