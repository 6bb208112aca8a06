using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common.Common;

namespace Server76.Logic.Papyrus.Scripts;

// Archeology mound: on activation the mound is deactivated and its reward is
// placed in the digger's inventory. The reward is either a single item or a
// leveled list that is rolled once per count.
public class Archeology_MoundActivator : ScriptBase
{
    /// <summary>
    /// Per script instance. Once set, Dig returns at the guard for this instance.
    /// </summary>
    private bool dug;

    public override void Run(AccountSession session, TesObject tesObject)
    {
        Dig(session?.ActiveActor, tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Dig(actor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        Dig(tesObject?.InteractingActor, tesObject);
    }

    private void Dig(Actor actor, TesObject mound)
    {
        // The mound must still be activated, so activations arriving after the flag is cleared
        // below are ignored.
        if (actor == null || mound == null || !mound.IsActivated || dug)
            return;

        // Deactivate instead of disabling so the reference stays in the world.
        mound.IsActivated = false;

        // A missing item or a count of zero or less returns with the mound deactivated but dug and
        // CanActivate unchanged.
        uint rewardFormId = GetObjectProperty("item");
        int rewardCount = GetIntProperty("ItemCount", 1);
        if (rewardFormId == 0 || rewardCount <= 0)
            return;

        // Only the first successful dig pays out.
        dug = true;
        mound.CanActivate = false;

        // An actor with no player session rolls leveled lists as level 1.
        int playerLevel = actor.Session?.PlayerSession?.Level ?? 1;
        // Example: with ItemCount 3, a leveled list is rolled three separate times, while a plain
        // item is added as one stack of 3.
        if (worldStateService.DataService.GetSignatureByFormID(rewardFormId)?.Signature == WorldSpaceSignature.LVLI)
        {
            // Leveled-list form: roll the list once per reward count.
            for (int i = 0; i < rewardCount; i++)
                worldStateService.Inventories.ProcessLeveledItemList(
                    worldStateService.DataService.Get<LVLI>(rewardFormId),
                    actor.EntityId, playerLevel,
                    countMult: 1f, conditionActor: actor);
        }
        else
        {
            worldStateService.Inventories.AddItem(
                actor.EntityId,
                rewardFormId,
                rewardCount,
                transferReason: ItemTransferReason.QUEST_DATA_OPERATION);
        }

        Logging.Write(LogLevel.INFO, "Archeology_MoundActivator: player {0} dug {1}, reward {2} x{3}",
            actor.EntityId.ToHex(), mound.EntityId.ToHex(), rewardFormId.ToHex(), rewardCount);
    }

    public override void Dispose()
    {

    }

    public Archeology_MoundActivator(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
