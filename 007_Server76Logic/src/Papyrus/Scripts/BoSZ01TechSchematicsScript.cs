/*
 * Both the item-added hook and the session Run entry call StartQuest. StartQuest records each
 * actor and schematics pair in a static set before it reads the keyword, so whichever hook fires
 * first acts and the later one is ignored. The event uses the schematics' original form ID as the
 * object reference, or its entity id when that is zero. Each send is logged at warning level.
 */
using Server76.Logic.NetworkHandling;
namespace Server76.Logic.Papyrus.Scripts;

using System.Collections.Concurrent;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Common;
using static Server76.Common.TypeHelpers;

/// <summary>
/// Sends the configured quest-start keyword as a story event the first time a player
/// acquires this schematics item.
/// </summary>
public class BoSZ01TechSchematicsScript : ScriptBase
{
    /// <summary>
    /// All instances of this class share this dictionary, and it lives as long as the process. It
    /// is used as a thread-safe set, and the byte value carries nothing.
    /// </summary>
    private static readonly ConcurrentDictionary<ulong, byte> started = new();

    public override void OnAddedToPlayer(Actor? actor, TesObject? itemHost, uint itemBaseFormId) => StartQuest(actor, itemHost);
    public override void Run(AccountSession session, TesObject tesObject) => StartQuest(session?.ActiveActor, tesObject);
    public override void Dispose() { }

    private void StartQuest(Actor? actor, TesObject? schematics)
    {
        if (actor?.Session is null || schematics is null || worldStateService?.StoryManager is null)
            return;

        // The actor id goes in the high 32 bits and the schematics id in the low bits. For
        // example, actor 0x14 and schematics 0xABCD give 0x000000140000ABCD.
        var progressKey = ((ulong)actor.EntityId << 32) | schematics.EntityId;
        if (!started.TryAdd(progressKey, 0))
            return;

        var keyword = GetObjectProperty("pBoSZ01_QuestStartKeyword");
        // The pair is already recorded at this point, so a pair seen with no keyword configured is
        // not tried again.
        if (keyword == 0) return;

        var nukeCodesRefId = schematics.originalFormID != 0 ? schematics.originalFormID : schematics.EntityId;
        worldStateService.StoryManager.InvokeScriptEvent(new StoryManagerEventData
        {
            actor = actor,
            keywordID = keyword,
            locationId = actor.LocationId,
            objectRefID1 = nukeCodesRefId
        }, keyword);
        Logging.Write(LogLevel.Warning, "BoSZ01 schematics {0} acquired by {1}; sent quest keyword {2}.", TypeHelpers.ToHex(nukeCodesRefId), TypeHelpers.ToHex(actor.EntityId), TypeHelpers.ToHex(keyword));
    }

    public BoSZ01TechSchematicsScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
