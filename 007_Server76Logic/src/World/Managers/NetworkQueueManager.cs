/*
 * Funnels outgoing messages and components onto each AccountSession's own queue after a shared set
 * of guards. A null peer is logged and dropped, a peer whose active actor is AI is dropped
 * silently, and null payloads are dropped. Messages are wrapped in an EncapsulatedMessage carrying
 * the peer's ClientId and an optional callback. Raw components are wrapped in an
 * EncapsulatedComponent, and components whose header entity id is 0 are rejected with an error
 * log. Register and Unregister maintain a map of sessions keyed by the active actor's entity id,
 * which the Queue methods here don't read.
 */
using System;
using System.Collections.Concurrent;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Structs;

namespace Server76.Logic.World.Managers
{
    public class NetworkQueueManager
    {
        /// <summary>
        /// Keyed by the entity id of the session's active actor at registration time. TryAdd keeps
        /// the first session stored for a given id.
        /// </summary>
        private readonly ConcurrentDictionary<uint, AccountSession> sessions;

        public NetworkQueueManager()
        {
            this.sessions = new ConcurrentDictionary<uint, AccountSession>();
        }

        public void Queue(AccountSession peer, BaseGameNetworkMessage message, Action? callback = null)
        {
            if (peer == null)
            {
                Logging.Write(LogLevel.Error, "QueueService - Tried to queue message for invalid peer by {0}", StackTrace.WhoCalled("Queue"));
                return;
            }

            // NPCs have no transport; anything a sender still pushes their way is dropped here.
            if (peer.ActiveActor?.IsAI ?? false)
                return;

            // A null message is dropped without any log entry, unlike the component overloads,
            // which log an error.
            if (message == null)
                return;

            // The trace line is built only when Trace is enabled, because it formats the message
            // type and reads several nullable session and processor fields.
            if (Logging.IsEnabled(LogLevel.Trace))
            {
                string msgType = message.MessageType.ToString();

                // For large-data transfers, the stream's type name is appended to the type. A null
                // stream prints as batched-chunk.
                if (message.MessageType == Data.Snapshots.Structs.MessageType.START_LARGE_DATA_TRANSFER)
                    msgType += $" ({((StartLargeDataTransferMsg)message).DataStream?.GetType().Name ?? "batched-chunk"})";

                Logging.Write(LogLevel.Trace, "Peer:{0} MSG:{1} - CLBase: {2} SrvBase: {3} - Total Q: {4} - by {5}", peer?.ActiveActor?.EntityId.ToHex() ?? null, msgType, peer?.Processor?.RecvFromPrev?.BaseSequence, peer?.Processor?.SendFromPrev?.BaseSequence, peer?.QueuedMessages.Count, StackTrace.WhoCalled("Queue"));
            }

            // Quest text, quest target-update and quest stage/objective messages are
            // logged with their serialized bytes at NetLog level.
            LogQuestRmsg(peer, message);

            // Enqueued only after every guard has passed, so the kill-feed log below records only
            // messages that were actually queued.
            peer.Queue(new EncapsulatedMessage(message, peer.ClientId, callback));

            if (message is KillFeedMessage killFeedMessage)
                Logging.Write(LogLevel.Information, "KILLFEED queued recipient={0:X8} victim={1:X8} killer={2:X8}",
                              peer.ActiveActor?.EntityId ?? 0, killFeedMessage.VictimEID, killFeedMessage.KillerEID);
        }

        /// <summary>
        /// Quest message delivery diagnostics at <see cref="LogLevel.NetLog"/>: quest text and
        /// quest target-update transfers plus quest stage, objective and objective-event messages.
        /// </summary>
        private static void LogQuestRmsg(AccountSession peer, BaseGameNetworkMessage message)
        {
            // Returns before any serialization when NetLog is off, because both branches below
            // build a full byte array.
            if (!Logging.IsEnabled(LogLevel.NetLog))
                return;

            // Serialization here exists only for logging, so any exception is caught and written
            // to the log instead of escaping into Queue before the message is enqueued.
            try
            {
                byte[]? outBytes = null;
                string msgType = message.MessageType.ToString();

                // Only quest text and quest target-update streams qualify. Other large-data
                // transfers leave outBytes null and log nothing.
                if (message is StartLargeDataTransferMsg largeDataMsg
                    && (largeDataMsg.DataStream is LargeDataQuestText or LargeDataQuestTargetUpdate))
                {
                    msgType += $" ({largeDataMsg.DataStream.GetType().Name})";
                    outBytes = largeDataMsg.GetDataStream();
                }
                else if (message.MessageType is Data.Snapshots.Structs.MessageType.TESQuestEvent_EventMsg
                         or Data.Snapshots.Structs.MessageType.BGSQuestObjectiveTimingsMsg
                         or Data.Snapshots.Structs.MessageType.BGSQuestObjectiveInstanceEvent_BatchedEventMsg)
                {
                    outBytes = message.GetBytes();
                }

                // Messages that match neither branch leave outBytes null, so nothing is written
                // for them.
                if (outBytes != null)
                    Logging.Write(LogLevel.NetLog, "OUT RMSG player 0x{0:X8} {1} len={2} bytes={3}",
                                  peer?.ActiveActor?.EntityId ?? 0, msgType, outBytes.Length, Convert.ToHexString(outBytes));
            }
            catch (Exception e)
            {
                Logging.Write(LogLevel.NetLog, "OUT RMSG serialize/log failed for {0}: {1}", message.MessageType, e.Message);
            }
        }

