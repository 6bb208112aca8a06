/*
 * Keeps one music-type mark per session-bound player and sends add or remove messages for it
 * through the world's queue service. ApplyMusicOnPlayer records the mark and then queues
 * AddMusicTypeOnClient, skipping a type that is already recorded. RemoveMusicFromPlayer sends
 * RemoveMusicTypeOnClient only when the given type equals the recorded one, then drops the record.
 * Records are also dropped when the actor manager raises PeerRemoved.
 */
using System.Collections.Concurrent;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Structs;

namespace Server76.Logic.World.Managers
{
    public class MusicManager
    {
        private readonly WorldStateService worldState;

        /// <summary>
        /// Tracks the music type currently marked on each player, by entity ID.
        /// Guards against re-applying a mark the client already has.
        /// </summary>
        private readonly ConcurrentDictionary<uint, MusicTypes> appliedMusicTypes = new();

        public MusicManager(WorldStateService world)
        {
            worldState = world;

            // Clears the entity's record when its peer leaves, so the map doesn't keep entries for
            // departed peers.
            world.ActorManager.PeerRemoved += (session, entityId) => appliedMusicTypes.TryRemove(entityId, out _);
        }

        public void ApplyMusicOnPlayer(Actor actor, MusicTypes MusicTypeIndex)
        {
            // Returns early for a null actor, for an actor that isn't bound to a session, and when
            // the same type is already recorded, so a repeated apply sends nothing.
            if (actor == null || !actor.IsSessionBound || (appliedMusicTypes.TryGetValue(actor.EntityId, out var current) && current == MusicTypeIndex))
                return;

            Logging.Write(LogLevel.Information, "Applying music type {0} on player {1}.", MusicTypeIndex, actor.EntityId.ToHex());

            // The record is written before the message is queued, and a different earlier type is
            // overwritten, so only the latest type is tracked per entity.
            appliedMusicTypes[actor.EntityId] = MusicTypeIndex;

            var msg = MessageTransformer.New<AddMusicTypeOnClient>(item =>
            {
                item.MusicType = (uint)MusicTypeIndex;
            });

            worldState.QueueService.Queue(actor.Session, msg);
        }

        /// <summary>
        /// The music type currently marked on an actor, if any mark is recorded.
        /// </summary>
        public MusicTypes? AppliedMusicFor(Actor actor)
        {
            if (actor == null)
                return null;

            return appliedMusicTypes.TryGetValue(actor.EntityId, out var typeIndex) ? typeIndex : null;
        }

        public void RemoveMusicFromPlayer(Actor actor, MusicTypes MusicTypeIndex)
        {
            if (actor == null)
                return;

            // An absent or different recorded type sends nothing and leaves the record as it is.
            if (appliedMusicTypes.TryGetValue(actor.EntityId, out var current) && current == MusicTypeIndex)
            {
                Logging.Write(LogLevel.Debug, "Removing music type {0} from player {1}.", MusicTypeIndex, actor.EntityId.ToHex());

                var msg = MessageTransformer.New<RemoveMusicTypeOnClient>(item =>
                {
                    item.MusicType = (uint)MusicTypeIndex;
                });

                worldState.QueueService.Queue(actor.Session, msg);

                appliedMusicTypes.TryRemove(actor.EntityId, out _);
            }
        }
    }
}
