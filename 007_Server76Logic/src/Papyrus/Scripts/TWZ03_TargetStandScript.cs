/*
 * Drives target stands tied to one quest. Run polls each stand listed in stageByRef at most once
 * per 1000 Timestamp units. For each nearby player whose quest storyteller has stage 300 but not
 * the stand's own stage, it sends the client call EnableTargetClient once. OnObjectHit sets that
 * stage when a qualifying player hits the stand. Both paths get the storyteller through Teller,
 * and shown records which target and player pairs were already sent.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

public class TWZ03_TargetStandScript : ScriptBase
{
	/// <summary>
	/// This form ID is resolved to a quest index through GetQUSTIndex.
	/// </summary>
	private const uint TWZ03Quest = 1136047u;

	/// <summary>
	/// Maps a reference's originalFormID to the quest stage it completes. For example, ref 389219
	/// maps to stage 12. References not listed here are ignored by both Run and OnObjectHit.
	/// </summary>
	private static readonly Dictionary<uint, ushort> stageByRef = new Dictionary<uint, ushort>
	{
		{ 1492295u, 11 },
		{ 389219u, 12 },
		{ 389221u, 13 },
		{ 389223u, 14 },
		{ 389225u, 15 }
	};

	/// <summary>
	/// Remembers which (target entity, player entity) pairs already received EnableTargetClient.
	/// The dictionary is static, so it is shared across instances.
	/// </summary>
	private static readonly ConcurrentDictionary<(uint target, uint player), bool> shown = new ConcurrentDictionary<(uint, uint), bool>();

	/// <summary>
	/// Holds the earliest Timestamp at which each target entity may be checked again.
	/// </summary>
	private static readonly ConcurrentDictionary<uint, double> nextCheck = new ConcurrentDictionary<uint, double>();

	public override bool PollsOnUpdate => true;

	public override void Run(TesObject tesObject)
	{
		if (tesObject == null || !stageByRef.TryGetValue(tesObject.originalFormID, out var stage))
		{
			return;
		}
		double timestamp = worldStateService.Timestamp;
		if (nextCheck.TryGetValue(tesObject.EntityId, out var nextTime) && timestamp < nextTime)
		{
			return;
		}
		// The next check time is stored before the peer loop, so the throttle holds even when no
		// player is near. With a Timestamp of 5000, the next pass runs at 6000 or later.
		nextCheck[tesObject.EntityId] = timestamp + 1000.0;
		foreach (AccountSession peer in worldStateService.ActorManager.GetPeers())
		{
			Actor actor = peer?.ActiveActor;
			// A player qualifies only in the same location and within 6000 units. A distance of
			// exactly 6000 still passes.
			if (actor != null && actor.LocationId == tesObject.LocationId && !(Vector3.Distance(actor.Position, tesObject.Position) > 6000f))
			{
				Server76.Logic.StoryTeller.StoryTeller storyTeller = Teller(actor);
				if (storyTeller == null || !storyTeller.HasStage(300) || storyTeller.HasStage(stage))
				{
					// Dropping the pair lets the client call be sent again if the conditions hold
					// on a later pass.
					shown.TryRemove((tesObject.EntityId, actor.EntityId), out _);
				}
				else if (shown.TryAdd((tesObject.EntityId, actor.EntityId), value: true))
				{
					ClientScriptCalls.Send(worldStateService, actor, tesObject.EntityId, "TWZ03_TargetStandScript", "EnableTargetClient", ClientScriptCalls.Ref(tesObject.EntityId));
				}
			}
		}
	}

	public override void OnObjectHit(TesObject target, Actor attacker)
	{
		// The attacker must have a session, and the target must be a listed reference.
		if (target == null || attacker?.Session == null || !stageByRef.TryGetValue(target.originalFormID, out var stage))
		{
			return;
		}
		Server76.Logic.StoryTeller.StoryTeller storyTeller = Teller(attacker);
		if (storyTeller != null && storyTeller.HasStage(300) && !storyTeller.HasStage(stage))
		{
			storyTeller.SetStage(stage, true);
		}
	}

	/// <summary>
	/// Looks up the actor's storyteller for the quest index resolved from TWZ03Quest. Callers treat
	/// a null result as "no progress".
	/// </summary>
	private Server76.Logic.StoryTeller.StoryTeller Teller(Actor actor)
	{
		return worldStateService.StoryTellers.Get(actor.EntityId, (FormIndexLists.Quests)worldStateService.DataService.GetQUSTIndex(TWZ03Quest));
	}

	public override void Init()
	{
	}

	public override void Dispose()
	{
	}

	public TWZ03_TargetStandScript(VMAD esmData, WorldStateService worldStateService)
		: base(esmData, worldStateService)
	{
	}
}
