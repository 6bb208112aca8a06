/*
 * Keeps every simulation entity under an integer id, and entities backed by an actor also under
 * that actor's entity id, in two concurrent maps. Every Register method draws a new id from one
 * atomic counter. Agents and players are entered in both maps, while sounds and projectiles are
 * entered only in the id map. Unregister clears Alive and removes the entity from both maps.
 */
using Server76.Logic.AI;
using Server76.Logic.World.Classes;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;

namespace Server76.Logic.WorldSpaceSim.Entities;

public sealed class AgentRegistry
{
	private readonly ConcurrentDictionary<int, SimEntity> _byId = new ConcurrentDictionary<int, SimEntity>();
	private readonly ConcurrentDictionary<uint, SimEntity> _byActor = new ConcurrentDictionary<uint, SimEntity>();
	private int _nextId;

	public int Count => _byId.Count;

	/// <summary>
	/// Register a non-player agent. An actor that is already registered returns its existing entity.
	/// </summary>
	public SimEntity RegisterAgent(Actor actor, AINode node, AgentProfile profile)
	{
		// An already known actor gets its existing entity back. A null actor is still registered,
		// but it can only be found by id.
		if (actor != null && _byActor.TryGetValue(actor.EntityId, out var dup)) return dup;
		// _nextId starts at 0 and is incremented before use, so the first id is 1 and 0 is never
		// handed out.
		int id = Interlocked.Increment(ref _nextId);
		var e = SimEntity.CreateAgent(id, actor, node, profile);
		_byId[id] = e;
		if (actor != null) _byActor[actor.EntityId] = e;
		return e;
	}

	/// <summary>Register a player actor for spatial coupling.</summary>
	public SimEntity RegisterPlayer(Actor actor)
	{
		// Unlike RegisterAgent, a player needs an actor: with null nothing is registered and null
		// is returned.
		if (actor == null) return null;
		if (_byActor.TryGetValue(actor.EntityId, out var dup)) return dup;
		int id = Interlocked.Increment(ref _nextId);
		var e = SimEntity.CreatePlayer(id, actor);
		_byId[id] = e;
		_byActor[actor.EntityId] = e;
		return e;
	}

	/// <summary>Register a sound emitter at a position in a cell.</summary>
	public SimEntity RegisterSound(uint locationId, Vector3 position, SoundEmitter emitter)
	{
		int id = Interlocked.Increment(ref _nextId);
		var e = SimEntity.CreateSound(id, locationId, position, emitter);
		_byId[id] = e;
		return e;
	}

	/// <summary>Register a projectile carrier.</summary>
	public SimEntity RegisterProjectile(uint locationId, Vector3 position, CollisionBody body)
	{
		int id = Interlocked.Increment(ref _nextId);
		var e = SimEntity.CreateProjectile(id, locationId, position, body);
		_byId[id] = e;
		return e;
	}

	public void Unregister(SimEntity entity)
	{
		if (entity == null) return;
		// Alive is cleared before the entity leaves the maps, so code that still holds the
		// reference, like the event bus scan, skips it.
		entity.Alive = false;
		_byId.TryRemove(entity.Id, out _);
		if (entity.Actor != null) _byActor.TryRemove(entity.Actor.EntityId, out _);
	}

	/// <summary>By actor entity id (host spawn/destroy hook).</summary>
	public void UnregisterActor(uint actorEntityId)
	{
		if (_byActor.TryGetValue(actorEntityId, out var e)) Unregister(e);
	}

	public bool TryGet(int id, out SimEntity entity) => _byId.TryGetValue(id, out entity);
	public SimEntity ForActor(uint actorEntityId) => _byActor.TryGetValue(actorEntityId, out var e) ? e : null;
	/// <summary>
	/// ConcurrentDictionary.Values returns a snapshot, so callers can iterate while entities
	/// register or unregister.
	/// </summary>
	public IEnumerable<SimEntity> All => _byId.Values;
}
