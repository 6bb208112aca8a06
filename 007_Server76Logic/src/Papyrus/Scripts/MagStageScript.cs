/*
 * When a player reads the book that hosts this script, advances that player's PerksQuest to
 * StageToSet. This happens only if the quest is active for that player and the stage is not
 * already set.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Advances the magazine's perks quest to the configured stage when a player reads it.
/// </summary>
public class MagStageScript : ScriptBase
{
    public override void OnRead(AccountSession session, TesObject bookHost)
    {
        var player = session?.ActiveActor;
        uint questId = GetObjectProperty("PerksQuest");
        int stage = GetIntProperty("StageToSet", -1);
        // The stage must fit in a ushort. The default of -1 means unset and stops here, as does a
        // quest id that does not resolve.
        if (player is null || questId is 0 || stage is < 0 or > ushort.MaxValue || !worldStateService.StoryTellers.TryResolveQuest(questId, out var quest)) return;

        var story = worldStateService.StoryTellers.Get(player.EntityId, quest);
        // A missing or inactive story, or one that already has the stage, is left alone, so
        // reading the book again does nothing.
        if (story?.Active != true || story.HasStage((ushort)stage)) return;
        story.SetStage((ushort)stage, true);
        Logging.Write(LogLevel.Debug, "MagStageScript: player {0} read {1}, advanced quest {2} to stage {3}", player.EntityId.ToHex(), bookHost?.ReferenceFormID.ToHex(), questId.ToHex(), stage);
    }

    public override void Dispose()
    {
    }

    public MagStageScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
