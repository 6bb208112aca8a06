/*
 * Cancels a button activation while the player has not yet reached the point in the quest named by
 * the pBoS01 property. All three Run overloads reduce their input to one actor and the button,
 * then call Guard. The button is left as pressed if the actor has completed that quest, or has an
 * active storyteller for it that has stage 400. In every other case Guard clears the button's
 * activated flag and, when an inactive-message property is set, queues a message box to the
 * actor's session.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

public sealed class BoS01ToggleButtonScript(VMAD esmData, WorldStateService worldStateService)
    : ScriptBase(esmData, worldStateService)
{
    public override void Run(AccountSession session, TesObject tesObject) => Guard(session?.ActiveActor, tesObject);
    public override void Run(Actor actor, TesObject tesObject) => Guard(actor, tesObject);
    public override void Run(TesObject tesObject) => Guard(tesObject?.InteractingActor, tesObject);

    /// <summary>
    /// Returns with nothing changed when there is no actor, the actor has no session, or the button
    /// is not activated; a null button counts as not activated.
    /// </summary>
    private void Guard(Actor actor, TesObject button)
    {
        if (actor?.Session is null || button?.IsActivated != true)
            return;

        var quest = GetObjectProperty("pBoS01");
        Quests questId;
        // A zero property means no quest is set on this object. A quest that does not resolve also
        // leaves the button pressed.
        if (quest == 0 || !worldStateService.StoryTellers.TryResolveQuest(quest, out questId))
            return;

        var storyteller = worldStateService.StoryTellers.Get(actor.EntityId, questId);
        if (actor.completedQuestIndexes.Contains((uint)questId) || (storyteller?.Active == true && storyteller.HasStage(400)))
            return;

        // The flag is reset before the message is looked up, so the button stays off even when no
        // message property exists.
        button.IsActivated = false;

        var message = GetObjectProperty("pLC004_ToggleButtonInactiveMessage");
        if (message != 0)
        {
            worldStateService.QueueService.Queue(actor.Session,
                MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item => item.MessageFormID = message));
        }
    }
}
