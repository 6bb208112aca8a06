/*
 * Event hooks that move RS03_Inoculation to stage 315 from three different events and to stage
 * 1000 from the AutoDoc, each guarded by stage checks. While stage 205 is set and 315 is not, the
 * owner gets a perk when the story starts. Activating a dead feral ghoul in that state grants one
 * sample.
 */
using System;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Quest.Quests.Responders;
using Server76.Common;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Sampling a dead feral ghoul sets stage 315. Activating the AutoDoc after stage 600
    /// plays RS03_Inoculation_SymptomaticSpeakerScene, which leads to stage 1000.
    /// </summary>
    public sealed class RS03_Inoculation : RespondersQuestBase
    {
        private const uint GhoulBloodSample = 0x0001FCA4;
        private const uint FeralGhoulRace = 0x0006B4EC;
        private const uint FeralGhoulGlowingRace = 0x000A96BF;
        protected override FormIndexLists.Quests RespondersQuestIndex => FormIndexLists.Quests.RS03_Inoculation;

        internal override void OnStoryStarted()
        {
            base.OnStoryStarted();
            // Applies the perk only while sampling is still pending; e.g. stages {205} apply it,
            // {205, 315} don't.
            if (Story.OwnerActor != null && NeedsBloodSamplingPerk(Story.HasStage))
                Story.World.PerkHandler.ApplyPerk(Story.OwnerActor, 0x004E23F7, true);
        }

        /// <summary>
        /// Takes the stage check as a delegate, so it works against any stage lookup; it is true
        /// only when 205 is set and 315 isn't.
        /// </summary>
        internal static bool NeedsBloodSamplingPerk(Func<ushort, bool> hasStage)
            => hasStage(205) && !hasStage(315);

        internal override bool HandleStoryRefActivated(Actor actor, uint refEntityId, uint baseFormId)
        {
            // Ignores anyone but the owning player, activations outside the 205-set, 315-unset
            // window, and targets that aren't dead actors.
            if (actor?.EntityId != Story.OwningPlayer || !Story.HasStage(205) || Story.HasStage(315)
                || !Story.World.ActorManager.TryGetActor(refEntityId, out var target) || !target.IsDead)
                return false;

            switch (target.Race.GetFormID())
            {
            case FeralGhoulRace:
            case FeralGhoulGlowingRace:
                // Adds one sample only if the player holds none, so this path never gives a second
                // one.
                if (!Story.World.Inventories.ContainerHasItem(actor.EntityId, GhoulBloodSample))
                {
                    Story.World.Inventories.AddItem(actor.EntityId, GhoulBloodSample, 1, -2,
                        true, ItemTransferReason.QUST);
                }
                Logging.Write(LogLevel.Info,
                    $"RS03_Inoculation: player {actor.EntityId:X8} sampled feral ghoul {refEntityId:X8}");
                SetStage(315);
                // The stage is set either way; the method returns true only when the target's last
                // activation choice is below 0xFE.
                return target.LastActivationChoice < 0xFE;
            }
            return false;
        }

        internal override bool HandleStoryItemPickedUp(Actor actor, uint itemRefId, uint itemBaseFormId)
        {
            if (actor?.EntityId != Story.OwningPlayer || !Story.HasStage(210))
                return false;
            // Falls back to the reference ID when no base form is given. This path is gated on
            // stage 210 rather than 205, and the short-circuit && calls SetStage only when the
            // form is the sample.
            var form = itemBaseFormId != 0 ? itemBaseFormId : itemRefId;
            return form == GhoulBloodSample && SetStage(315);
        }

        internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId,
                                                    uint targetEntityId)
        {
            // An alias pickup sets 315 without the actor or stage checks that the other two paths
            // apply.
            if (kind == "pickedup" && aliasId == Story.AliasNamed("GhoulBloodSample"))
            {
                SetStage(315);
                return true;
            }
            if (kind == "activated" && aliasId == Story.AliasNamed("AutoDoc") && Story.HasStage(600))
            {
                var player = Story.AliasNamed("RS03_Inoculation_Player");
                // If the scene can't be queued, stage 1000 is set directly so the quest still
                // advances.
                if (!Story.TryQueueSimpleScene("RS03_Inoculation_SymptomaticSpeakerScene", player, 1000))
                    SetStage(1000);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only for activations of the AutoDoc alias.
        /// </summary>
        internal override bool WatchesStoryAliasEvent(uint aliasId, string kind)
            => kind == "activated" && aliasId == Story.AliasNamed("AutoDoc");
    }
}
