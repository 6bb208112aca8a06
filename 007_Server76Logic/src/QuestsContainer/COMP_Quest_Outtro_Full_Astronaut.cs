/*
 * Runs the Astronaut outtro as a stage table in OnStoryStage. Stages fill instanced aliases, chain
 * forward through guarded SetStage calls, record the ATHENA choice as two actor values on the
 * owner, or queue authored scenes. When a scene cannot be queued, its fallback stage is set
 * instead. Activations advance the story when the owning player, or an event with no actor id,
 * activates Athena at stage 1000, Emerson at 3500 or the Astronaut at 3600.
 * COMP_Quest_Camp_Full_Astronaut sets stage 9100 from outside, and that stage closes the story at
 * 9999.
 */
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
namespace Server76.Logic.QuestsContainer;

using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;

public sealed class COMP_Quest_Outtro_Full_Astronaut : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.COMP_Quest_Outtro_Full_Astronaut;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
        => Fill("Player", "DoorToInstance", "CardReader_Instanced");

    internal override void OnStoryStage(ushort stage)
    {
        switch (stage)
        {
            case 100:
                SetStage(200);
                break;
            case 1000:
                Fill("Athena");
                break;
            case 1050:
                Fill("Emerson_Instanced");
                SetStage(1055);
                break;
            case 1055:
                Fill("Astronaut_Instanced");
                SetStage(1090);
                break;
            case 1090:
                SetStage(2000);
                break;
            case 2000:
                Queue("CHOICE", 3000);
                break;
            case 3010:
                SetStage(3060);
                break;
            case 3090:
                Queue("ATHENAShutdown", 3500);
                break;
            case 3110:
                // Refills all three instanced aliases before the transfer scene; if that scene
                // cannot be queued, stage 5000 is set, which records SavedAthena as 1.
                Fill("Assaultron_Instanced", "Emerson_Instanced", "Astronaut_Instanced");
                Queue("TransferScene", 5000);
                break;
            case 3290:
                SetStage(3110);
                break;
            case 3500:
                Fill("Emerson_Instanced");
                break;
            case 4000:
                // Stage 4000 records SavedAthena as 0 and stage 5000 records it as 1; both set
                // MadeATHENAChoice to 1 and queue a scene with fallback 6000.
                SetActorValue("COMP_AV_Astronaut_PlayerChoice_SavedAthena", 0);
                SetActorValue("COMP_AV_Astronaut_Outtro_MadeATHENAChoice", 1);
                Queue("ArachneDeployed", 6000);
                break;
            case 5000:
                SetActorValue("COMP_AV_Astronaut_PlayerChoice_SavedAthena", 1);
                SetActorValue("COMP_AV_Astronaut_Outtro_MadeATHENAChoice", 1);
                Queue("TransferToAssaultron", 6000);
                break;
            case 9100:
                SetActorValue("COMP_AV_Astronaut_FinaleComplete", value: 1);
                SetStage(9999);
                break;
        }
    }

    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind)
        => kind == "activated"
           && (aliasId == Alias("Athena")
               || aliasId == Alias("Emerson_Instanced")
               || aliasId == Alias("Astronaut_Instanced"));

    internal override bool HandleStoryAliasEvent(
        uint aliasId,
        string kind,
        uint actorEntityId,
        uint targetEntityId)
    {
        // Only kind and actor are filtered up front; each alias is then matched together with the
        // stage it must be at, so an activation at any other stage returns false.
        if (kind != "activated"
            || (actorEntityId != 0 && actorEntityId != Story.OwningPlayer))
        {
            return false;
        }

        if (aliasId == Alias("Athena")
            && Story.CurrentStage == 1000)
        {
            return Queue("ATHENA_Hello", 1050);
        }

        if (aliasId == Alias("Emerson_Instanced")
            && Story.CurrentStage == 3500)
        {
            return Queue("Outtro_Emerson", 3600);
        }

        if (aliasId == Alias("Astronaut_Instanced")
            && Story.CurrentStage == 3600)
        {
            // Stage 3600 needs no scene: activating the Astronaut sets 4000 directly and reports
            // the event handled even if the guard drops the stage.
            SetStage(4000);
            return true;
        }

        return false;
    }

    private void SetActorValue(string binding, float value)
    {
        var form = Story.BoundForm(binding);
        if (form != 0 && Story.OwnerActor is not null)
        {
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

    private uint Alias(string name) => Story.AliasNamed(name);
    private void SetStage(ushort stage)
    {
        // Every stage change in this class goes through this guard, so repeated triggers cannot
        // set a stage twice or touch an inactive story.
        if (Story.Active && Story.DefinesStage(stage) && !Story.HasStage(stage))
        {
            Story.SetStage(stage, true);
        }
    }
}
