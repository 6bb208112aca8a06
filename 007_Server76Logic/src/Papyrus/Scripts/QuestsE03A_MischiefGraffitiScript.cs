using System;
using System.Collections.Generic;
using System.Numerics;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Structs;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// 5B graffiti chalkboard. Press E - a message box offers one button per authored
    /// paint keyword (EnableLinkedRefKeywords); the button index is the index into that
    /// paint array. A valid pick enables the linked paint ref, disables the chalkboard's
    /// DisableLinkedRefKeyword ref, locks the chalkboard when KeywordToAdd is set, credits
    /// the objective and marks the chalkboard used.
    /// </summary>
    public class QuestsE03A_MischiefGraffitiScript : Quests_DefaultProgressBarCollAliasOnActivate
    {
        // The per-press message-box exchange (CK: the player waits on the boxes).
        private readonly Dictionary<uint, (ActiveUIEvents uiEvents, TesObject source, uint reference)> pending = new();

        public QuestsE03A_MischiefGraffitiScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public uint QuestFormId { get; set; }
        public uint QuestInstanceId { get; set; }

        public override bool OnMemberActivated(IProgressBarHost host, Actor actor, TesObject member, uint reference)
        {
            uint message = GetObjectProperty("MessageToShow");

            // A spent chalkboard or a zero message opens no box at all.
            if (actor?.Session == null || message == 0 || !InValidStages(host) || used.Contains(reference))
                return false;

            // Declared before Show so the callback captures this exact box. Math.Max keeps one
            // button even with no paint keywords, and any pick then falls out of range in
            // OnChoice.
            ActiveUIEvents uiEvents = null;

            // One button per authored paint keyword.
            uiEvents = MessageBoxes.Show(worldStateService, actor, message, Math.Max(1, PaintKeywords().Count), (player, button) =>
            {
                if (OnChoice(host, player, uiEvents, button))
                    host.Changed();
            }, [reference], QuestFormId, QuestInstanceId);

            if (uiEvents == null)
                return false;

            // One parked press per player. A newer press replaces the older one, whose answer then
            // fails the uiEvents check.
            pending[actor.EntityId] = (uiEvents, member, reference);
            return true;
        }

        /// <summary>
        /// The CK onButtonPressed(ACCEPT) body, folded to the clue resolution.
        /// 'uiEvents' pins the answered event: an answer to any other event is stale.
        /// Returns true when the pending press was consumed (the caller persists the state).
        /// </summary>
        public bool OnChoice(IProgressBarHost host, Actor actor, ActiveUIEvents uiEvents, int button)
        {
            // Stale or unknown answers return false and leave the parked press untouched.
            if (actor == null || !pending.TryGetValue(actor.EntityId, out var pendingPress) || pendingPress.uiEvents != uiEvents)
                return false;

            // A press resolves once even when the answer is discarded: the event is dead.
            pending.Remove(actor.EntityId);

            // Clears the actor's UI slot only while it still holds this box, so a newer box
            // survives.
            if (actor.uiEvents == uiEvents)
                actor.uiEvents = null;

            // True still consumes the press, so the caller persists its removal even though
            // nothing was enabled.
            if (!host.CanUse(actor, GetIntProperty("ObjectiveToComplete")))
                return true;

            // The reach check compares squares: 1024 units gives 1024² = 1,048,576, with no square
            // root needed.
            IReadOnlyList<uint> paints = PaintKeywords();

            // The button index maps straight to the authored paint keyword. A pick out of
            // range, on a spent chalkboard, out of stage or out of reach enables nothing.
            if (button < 0 || button >= paints.Count || used.Contains(pendingPress.reference) || !InValidStages(host)
                || Vector3.DistanceSquared(actor.Position, pendingPress.source.Position) > 1024f * 1024f)
                return true;

            // Zero means no paint ref was enabled. The chalkboard is then not disabled, locked,
            // credited or marked used, so it can be tried again.
            if (EnableLinkedRef(pendingPress.reference, paints[button]) == 0)
                return true;

            // CK: DisableLinkedRefKeyword(chalkboardInUse) on EVERY pick.
            uint disable = GetObjectProperty("DisableLinkedRefKeyword");

            if (disable != 0)
                DisableLinkedRef(pendingPress.reference, disable);

            // CK: KeywordToAdd on EVERY pick locks the chalkboard against further use.
            if (GetObjectProperty("KeywordToAdd") != 0)
                pendingPress.source.CanActivate = false;

            // CK: ModObjectiveGlobalValue - one credit per pick.
            Credit(host, actor, pendingPress.reference, false);

            // The spent key stays correct on fresh sessions.
            MarkUsed(host, pendingPress.reference);
            return true;
        }

        /// <summary>Drop a parked press whose box the client closed without answering.</summary>
        public void Forget(uint player)
        {
            // Without this the entry stays parked until the same player presses again.
            pending.Remove(player);
        }

        private IReadOnlyList<uint> PaintKeywords()
        {
            return GetObjectArrayProperty("EnableLinkedRefKeywords");
        }
    }
}
