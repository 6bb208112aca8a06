using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Server76.Logic.Services.ServiceClasses
{
    /// <summary>
    /// Keeps the roster of players and simulated players, keyed by actor entity id, and turns team
    /// requests into TeamManager calls. Init must run before any member that uses world.
    /// </summary>
    public class LobbyService : ServiceBase
    {
        private WorldStateService world;
        public LobbyService()
        {
            lobbySlots = new Dictionary<int, LobbySlot>();

        }

        public override void Init()
        {
            world = ServiceHost.GetService<WorldStateService>();
        }

        /// <summary>
        /// Realease some memmory
        /// </summary>
        public override void Dispose()
        {
            // After this the roster and slot maps are null, so no other member may be called on a
            // disposed service.
            base.Dispose();
            socialDataList.Clear();
            socialDataList = null;
            lobbySlots.Clear();
            lobbySlots = null;
            
        }

        /// <summary>
        /// Holds at most one entry per entity id. A duplicate add changes nothing here.
        /// </summary>
        private ConcurrentDictionary<uint, LargeDataSocialData.SocialData> socialDataList = new ConcurrentDictionary<uint, LargeDataSocialData.SocialData>();
        private Dictionary<int, LobbySlot> lobbySlots;
  

        public BaseGameNetworkMessage GetSocialData()
        {
            return MessageTransformer.New<StartLargeDataTransferMsg>(item =>
            {
                item.TransferType = LargeDataTransferTypes.SocialData;
                item.BatchCount = 1;
                
                item.DataStream = new LargeDataSocialData{ socialDataList = socialDataList };
            });
        }

        /// <summary>
        /// All entity ids currently in the social list.
        /// </summary>
        public ICollection<uint> SocialEntityIds => socialDataList.Keys;

        /// <summary>
        /// Whether this actor is in the social/lobby roster.
        /// </summary>
        public bool HasSocialData(uint entityId) => socialDataList.ContainsKey(entityId);

        /// <summary>
        /// A one-entry LargeDataSocialData message for a single actor, or null if the actor has no social entry.
        /// </summary>
        public BaseGameNetworkMessage GetSingleSocialSync(uint entityId)
        {
            // Returns null for an id that is not in the roster, so callers must check for null
            // before queuing.
            if (!socialDataList.TryGetValue(entityId, out var entry))
                return null;
            // Wraps the entry in its own one-item dictionary so the message carries only this
            // actor and not the whole roster.
            var single = new ConcurrentDictionary<uint, LargeDataSocialData.SocialData>();
            single.TryAdd(entityId, entry);
            return MessageTransformer.New<StartLargeDataTransferMsg>(item =>
            {
                item.TransferType = LargeDataTransferTypes.SocialData;
                item.BatchCount = 1;
                item.DataStream = new LargeDataSocialData { socialDataList = single };
            });
        }

        public BaseGameNetworkMessage GetSocialRemoval(uint entityId)
        {
            return new StartLargeDataTransferMsg
            {
                BatchCount = 1,
                TransferType = LargeDataTransferTypes.SocialDataRemoval,
                DataStream = new LargeDataSocialDataRemoval
                {
                    entityIds = new List<uint> { entityId }
                }
            };
        }

        public void AddSocialData(AccountSession session)
        {

            // On first registration an entry is built and sent to this client. If the entity is
            // already listed, the fields are set from the session and nothing is queued.
            if (!socialDataList.ContainsKey(session.ActiveActor.EntityId))
            {

                // The lobby/roster identity is derived from the BNet id, so it is stable
                // across every session of an account.
                var gameAccountId = GetGameAccountId(session.AccountInfo.MasterUidAndBuid);
                Logging.Write(LogLevel.Game, "Adding session {0}, account {1}, gameAccount {2:X16}, char {3}, entity {4} to lobby social list", session.SessionId, session.AccountInfo.Id, gameAccountId, session.PlayerSession.Id, TypeHelpers.ToHex(session.ActiveActor.EntityId));
                var socialInfo = new LargeDataSocialData.SocialData
                {
                    AvatarFormID = session.AvatarId,
                    GameAccountID = gameAccountId,
                    GameAccountName = session.AccountInfo.DisplayName,
                    IsInCharGen = session.ActiveActor.IsInCharGen,
                    LobbyId = 0,
                    BNETCompressedID = session.AccountInfo.MasterUidAndBuid, 
                    PlatformAccountId = ""
                };

                socialDataList.TryAdd(session.ActiveActor.EntityId, socialInfo);

                // Send this client its own social add; remote peers receive it through the scoped sender.
                var msg = GetSingleSocialSync(session.ActiveActor.EntityId);
                if (msg != null)
                    world.QueueService.Queue(session, msg);
                Logging.Write(LogLevel.Game,
                    "Registered social entry {0} ({1}); scope pass delivers remote players.",
                    TypeHelpers.ToHex(session.ActiveActor.EntityId), socialInfo.GameAccountName);

                Logging.Write(LogLevel.Game, "Social Data for {0} registered; remote peers receive it through scoped sender.", TypeHelpers.ToHex(session.ActiveActor.EntityId));

  

                return;
            }

            var s = socialDataList[session.ActiveActor.EntityId];
            s.AvatarFormID = session.AvatarId;
            // Uses the same derivation as the add path, so the id stays the same across refreshes.
            s.GameAccountID = GetGameAccountId(session.AccountInfo.MasterUidAndBuid);
            s.GameAccountName = session.AccountInfo.DisplayName;
            s.IsInCharGen = session.ActiveActor.IsInCharGen;
            s.LobbyId = session.LobbyId;
            s.BNETCompressedID = session.AccountInfo.MasterUidAndBuid;
            s.PlatformAccountId = "";
        }

        /// <summary>
        /// Find a connected peer by the GameAccountID derived from its BNet id.
        /// </summary>
        public AccountSession FindSessionByGameAccountId(ulong gameAccountId)
        {
            if (world == null) return null;
            return world.ActorManager.GetPeers()
                .FirstOrDefault(s => s?.AccountInfo != null && GetGameAccountId(s.AccountInfo.MasterUidAndBuid) == gameAccountId);
        }

        /// <summary>
        /// The roster/lobby GameAccountID for this player: the social entry's GameAccountID,
        /// falling back to the account-derived id until the social entry exists.
        /// </summary>
        internal ulong GameAccountIdFor(AccountSession session)
        {
            // Prefers the stored entry, so a simulated player's supplied GameAccountID wins over
            // one derived from an account.
            return socialDataList.TryGetValue(session.ActiveActor.EntityId, out var entry)
                ? entry.GameAccountID
                : GetGameAccountId(session.AccountInfo.MasterUidAndBuid);
        }

        /// <summary>
        /// Actor variant of <see cref="GameAccountIdFor(AccountSession)"/>; returns 0 when the actor
        /// has neither a social entry nor an account.
        /// </summary>
        internal ulong GameAccountIdFor(Actor actor)
        {
            // 0 means "unknown". GetGameAccountId never returns 0, so the two cannot be confused.
            if (actor == null) return 0;
            if (socialDataList.TryGetValue(actor.EntityId, out var entry))
                return entry.GameAccountID;
            if (actor.Session?.AccountInfo == null) return 0;
            return GetGameAccountId(actor.Session.AccountInfo.MasterUidAndBuid);
        }

        /// <summary>
        /// The roster/lobby id: the first 16 hex digits of the BNet id, never zero.
        /// </summary>
        private static ulong GetGameAccountId(Guid buid)
        {
            // The "N" format gives 32 hex digits without hyphens, and the first 16 are parsed as
            // base 16. For example, 12345678-9abc-def0-... gives 0x123456789ABCDEF0.
            var low = Convert.ToUInt64(buid.ToString("N").Substring(0, 16), 16);
            // Zero is mapped to 1 so that 0 stays free as the "unknown" result of
            // GameAccountIdFor(Actor).
            return low == 0 ? 1 : low;
        }
        
        public void Remove(uint entityId)
        {
            Logging.Write(LogLevel.Game, "Removing entity {0} from lobby social list", TypeHelpers.ToHex(entityId));
            // The removal is broadcast only when an entry existed, so a repeat or an unknown id
            // sends nothing.
            if (socialDataList.ContainsKey(entityId))
            {
                socialDataList.TryRemove(entityId, out LargeDataSocialData.SocialData a);

                // The removal goes to every client through QueueAll, not only to the owner.
                world.QueueAll(new StartLargeDataTransferMsg
                {
                    BatchCount = 1,
                    TransferType = LargeDataTransferTypes.SocialDataRemoval,
                    DataStream = new LargeDataSocialDataRemoval
                    {
                        entityIds = new List<uint> { entityId }
                    }
                });
            }
            
        }

        /// <summary>
        /// A player is joining a team. Not sure when we create a new team and when we join an existing one.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="msg"></param>
        public void Update(AccountSession session, PlayerLobbyMembershipChangedMsg msg)
        {
           
            // We want to host a new team
            if (msg.LobbyLeaderId == session.AccountInfo.Id && msg.PlayerTeamChangeReason == 10)
            {
                // The branches are tested in order and only the first match runs. A leader asking
                // with reason 10 creates the team even when LobbyId is non-zero.
                Logging.Write(LogLevel.Game, "{0} requesting to create team {1}", TypeHelpers.ToHex(session.ActiveActor.EntityId), msg.LobbyId);
                
                // The requester is both the leader and the only initial member.
                world.TeamManager.CreateTeam((uint)msg.LobbyId, session.ActiveActor.EntityId, new List<uint>() { session.ActiveActor.EntityId }, msg.PlayerTeamType);
                
            }
            // We want to join a team
            else if(msg.LobbyId != 0)
            {
                // This runs for any non-zero LobbyId that did not match the create branch,
                // whatever the reason code.
                world.TeamManager.JoinTeam((ulong)msg.LobbyId, session.ActiveActor.EntityId);
                Logging.Write(LogLevel.Game, "{0} requesting to join team {1}", TypeHelpers.ToHex(session.ActiveActor.EntityId), msg.LobbyId);
            }
            else if (msg.LobbyId == 0 && msg.PlayerTeamChangeReason == 5)
            {
                // Reason 5 with lobby 0 leaves the team, and the session's lobby is reset to 0 to
                // match.
                world.TeamManager.RemovePlayer(session.ActiveActor.EntityId);
                session.LobbyId = 0;
            }
            else if( msg.PlayerTeamChangeReason == 0)
            {
                Logging.Write(LogLevel.Game, "{0} joining server. Requests dummy private team.", TypeHelpers.ToHex(session.ActiveActor.EntityId));
                
                // A reason 0 with lobby 0 is acted on only in Quest worlds. Elsewhere it is just
                // logged.
                if(world.WorldType == WorldTypes.Quest)
                    world.TeamManager.BabylonGetAvailableTeam(session);
            }
            
            // This is logged for every request, including ones that matched no branch.
            Logging.Write(LogLevel.Game, "Lobby Update - Session {0}, Account {1} - Lobby {2} - LobbyLeaderId {3} - TeamChangeReason {4} - PlayerTeamType {5}",
                                            session.SessionId, session.AccountInfo.Id, msg.LobbyId, msg.LobbyLeaderId, msg.PlayerTeamChangeReason, msg.PlayerTeamType);
        }

        /// <summary>
        /// Injects an NPC / simulated player into the lobby social list
        /// because they don't have a real session.
        /// </summary>
        /// <param name="actor">The simulated player's actor.</param>
        /// <param name="account">The game account id to register.</param>
        /// <param name="CharacterName">The name shown in the roster.</param>
        /// <param name="bnet">The BNet id to register.</param>
        /// <param name="avatar">The avatar form id.</param>
        public void SimulateSocialData(Actor actor, ulong account, string CharacterName, Guid bnet, uint avatar)
        {

            // A simulated actor that is already listed is left as is. Unlike AddSocialData, there
            // is no refresh path.
            if (!socialDataList.ContainsKey(actor.EntityId))
            {
                Logging.Write(LogLevel.Game, "Adding simulated player  account {0}, char {1}, entity {2} to lobby social list", account, CharacterName, TypeHelpers.ToHex(actor.EntityId));
                var socialInfo = new LargeDataSocialData.SocialData
                {
                    AvatarFormID = avatar,
                    GameAccountID = account,
                    GameAccountName = CharacterName,
                    IsInCharGen = false,
                    LobbyId = 0,
                    BNETCompressedID = bnet,
                    PlatformAccountId = ""
                };

                socialDataList.TryAdd(actor.EntityId, socialInfo);

                var single = new ConcurrentDictionary<uint, LargeDataSocialData.SocialData>();
                single.TryAdd(actor.EntityId, socialInfo);
                var msg = new StartLargeDataTransferMsg
                {
                    TransferType = LargeDataTransferTypes.SocialData,
                    BatchCount = 1,
                    DataStream = new LargeDataSocialData { socialDataList = single }
                };
                // A simulated player has no session of its own, so its add goes to all clients.
                world.QueueAll(msg);
            }
        }

        public class LobbySlot
        {
            public ulong LobbyId { get; set; }
            public List<long> AccountIds { get; set; }
        }
    }
}
