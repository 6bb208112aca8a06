/*
 * Handles a player using a card receptacle. All three Run overloads feed Insert, which runs its
 * checks in a fixed order, and only when every check passes removes one card, sets the actor value
 * to 1, and plays the confirmation sound and line. PlaySound turns a sound descriptor id into a
 * play-sound message queued to the actor's own session.
 */
using System;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// EN07_LaunchCardReceptacleScript: gates inserting the nuke launch card into the silo receptacle. The
/// receptacle must carry the launch-prep-complete keyword ("You are not ready to insert the launch card."),
/// then the player's launch card is consumed and the actor value set so it cannot be reused.
/// </summary>
public class EN07_LaunchCardReceptacleScript : AuthoredTriggerScriptBase
{
    public EN07_LaunchCardReceptacleScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) {}

    /// <summary>
    /// Each overload picks the actor its own way: the session's active actor, the object's
    /// interacting actor, or the one passed in. A null actor reaches Insert, which returns.
    /// </summary>
    public override void Run(AccountSession session, TesObject tesObject) => Insert(session?.ActiveActor, tesObject);
    public override void Run(TesObject tesObject) => Insert(tesObject?.InteractingActor, tesObject);
    public override void Run(Actor actor, TesObject tesObject) => Insert(actor, tesObject);

    void Insert(Actor actor, TesObject receptacle)
    {
        // `!= true` also rejects a null actor, so only actors bound to a session go on.
        if (actor?.IsSessionBound != true) return;

        var avKey = GetObjectProperty("AVToSet");
        var cardKey = GetObjectProperty("Nuke_LaunchCard");
        // If either property is unresolved (0), the method returns silently without sound or
        // message.
        if (avKey == 0 || cardKey == 0)
            return;

        // A value of 1 or more marks a card already inserted, so repeat uses are ignored without
        // feedback.
        if (ActorValue(actor, "AVToSet") >= 1f)
            return;

        var prepKeyword = GetObjectProperty("EN07_Silo_LaunchPrepCompleteKeyword");
        // The keyword lookup gets the receptacle's originalFormID when it is non-zero, otherwise
        // its EntityId, or 0 when there is no receptacle.
        var receptacleArg = receptacle == null ? 0u : receptacle.originalFormID != 0 ? receptacle.originalFormID : receptacle.EntityId;
        // The keyword check is skipped entirely when that property is 0.
        if (prepKeyword != 0 &&
            worldStateService.QuestManager.QuestObjectHasKeyword(receptacle, receptacleArg, prepKeyword) == false)
        {
            EN07_MQ_Nuke_Master.Say(worldStateService, actor, GetObjectProperty("EN07_LaunchPrepRequired"));
            PlaySound(actor, GetObjectProperty("FailureSound"));
            Logging.Write(LogLevel.Debug, "EN07_LaunchCardReceptacleScript: player {0} — launch prep not complete",
                actor.EntityId.ToHex());
            return;
        }

        // Because the readiness check runs first, a player who is not ready hears the readiness
        // line even without a card.
        if (!worldStateService.Inventories.ContainerHasItem(actor.EntityId, cardKey))
        {
            PlaySound(actor, GetObjectProperty("FailureSound"));
            Logging.Write(LogLevel.Debug, $"EN07_LaunchCardReceptacleScript: player {actor.EntityId.ToHex()} has no launch card ({receptacle?.EntityId.ToHex() ?? "None"})");
            return;
        }

        // Exactly one card is removed before the value is set. The order of the checks above
        // ensures the player held a card at this point.
        worldStateService.Inventories.RemoveSome(actor.EntityId, cardKey, 1, true);
        actor.SetActorValue(avKey, 1f, true, 0f, 0f, 0f, 1);

        PlaySound(actor, GetObjectProperty("ConfirmationSound"));
        EN07_MQ_Nuke_Master.Say(worldStateService, actor, GetObjectProperty("EN07_LaunchCardAcquired"));
        Logging.Write(LogLevel.Debug, $"EN07_LaunchCardReceptacleScript: player {actor.EntityId.ToHex()} inserted a launch card at {receptacle?.EntityId.ToHex() ?? "None"}");
    }

    void PlaySound(Actor actor, uint soundDescriptor)
    {
        // The descriptor is formatted as eight hex digits, so 0x1A2B becomes "SNDR_00001A2B". If
        // there is no session, or no enum member has that name, nothing is sent.
        if (actor?.Session == null ||
            !Enum.TryParse($"SNDR_{soundDescriptor:X8}", out FormIndexLists.SoundDescriptors sound))
            return;

        // The sound goes only to the acting player's session, with the actor as its source.
        worldStateService.QueueService.Queue(
            actor.Session,
            Data.Snapshots.MessageTransformer.New<Data.Snapshots.Messages.PlaySoundMsg>(item =>
            {
                item.FormID = sound;
                item.SourceEntityID = actor.EntityId;
            }));
    }

    public override void Dispose() {}
}