        /// <summary>
        /// Queues a game component, wrapping it in an <see cref="EncapsulatedComponent"/>.
        /// </summary>
        /// <param name="peer">Destination session.</param>
        /// <param name="component">Component to send.</param>
        /// <param name="callback">Optional completion callback.</param>
        /// <param name="asDefault">Unused.</param>
        public void Queue(AccountSession peer, Data.Snapshots.Component component, Action? callback = null, bool asDefault = false)
        {
            if (peer == null)
            {
                Logging.Write(LogLevel.Error, "QueueService - Tried to queue component for invalid peer by {0}", StackTrace.WhoCalled("Queue"));
                return;
            }

            if (peer.ActiveActor?.IsAI ?? false)
                return;

            if (component == null)
            {
                Logging.Write(LogLevel.Error, "QueueService - Tried to queue null component for session {0} peer {1} by {2}", peer.SessionId, peer.ClientId, StackTrace.WhoCalled("Queue"));
                return;
            }

            // An entity id of 0 in the header is rejected. The component's type, session and
            // client are logged, and the component is not queued.
            if (component.Header.EntityId == 0)
            {
                Logging.Write(LogLevel.Error, "QueueService - Tried to queue component with 0 entityId, type {0} for session {1} peer {2} - {3}", component.GetType().Name, peer.SessionId, peer.ClientId, StackTrace.WhoCalled("Queue"));
                return;
            }

            // The component and callback go into a single wrapper, which the session queues as one
            // entry.
            var encapsulatedComponent = new EncapsulatedComponent(component, callback);

            peer.Queue(encapsulatedComponent);
        }

        /// <summary>
        /// Queues an already-encapsulated component as one unit.
        /// </summary>
        public void Queue(AccountSession peer, EncapsulatedComponent component)
        {
            if (peer == null)
            {
                Logging.Write(LogLevel.Error, "QueueService - Tried to queue component for invalid peer by {0}", StackTrace.WhoCalled("Queue"));
                return;
            }

            if (peer.ActiveActor?.IsAI ?? false)
                return;

            if (component == null)
            {
                Logging.Write(LogLevel.Error, "QueueService - Tried to queue null component for session {0} peer {1} by {2}", peer.SessionId, peer.ClientId, StackTrace.WhoCalled("Queue"));
                return;
            }

            if (component.Header.EntityId == 0)
            {
                Logging.Write(LogLevel.Error, "QueueService - Tried to queue component with 0 entityId, type {0} for session {1} peer {2} - {3}", component.GetType().Name, peer.SessionId, peer.ClientId, StackTrace.WhoCalled("Queue"));
                return;
            }

            // The caller's EncapsulatedComponent is queued as it is, without a new wrapper.
            peer.Queue(component);
        }

        public void Register(AccountSession peer)
        {
            Logging.Write(LogLevel.Debug, "Registering peer index {0} client {1} ({2})", peer.PeerIndex, peer.ClientId, peer.AccountInfo.Username);

            // ActiveActor must be set before this call, since its entity id is the key. If an
            // entry for that id already exists, TryAdd leaves it in place.
            sessions.TryAdd(peer.ActiveActor.EntityId, peer);
        }

        public void Unregister(AccountSession peer)
        {
            Logging.Write(LogLevel.Debug, "Deregistering peer {0} ({1})", peer.ClientId, peer.AccountInfo.Username);

            // If the active actor was cleared before this call, the key can't be derived and no
            // entry is removed.
            if (peer.ActiveActor != null)
                sessions.TryRemove(peer.ActiveActor.EntityId, out _);
        }
    }
}
