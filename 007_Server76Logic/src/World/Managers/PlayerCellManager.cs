/*
 * Tracks components sent to each player session, each with a 2D point and radius, and removes them
 * from that client once the player's actor is beyond the radius. AddToPurgeList registers entries,
 * and Purge checks distances, queuing a DeleteEntityComponent for each out-of-range entry before
 * dropping it.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Server76.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Logic.ESM.Geometry;
using Server76.Common.Common;
using WorldSpaceModel = Server76.Logic.Common.WorldSpaceModel;

namespace Server76.Logic.World.Managers;

public class PurgableComponentData
{
	public uint EntityId
	{
		get;
		set;
	}

	public Vector2 WorldPosition
	{
		get;
		set;
	}

	public float Radius
	{
		get;
		set;
	}
}

public class PlayerCellManager
{
	readonly WorldStateService world;

	readonly ConcurrentDictionary<AccountSession, ConcurrentDictionary<uint, PurgableComponentData>> purgableComponents = new();

	public PlayerCellManager(WorldStateService world)
	{
		this.world = world;
	}

	public void Tick(float deltaTime)
	{
	}

	public void PurgeAll(AccountSession peer)
	{

	}

	public void Purge(AccountSession peer)
	{
		// Purging runs only while the actor is in the MainMenu2nd loading state.
		if (peer.ActiveActor.LoadingScreenWaitState != LoadingScreenWaitStates.MainMenu2nd)
			return;

		var position = peer.ActiveActor.Position.ToVector2();

		if (purgableComponents.TryGetValue(peer, out var components))
		{
			// Loops over a snapshot copy so entries can be removed from the live dictionary inside
			// the loop.
			lock (components)
			foreach (var placement in components.ToList())
			{
				if (placement.Value != null)
				{
					// Height is ignored: a component at (0,0) with radius 100 is purged with the
					// actor at (80,80), about 113 away.
					if (Vector2.Distance(position, placement.Value.WorldPosition) > placement.Value.Radius)
					{
						world.QueueService.Queue(peer, new DeleteEntityComponent(placement.Value.EntityId));
						peer.ClearBaseOf(placement.Value.EntityId);
						purgableComponents[peer].TryRemove(placement.Key, out _);
					}
				}
				else
				{
					purgableComponents[peer].TryRemove(placement.Key, out _);
				}
			}
		}
	}

	public void AddToPurgeList(AccountSession peer, uint componentId, Vector2 position, float radius)
	{
		purgableComponents.TryAdd(peer, new());

		if (purgableComponents.TryGetValue(peer, out var inner))
		{
			// A componentId already listed keeps its first position and radius.
			lock (inner)
				inner.TryAdd(componentId, new()
				{
					EntityId = componentId,
					WorldPosition = position,
					Radius = radius
				});
		}
	}
}
