/*
 * Handles a player activating the Vault 76 exit while in character generation. Run(TesObject)
 * moves the player to Appalachia and frees their chargen slot in the QuestManager. It clears the
 * chargen flags, queues a chargen-complete message and a skeleton RMI to the client, and closes
 * the chargen quest through CharGenExitVault. The activated object is then held inactive until a
 * timer makes it activatable again. The session-based and actor-based Run overloads only log.
 */
using System;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

public class Exit76Script(ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService)
    : ScriptBase(esmData, worldStateService)
{
    public override void Init()
    {
        Logging.Write(LogLevel.Verbose, $"Init called but method is not yet present.");
    }

    public override void Run(NetworkHandling.AccountSession session, TesObject tesObject)
    {
        // Reads the first attached script's name, so ESMData.Scripts must hold at least one entry.
        Logging.Write(LogLevel.Verbose,
            $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id.ToString()}) but method is not yet present.");
    }

    public override void Run(TesObject tesObject)
    {
        // Only a completed activation with a known actor goes on; anything else returns without
        // changing state.
        if (tesObject.InteractingActor == null ||
            !tesObject.IsActivated)
            return;

        var player = tesObject.InteractingActor;
        // Only actors still in chargen pass, so a second activation after the flag is cleared does
        // nothing.
        if (!player.IsInCharGen)
            return;

        player.IsInCharGen = false;
        Logging.Write(LogLevel.Default, $"Player {player.EntityId.ToHex()} exiting Vault 76...good luck out there vault dweller...");

        // The teleport comes before the slot is released and the client messages are queued.
        worldStateService.TeleportCell(player, WorldStateService.Appalachia, new Vector3(-103656.79f, 93718.71f, 15040));

        // remove assigned chargen slot by the loading player
        var removedCharGenSlot= worldStateService.QuestManager.chargenSlots
            .Where(item => item.actorID == player.EntityId)
            .FirstOrDefault();

        // FirstOrDefault yields null when this actor holds no slot, so removal is skipped and the
        // exit goes on.
        if (removedCharGenSlot != null)
        {
            worldStateService.QuestManager.chargenSlots.Remove(removedCharGenSlot);
        }

        // Logged before the next line nulls the location data, so the released slot can still be
        // read.
        if (player.charGenlocationData != null)
            Logging.Write(LogLevel.Default, $"Releasing chargen slot {player.charGenlocationData.CellID} in cell {player.charGenlocationData.PipboyID}");

        player.charGenlocationData = null;
        player.IsNewCharacter = false;
        player.IsInCharGen = false;

        // The completion message has no callback and is addressed to this player's client only.
        var clickOut = new EncapsulatedMessage(MessageTransformer.New<ChargenCompleteEventMsg>(),
            player.Session.ClientId, callback: null);
        player.Session.Queue(clickOut);

        // The quest update is sent after the chargen-complete message, and the skeleton RMI is
        // queued after both.
        CharGenExitVault(player, worldStateService);
        var updateSke = CharGenFaceChairScriptSkeleton(player.EntityId);
        player.Session.Queue(new EncapsulatedMessage(updateSke, player.Session.ClientId, callback: null));

        tesObject.IsActivated = false;

        // The object's entity id is looked up again in ObjectManager when the timer fires, rather
        // than using the captured instance, to set CanActivate back to true.
        worldStateService.TimerService.CreateTimer(5, id =>
        {
            worldStateService.ObjectManager[tesObject.EntityId].CanActivate = true;
        });
    }

    public void CharGenExitVault(Actor actor, WorldStateService worldStateService)
    {
        // The actor's instance of this quest supplies the sequence that both QuestManager calls
        // below need.
        var currentQuest =
            actor.GetQuestInstance(FormIndexLists.Quests.QUST_002AF217);
        // With no quest instance the player is still teleported and released by Run, but the quest
        // is left untouched.
        if (currentQuest == null)
        {
            Logging.Write(LogLevel.Error, $"Player {actor.EntityId.ToHex()} tried to exit Vault 76 without {nameof(FormIndexLists.Quests.QUST_002AF217)} instance");
            return;
        }

        var questSequence = currentQuest.QuestSequence;
        Logging.Write(LogLevel.Default, $"Player {actor.EntityId.ToHex()} force end chargen");
        actor.IsInCharGen = false;
        
        //Quest is complete
        worldStateService.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(actor, questSequence, FormIndexLists.Quests.QUST_002AF217, new (){4, 1}, new () { 100, 100 }, new () { 3, 3});

        //SetStage
        worldStateService.QuestManager.InvokeQuest(actor, questSequence, FormIndexLists.Quests.QUST_002AF217, 900, (QuestFlags)33598505, 0, 3, 0, 0, false, false, ushort.MaxValue, 255, ushort.MaxValue);
        
        // Drops the quest from the actor's in-progress list; the Contains check makes this a no-op
        // when it is absent.
        if(actor.inProgressQuestIndexes.Contains((uint)FormIndexLists.Quests.QUST_002AF217))
            actor.inProgressQuestIndexes.Remove((uint)FormIndexLists.Quests.QUST_002AF217);
    }

    /// <summary>
    /// Builds, but does not send, a client RMI that runs ClientSetPlayerToNormalSkeleton on
    /// CharGenFaceChairScript for the given entity.
    /// </summary>
    private BaseGameNetworkMessage? CharGenFaceChairScriptSkeleton(uint entityId)
    {
        var updateSke = MessageTransformer.New<ScriptRMIMsgToClient>(item =>
        {
            item.ScriptRMIMsg = new ScriptRMIMsg
            {
                m_entityId = entityId,
                m_functionName = @"ClientSetPlayerToNormalSkeleton",
                m_scriptName = @"CharGenFaceChairScript",
            };
        });

        return updateSke;
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Logging.Write(LogLevel.Verbose,
            $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for actor {actor.EntityId.ToHex()} but method is yet present.");
    }

    public override void Dispose()
    {
    }
}
