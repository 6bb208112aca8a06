using System;
using System.Numerics;
using Server76.Logic.WorldSpaceSim.Entities;

namespace Server76.Logic.WorldSpaceSim.Events;

/// <summary>
/// Publishes short-lived events to subscribed agents in the same cell. Immediate range-filtered delivery.
/// LOS filtering for noise events keeps agents from "seeing" through walls.
/// </summary>
public sealed class SimEventBus
{
	private readonly AgentRegistry _entities;
	public SimEventBus(AgentRegistry entities) => _entities = entities;

	/// <summary>Publish an event into its cell. Returns the number of recipients. <paramref name="lineClear"/> gates
	/// noise events at the source so agents don't perceive across walls.</summary>
	public int Publish(SimEvent e, Func<Vector3, Vector3, bool> lineClear = null)
	{
		// Squared compare; an agent exactly at Radius still receives the event.
		float r2 = e.Radius * e.Radius;
		int n = 0;
		// Every registered entity is scanned; only live, subscribed agents (AI actors, the ones
		// with nav state) in the same location qualify.
		foreach (var ent in _entities.All)
		{
			if (ent.Kind != SimEntityKind.Actor || ent.Nav == null || !ent.Alive || ent.LocationId != e.LocationId) continue;
			if (!ent.IsSubscribed(e.Kind)) continue;
			if (ent.Actor != null && ent.Actor.EntityId == e.SourceEntityId) continue; // don't hear yourself
			if (Vector3.DistanceSquared(ent.Position, e.Position) > r2) continue;
			// Sight-line filtering applies only to noise events, only when lineClear is given,
			// and runs last after the cheaper filters.
			if (e.Kind == SimEventKind.Noise && lineClear != null && !lineClear(e.Position, ent.Position)) continue;
			ent.Deliver(e);
			n++;
		}
		return n;
	}
}
