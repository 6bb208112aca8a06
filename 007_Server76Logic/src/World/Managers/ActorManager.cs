/*
 * Keeps three concurrent registries: actors by entity id, account sessions (peers) by the entity
 * id of their active actor, and sessions by a ushort client id. Adds and removes use
 * TryAdd/TryRemove, so a duplicate or missing key returns false instead of throwing. Each
 * successful change raises its event through a loop that logs and swallows a throwing handler so
 * the remaining handlers still run. Actor lookups check the peer table first, so a session's
 * current active actor wins over a stored actor with the same id. The client id table is filled
 * only by MapClientId and is emptied by RemovePeer and Clear.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;
using System.Collections.Concurrent;

namespace Server76.Logic.World.Managers
{
    public sealed class ActorManager
    {
        public event Action<Actor>? ActorAdded;
        public event Action<Actor>? ActorRemoved;
        public event Action<AccountSession>? PeerAdded;
        public event Action<AccountSession, uint>? PeerRemoved;

        private readonly ConcurrentDictionary<uint, Actor> actors = new();
        private readonly ConcurrentDictionary<uint, AccountSession> peers = new();

        /// <summary>
        /// Reverse lookup from a client id to its session. AddPeer does not fill it, so callers map
        /// the id separately with MapClientId.
        /// </summary>
        private readonly ConcurrentDictionary<ushort, AccountSession> sessionToPeer = new();

        public int ActorCount => actors.Count;

        public Actor? GetActor(uint entityId)
        {
            // A peer's live ActiveActor takes precedence, so if entity 5 is both a peer and a
            // stored actor, the peer's actor is returned.
            if (peers.TryGetValue(entityId, out var session) && session?.ActiveActor is Actor actor)
                return actor;

            return actors.TryGetValue(entityId, out var stored) ? stored : null;
        }

        public bool TryGetActor(uint entityId, out Actor? actor)
        {
            actor = GetActor(entityId);
            return actor is not null;
        }

        public bool HasActor(uint entityId)
        {
            // Checks only the actor table, so this can be false while GetActor still finds a
            // peer's active actor for the same id.
            return actors.ContainsKey(entityId);
        }

        public IReadOnlyList<Actor> GetActors()
        {
            return GetActors(null);
        }

        public IReadOnlyList<Actor> GetActors(Func<Actor, bool>? predicate)
        {
            // Builds a snapshot list; enumerating a ConcurrentDictionary does not throw under
            // concurrent writes, but changes made during the loop may or may not appear.
            var result = new List<Actor>(actors.Count);
            foreach (var pair in actors)
            {
                var actor = pair.Value;
                if (actor == null)
                    continue;

                if (predicate == null || predicate(actor))
                    result.Add(actor);
            }

            return result;
        }

        public IReadOnlyList<Actor> GetAIActors()
        {
            return GetActors(actor => actor.IsAI);
        }

        public IReadOnlyList<Actor> GetSessionBoundActors()
        {
            return GetActors(actor => actor.IsSessionBound);
        }

        public bool AddActor(Actor actor)
        {
            if (actor == null)
                return false;

            // A second actor with an existing EntityId is rejected and raises no event.
            if (!actors.TryAdd(actor.EntityId, actor))
                return false;

            Raise(ActorAdded, actor, nameof(ActorAdded));
            return true;
        }

        public bool RemoveActor(uint entityId, out Actor? removed)
        {
            if (!actors.TryRemove(entityId, out removed))
                return false;

            Raise(ActorRemoved, removed, nameof(ActorRemoved));
            return true;
        }

        public bool RemoveActor(uint entityId)
        {
            return RemoveActor(entityId, out _);
        }

        public int PeerCount => peers.Count;

        public AccountSession? GetPeer(uint entityId)
        {
            return peers.TryGetValue(entityId, out var session) ? session : null;
        }

        public bool TryGetPeer(uint entityId, out AccountSession? session)
        {
            return peers.TryGetValue(entityId, out session);
        }

        public bool HasPeer(uint entityId)
        {
            return peers.ContainsKey(entityId);
        }

        public Actor? GetPeerActor(uint entityId)
        {
            // Reads ActiveActor at call time, so it reflects the session's current actor even if
            // that actor's id no longer matches the key it was added under.
            return peers.TryGetValue(entityId, out var session) ? session?.ActiveActor : null;
        }

        public bool TryGetPeerActor(uint entityId, out Actor? actor)
        {
            actor = GetPeerActor(entityId);
            return actor is not null;
        }

        public IReadOnlyList<AccountSession> GetPeers()
        {
            return GetPeers(null);
        }

        public IReadOnlyList<AccountSession> GetPeers(Func<AccountSession, bool>? predicate)
        {
            var result = new List<AccountSession>(peers.Count);
            foreach (var pair in peers)
            {
                var session = pair.Value;
                if (session == null)
                    continue;

                if (predicate == null || predicate(session))
                    result.Add(session);
            }

            return result;
        }

        public IReadOnlyList<Actor> GetPeerActors()
        {
            var result = new List<Actor>(peers.Count);
            foreach (var pair in peers)
            {
                if (pair.Value?.ActiveActor is Actor actor)
                    result.Add(actor);
            }

            return result;
        }

        public bool AddPeer(AccountSession session)
        {
            // A null session or one with no active actor cannot be keyed, so it is refused.
            var actor = session?.ActiveActor;
            if (actor == null)
                return false;

            // The key is the active actor's EntityId at the moment of adding; later changes to
            // ActiveActor do not rekey the entry.
            if (!peers.TryAdd(actor.EntityId, session))
                return false;

            Raise(PeerAdded, session, nameof(PeerAdded));
            return true;
        }

        public bool RemovePeer(uint entityId, out AccountSession? session)
        {
            if (!peers.TryRemove(entityId, out session))
                return false;

            // Drop the reverse client id mapping as well.
            if (session != null)
                sessionToPeer.TryRemove(new KeyValuePair<ushort, AccountSession>(session.ClientId, session));

            // Invokes each handler separately, as Raise does, so one throwing handler is logged
            // with the entity id and the others still receive the removal.
            if (PeerRemoved != null)
            {
                foreach (var handler in PeerRemoved.GetInvocationList().Cast<Action<AccountSession?, uint>>())
                {
                    try
                    {
                        handler(session, entityId);
                    }
                    catch (Exception ex)
                    {
                        Logging.Write(
                            LogLevel.Error,
                            "ActorManager: PeerRemoved handler threw for entity {0}: {1}",
                            entityId.ToHex(),
                            ex);
                    }
                }
            }

            return true;
        }

        public bool RemovePeer(uint entityId)
        {
            return RemovePeer(entityId, out _);
        }

        public bool HasClientId(ushort clientId)
        {
            return sessionToPeer.ContainsKey(clientId);
        }

        public bool TryGetSessionByClientId(ushort clientId, out AccountSession? session)
        {
            return sessionToPeer.TryGetValue(clientId, out session);
        }

        public AccountSession? GetSessionByClientId(ushort clientId)
        {
            return sessionToPeer.TryGetValue(clientId, out var session) ? session : null;
        }

        public void MapClientId(ushort clientId, AccountSession session)
        {
            if (session == null)
                return;

            // Removing first makes the following TryAdd succeed, so mapping an id that is already
            // taken replaces its old session.
            sessionToPeer.TryRemove(clientId, out _);
            sessionToPeer.TryAdd(clientId, session);
        }

        public void UnmapClientId(ushort clientId)
        {
            sessionToPeer.TryRemove(clientId, out _);
        }

        public bool IsClientIdInUse(ushort clientId)
        {
            // Scans the sessions of stored actors rather than the client id table, so an id mapped
            // only through MapClientId reports false here; cost grows with actor count.
            foreach (var pair in actors)
            {
                if (pair.Value?.Session?.ClientId is ushort owned && owned == clientId)
                    return true;
            }
            return false;
        }

        public void Clear()
        {
            // Keys are copied to an array before removing, and each removal raises ActorRemoved,
            // so handlers see every actor leave.
            foreach (var id in actors.Keys.ToArray())
                RemoveActor(id, out _);

            foreach (var id in peers.Keys.ToArray())
                RemovePeer(id, out _);

            // Drops any mappings left over that were not tied to a removed peer.
            sessionToPeer.Clear();
        }

        private static void Raise<T>(Action<T>? handlers, T argument, string name)
        {
            if (handlers == null)
                return;

            // Handlers are called one by one instead of through the multicast delegate, because
            // one exception would otherwise stop the rest.
            foreach (var handler in handlers.GetInvocationList().Cast<Action<T>>())
            {
                try
                {
                    handler(argument);
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.Error, "ActorManager: {0} handler threw: {1}", name, ex);
                }
            }
        }
    }
}
