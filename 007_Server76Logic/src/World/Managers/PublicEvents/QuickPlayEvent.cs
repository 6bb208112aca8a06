/*
 * Holds the quest identity of one quick-play event and the server-pool TesObject created for it.
 * Unlike EventQuest, it keeps no stages, timers or players, and its object carries only the core
 * reference snapshot component. The object is still flagged as a quest item and has its virtual
 * machine started during construction.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Structs;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.World.Managers.PublicEvents;

public class QuickPlayEvent
{
    public uint EntityID { get; private set; }
    public FormIndexLists.Quests Quest { get; private set; }
    public uint QuestFormID { get; private set; }
    public uint QuestInstanceId { get; private set; }

    public TesObject QuickPlayObject { get; private set; }

    public QuickPlayEvent(uint entityId, uint instanceID, FormIndexLists.Quests quest, uint questFormID)
    {
        EntityID = entityId;
        Quest = quest;
        QuestFormID = questFormID;
        QuestInstanceId = instanceID;

        QuickPlayObject = new TesObject(entityId, uint.MaxValue, PoolTypes.SERVER, [ComponentType.TESObjectREFRCoreSnapshotComponent]);
        QuickPlayObject.IsQuestItem = true;
        QuickPlayObject.InitVirtualMachine();
    }
}
