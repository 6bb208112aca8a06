/*
 * Starts the quest named by the script property MTNS05_Voices for the player whose actor an effect
 * begins on, unless that player already has it.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public sealed class MTNS05_VoxScript(VMAD esmData, WorldStateService worldStateService)
    : ScriptBase(esmData, worldStateService)
{
    public override void OnEffectStart(Actor? target, TesObject? effectHost, Actor? caster, float magnitude, uint duration)
    {
        // Only player actors carrying a session can receive a quest, and the storyteller service
        // must be available.
        if (target?.Session == null || worldStateService?.StoryTellers == null)
        {
            return;
        }

        // Zero means the property is absent; otherwise TryResolveQuest turns the form id into a
        // quest id.
        uint questFormId = GetObjectProperty("MTNS05_Voices");
        if (questFormId == 0 || !worldStateService.StoryTellers.TryResolveQuest(questFormId, out var questId))
        {
            return;
        }

        // An existing instance stops a repeat effect from starting the quest twice.
        if (target.GetQuestInstance(questId) != null)
        {
            return;
        }

        // The event data records the effect host's form and entity ids, using 0 when there is no
        // host.
        worldStateService.StoryTellers.StartQuest(target.Session, questId, 0, new StoryManagerEventData
        {
            actor = target,
            subjectRefId = effectHost?.originalFormID ?? 0,
            objectRefID1 = effectHost?.EntityId ?? 0,
            locationId = target.LocationId
        }, null);
    }

    public override void Dispose()
    {
    }
}
