/*
 * Handles activation of a panel. When the player has seen the greeting, reached a bunker quest
 * stage or completed the bunker quest, it plays a success sound and opens a fixed door; otherwise
 * it plays a fail sound. The three Run overloads only choose which actor to use and all pass to
 * Activate, which decides the outcome and then calls Open. Open finds or creates the live door
 * object, marks it open in its snapshot components and tells that player's client to play the
 * opening animation.
 */
using System;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

public class ENB_OpenVaultDoor : ScriptBase
{
    /// <summary>
    /// Returns true when either flag is set. Activate passes greeted-or-stage as the first argument
    /// and quest completion as the second.
    /// </summary>
    internal static bool CanOpen(bool greeted, bool completed) => greeted || completed;

    private static bool HasAccessedBunker(WorldStateService world, Actor actor)
    {
        var storyTeller = world.StoryTellers.Get(actor.EntityId, FormIndexLists.Quests.ENB_Quest);
        // A player with no story teller for the quest counts as not having reached stage 12 or 15.
        return storyTeller != null && (storyTeller.HasStage(12) || storyTeller.HasStage(15));
    }

    public override void Run(AccountSession session, TesObject target) => Activate(session?.ActiveActor, target);
    public override void Run(Actor actor, TesObject target) => Activate(actor, target);
    public override void Run(TesObject target) => Activate(target?.InteractingActor, target);

    private void Activate(Actor actor, TesObject target)
    {
        // Only an activated target with an actor that has a session is handled. The flag is
        // cleared first, so the same activation is not processed twice.
        if (actor?.Session == null || target?.IsActivated != true)
        {
            return;
        }

        target.IsActivated = false;
        var greetingGlobal = GetObjectProperty("EN02_PlayerTriggeredGreetingSceneValue");
        // Requires the greeting property to be set and the actor's display value for it to be at
        // least 1.
        var greeted = greetingGlobal != 0 && actor.TryGetDisplayValue(greetingGlobal, out var value) && value >= 1;
        var completed = CanOpen(greeted || HasAccessedBunker(worldStateService, actor), actor.completedQuestIndexes.Contains((uint)FormIndexLists.Quests.ENB_Quest));
        var feedbackSound = GetObjectProperty(completed ? "OBJVaultGearPanelSuccess" : "OBJVaultGearPanelFail");
        // The sound form id becomes an enum name, so 0x1A2B3 gives "SNDR_0001A2B3". A form with no
        // matching SoundDescriptors member plays nothing, and the sound goes only to this player.
        if (feedbackSound != 0 && Enum.TryParse($"SNDR_{feedbackSound:X8}", out FormIndexLists.SoundDescriptors descriptor))
        {
            worldStateService.QueueService.Queue(actor.Session, MessageTransformer.New<PlaySoundMsg>(msg =>
            {
                msg.FormID = descriptor;
                msg.SourceEntityID = target.EntityId;
            }));
        }
        // The fail path only plays its sound and leaves the door as it is.
        if (completed) Open(worldStateService, actor, 0x2A33E8);
    }

    internal static void Open(WorldStateService world, Actor actor, uint door)
    {
        if (actor?.Session == null || door == 0 || door == uint.MaxValue) return;
        var reference = world.DataService.Get<REFR>(door);
        // Prefers the object spawned from this form in the actor's location, then one indexed by
        // the form id itself, and only then starts tracking a new one.
        var live = world.ObjectManager.GetByOriginalFormId(door, actor.LocationId) ?? world.ObjectManager[door];
        live ??= world.ObjectManager.TrackObject(door, world.DataService.GetResourceIDByFormID(door), reference?.Reference ?? 0, false, default, default, 0, Server76.Common.Common.WorldSpaceSignature.Fallout76, 1, false, false, 0, true);
        // Falls back to the raw form id when no live object exists, so the log and the client
        // message still name the door.
        var entity = live?.EntityId ?? door;
        Logging.Write(LogLevel.Quest, "One of Us: opening vault door {0:X8} for player {1:X8}", entity, actor.EntityId);
        live?.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item => item.Open = true);
        live?.EnableComponent<ScriptObjectSnapshotComponent>();
        live?.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
        {
            // Sets the synced script state list to the single value 4, with the count kept in
            // step.
            item.CurrentSyncedStates = [4];
            item.CurrentSyncedStatesCount = 1;
        });
        // The open-animation call is queued only for this player's session.
        world.QueueService.Queue(actor.Session, MessageTransformer.New<ScriptRMIMsgToClient>(msg => msg.ScriptRMIMsg = new ScriptRMIMsg
        {
            m_entityId = entity,
            m_scriptName = "Default2StateActivator",
            m_functionName = "OnSyncVariableNetworkChanged",
            paramValues = [new Tuple<byte, object>(2, "SetOpenAnim")]
        }));
    }

    public override void Dispose()
    {
        
    }
    
    public ENB_OpenVaultDoor(VMAD data, WorldStateService world) : base(data, world)
    {
    }
}
