/*
 * Plays a one-time greeting when a player enters a trigger after completing the MoM00 quest. It
 * picks a topic from MomParlorEntryTopics by the player's MoMRank and plays it from the narrator
 * resolved through the trigger's linked reference. Afterwards it records the play in
 * MoMParlorEntryLinePlayed.
 */
using System;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Vmad = Server76.Logic.ESM.SubSignatures.VMAD;

namespace Server76.Logic.Papyrus.Scripts;

public class MoMParlorEntryTriggerScript : AuthoredTriggerScriptBase
{
	public override void OnTriggerEnter(Actor actor, TesObject trigger)
	{
		if (actor?.Session is null || actor.IsAI || trigger is null)
			return;

		var questForm = GetObjectProperty("MoM00");
		if (questForm is 0 || !actor.completedQuestIndexes.Contains(worldStateService.DataService.GetQUSTIndex(questForm)))
			return;

		var playedProperty = GetObjectProperty("MoMParlorEntryLinePlayed");
		// With no played property configured, the line can play on every entry; a stored value of
		// 1 or more blocks it.
		if (playedProperty is not 0 && actor.TryGetDisplayValue(playedProperty, out var played) && played >= 1f)
			return;

		var topics = GetObjectArrayProperty("MomParlorEntryTopics");
		if (topics.Count == 0)
			return;

		// Rank is truncated and clamped into the topic list. For example, rank 5 with 3 topics
		// uses index 2, and a negative rank uses index 0.
		var band = Math.Clamp((int)ActorValue(actor, "MoMRank"), 0, topics.Count - 1);

		var narrator = ClientScriptCalls.Resolve(worldStateService, trigger,
			ClientScriptCalls.LinkedRef(worldStateService, trigger));
		// The flag is set only when a narrator was found and the line played, so a failed attempt
		// can play on a later entry.
		if (narrator is not null && worldStateService.DialogueManager.TryPlayTopicLine(actor, topics[band], narrator.EntityId) && playedProperty is not 0)
			actor.SetActorValue(playedProperty, 1f);
	}

	public override void Init()
	{
	}

	public override void Dispose()
	{
	}

	public MoMParlorEntryTriggerScript(Vmad esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
	{
	}
}
