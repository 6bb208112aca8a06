/*
 * Snaps event positions to terrain height and plays quest bark lines on actors, caching each bark
 * list on first use.
 */
using Server76.Common;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Collections.Generic;
using System.Numerics;

namespace Server76.Logic.EventQuestsContainer
{
    public partial class E01F_Fasnacht : EventQuestBase, IFasnachtHost
    {
        private Vector3 GetRandomPos(Vector2 circle) {
            Vector3 ground = circle.ToVector3();
            // Keeps the input X and Y and takes Z from the world's height lookup at that point.
            return new Vector3(circle.X, circle.Y, worldState.WorldSim.FindHeight(ground, WorldStateService.Appalachia, false));
        }
        private void PlayHitDialog(Actor actor) {
            // The ??= assigns only while the cache is null, so a null result is fetched again on
            // the next call.
            PlayRandomLine(hitLines ??= worldState.StoryTellers.CollectQuestBarkLines(questFormID, "HIT_"), actor);
        }
        private void PlayDeathDialog(Actor actor) {
            PlayRandomLine(deathLines ??= worldState.StoryTellers.CollectQuestBarkLines(questFormID, "DETH"), actor);
        }
        private void PlayRandomLine(IReadOnlyList<uint> lines, Actor actor) {
            // A missing or empty list plays nothing.
            if (lines == null || lines.Count == 0) return;
            worldState.DialogueManager.PlayDialogAll(lines[MersenneRandom.Random(0, lines.Count)], actor, uint.MaxValue, 0u, null, 1024f);
        }
    }
}
