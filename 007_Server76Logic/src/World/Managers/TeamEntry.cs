/*
 * Keeps the replicated state of one team. A TesObject holds the team, team-health and team
 * voice-chat snapshot components, and a map links each member entity id to that member's live
 * Actor. UpdateTeam rebuilds that map from a member list, pushes the lobby id onto every linked
 * actor and rewrites all three components. RefreshHealth later re-applies the lobby id and
 * rewrites the health data only when it has changed. RemoveMember drops the leaving and
 * disconnected ids, moves leadership if needed and calls UpdateTeam again. The getters read the
 * team component directly, with no null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Managers
{

    /// <summary>
    /// This class is used to manage teams.
    /// Teams are currently considered to be player groups.
    /// A group has a lobby id that is shared by all of its members.
    /// </summary>
    public class TeamEntry
    {
        private readonly WorldStateService world;
        public TesObject objectContainer { get; private set; }
        /// <summary>
        /// Keyed by member entity id. It holds only the members that had a peer actor at the last
        /// UpdateTeam, minus any later DropLinkedActor removals. The health and voice data are
        /// built from this map, so they cover only these members.
        /// </summary>
        private readonly Dictionary<uint, Actor> linkedActors;
        public TeamEntry(uint entity, uint resourceId, WorldStateService world)
        {
            this.linkedActors = new Dictionary<uint, Actor>();
            this.world = world;
            // Registers the three components that the update and getter methods below read and
            // write on this object.
            objectContainer = new TesObject(entity, resourceId, PoolTypes.TEAM, new List<ComponentType>()
            {
                ComponentType.TeamSnapshotComponent,
                ComponentType.TeamHealthSnapshotComponent,
                ComponentType.TeamVoiceChatDataSnapshotComponent,
            });
            objectContainer.InitVirtualMachine();
        }

        public IEnumerable<SnapshotEntry> GetComponents(AccountSession peer)
        {
            return this.objectContainer.GetComponents(peer);
        }

        /// <summary>
        /// teamMembers may contain duplicate ids or ids with no peer actor, and both are filtered
        /// out before the snapshot is written. For example, [5,7,5,9] with no actor for 9 links
        /// {5,7}, writes Members [5,7] and sets MemberCount to 2.
        /// </summary>
        public void UpdateTeam(Server76.Common.Common.TeamType teamType, uint playerEntityId, ulong teamid, uint teamInviteType, List<uint> teamMembers)
        {
            var linkedActorsConverted = new Dictionary<uint, Actor>();

            // collect the actors of all members that have a connected player
            foreach (var member in teamMembers)
            {
                // This check stops Add from throwing when the same id appears a second time in
                // teamMembers.
                if (!linkedActorsConverted.ContainsKey(member))
                {
                    // if the id has already been converted, just skip it

                    // only members that are players get added to the linked actors
                    var actor = world.ActorManager.GetPeerActor(member);
                    if (actor != null)
                    {
                        linkedActorsConverted.Add(member, actor);
                    }


                }
            }


            // put our newly added members into our linked actors pool

            this.linkedActors.Clear();

            // The field is readonly, so the existing dictionary is emptied and refilled instead of
            // being replaced.
            foreach (var actor in linkedActorsConverted)
            {
                this.linkedActors.Add(actor.Key, actor.Value);
            }

            // at this point, teamMembers is the current set of actors for the Team Object
            teamMembers = teamMembers.Where(linkedActorsConverted.ContainsKey).Distinct().ToList();

            var teamObject = this.objectContainer.GetComponent<TeamSnapshotComponent>();

            // An existing nonzero LeaderId always wins, and playerEntityId is used only when there
            // is no component or no leader yet. This is why RemoveMember writes the new LeaderId
            // itself before calling here.
            uint teamLeader;
            if (teamObject != null)
            {
                if (teamObject.LeaderId != 0)
                {
                    teamLeader = teamObject.LeaderId;
                }
                else
                {
                    teamLeader = playerEntityId;
                }
            }
            else
            {
                teamLeader = playerEntityId;
            }

            // update the linked actors also:
            foreach (var actor in this.linkedActors)
            {
                // add our lobby path so players in the same team share it
                actor.Value.TeamId = (uint)teamid;
                // The session keeps the full 64-bit lobby id, while TeamId and MemberPlayerTeamId
                // get only the low 32 bits through the uint cast.
                actor.Value.Session.LobbyId = teamid;

                actor.Value.UpdateComponent<PlayerCoreSnapshotComponent>(item =>
                {
                    item.MemberPlayerTeamId = (uint)teamid;
                });
            }

            // set the team type
            // add the leader of this group
            // set the number of players that'll show up in the overview screen
            // add all the members of this group to the overview screen
            // set an empty blocked player id list
            // send the team invite type

            this.objectContainer.UpdateComponent<TeamSnapshotComponent>(item =>
            {
                item.PlayerTeamType = teamType;
                item.LeaderId = teamLeader;
                item.LobbyId = teamid;
                // The blocked list is reset to empty on every team update.
                item.BlockedPlayerList = Array.Empty<uint>();
                item.TeamInviteType = teamInviteType;
                item.MemberCount = (ushort)teamMembers.Count;
                // The linkedActors lookups cannot miss, because teamMembers was filtered to the
                // keys of linkedActorsConverted, which was copied into linkedActors.
                item.Members = teamMembers.Select(member => new TeamSnapshotComponent.TeamMember
                {
                    EntityId = member,
                    Avatar = linkedActors[member].Session.AvatarId,
                    Level = (uint)linkedActors[member].Session.PlayerSession.Level
                }).ToList();
            });

            this.objectContainer.UpdateComponent<TeamHealthSnapshotComponent>(item =>
            {
                item.Data = this.linkedActors.Select(member => new TeamHealthSnapshotComponent.HealthData
                {
                    Id = member.Key,
                    LifeState = (byte)member.Value.GetActorLifeState(),
                    HealthPercentage = member.Value.GetHealthPercentage(),
                    RadsPercentage = member.Value.GetRadsPercentage()
                }).ToList();
            });

            this.objectContainer.UpdateComponent<TeamVoiceChatDataSnapshotComponent>(item =>
            {
                // Every linked actor gets the same fixed status 0 and channel type 1.
                item.Data = this.linkedActors.Select(member => new TeamVoiceChatDataSnapshotComponent.VoiceData
                {
                    Id = member.Key,
                    VOICE_CHAT_STATUS = 0,
                    VIVOX_CHANNEL_TYPE = (VivoxChannelType)1,
                }).ToList();
            });
        }

        /// <summary>
        /// With no linked actors this returns at once, and the previous health data stays in the
        /// component.
        /// </summary>
        public void RefreshHealth()
        {
            if (this.linkedActors.Count == 0)
                return;

            foreach (var actor in this.linkedActors.Values)
            {
                // The team id is read from the team component on each pass, and the uint cast
                // keeps only its low 32 bits.
                actor.TeamId = (uint)this.GetTeamID();
                actor.Session.LobbyId = this.GetTeamID();

                // update our player core component only when it differs
                if (actor.GetComponent<PlayerCoreSnapshotComponent>()?.MemberPlayerTeamId != actor.TeamId)
                {
                    // When the core component is missing, the null-conditional comparison yields
                    // null, which is never equal to a uint, so the update is attempted in that
                    // case too.
                    actor.UpdateComponent<PlayerCoreSnapshotComponent>(core =>
                    {
                        core.MemberPlayerTeamId = actor.TeamId;
                    });
                }
            }

            var teamHealthSnapshotComponent = this.objectContainer.GetComponent<TeamHealthSnapshotComponent>();
            var data = this.linkedActors.Select(member => new TeamHealthSnapshotComponent.HealthData
            {
                Id = member.Key,
                LifeState = (byte)member.Value.GetActorLifeState(),
                HealthPercentage = member.Value.GetHealthPercentage(),
                RadsPercentage = member.Value.GetRadsPercentage()
            }).ToList();

            // The health data is compared entry by entry in order, so the same entries in a
            // different order count as a change. If two members both keep identical life state,
            // health and rads, the method returns here without writing the component.
            if (teamHealthSnapshotComponent?.Data != null && 
                teamHealthSnapshotComponent.Data.Count == data.Count)
            {
                var isSame = true;
                for (var i = 0; i < data.Count && isSame; i++)
                {
                    isSame = teamHealthSnapshotComponent.Data[i].Id == data[i].Id &&
                             teamHealthSnapshotComponent.Data[i].LifeState == data[i].LifeState &&
                             teamHealthSnapshotComponent.Data[i].HealthPercentage == data[i].HealthPercentage &&
                             teamHealthSnapshotComponent.Data[i].RadsPercentage == data[i].RadsPercentage;
                }
                
                if (isSame)
                {
                    return;
                }
            }

            this.objectContainer.UpdateComponent<TeamHealthSnapshotComponent>(item =>
            {
                item.Data = data;
            });
        }

        /// <summary>
        /// Only the actor map loses the entry. The team component's Members list and MemberCount
        /// stay as they are until the next UpdateTeam.
        /// </summary>
        public void DropLinkedActor(uint entityId)
        {
            this.linkedActors.Remove(entityId);
        }

        /// <summary>
        /// Returns the ids of remaining members that still have a peer. For example, with members
        /// [4,6,8], where 4 is leader and is removed and 8 has no peer, remaining is [6]. LeaderId
        /// becomes 6, and UpdateTeam runs with [6]. An empty result leaves the components
        /// untouched.
        /// </summary>
        public List<uint> RemoveMember(uint entityId)
        {
            // The fallback covers only a null Members list.
            var members = this.GetTeamMembers() ?? new List<TeamSnapshotComponent.TeamMember>();

            var remaining = members.Select(member => member.EntityId).Where(id =>
                id != entityId && this.world.ActorManager.HasPeer(id)).ToList();

            if (remaining.Count > 0)
            {
                if (this.GetTeamLeader() == entityId)
                {
                    this.objectContainer.UpdateComponent<TeamSnapshotComponent>(item =>
                    {
                        item.LeaderId = remaining[0];
                    });
                }

                // The invite type is passed as 1, and remaining[0] only matters as the leader when
                // LeaderId is zero.
                this.UpdateTeam(this.GetTeamType(), remaining[0], this.GetTeamID(), 1, remaining);
            }

            return remaining;
        }

        /// <summary>
        /// MemberCount reflects the last UpdateTeam, not any later DropLinkedActor calls.
        /// </summary>
        public ushort GetPlayerCount()
        {
            return this.objectContainer.GetComponent<TeamSnapshotComponent>().MemberCount;
        }

        public TeamType GetTeamType()
        {
            return this.objectContainer.GetComponent<TeamSnapshotComponent>().PlayerTeamType;
        }

        public uint GetTeamLeader()
        {
            return this.objectContainer.GetComponent<TeamSnapshotComponent>().LeaderId;
        }

        public List<TeamSnapshotComponent.TeamMember> GetTeamMembers()
        {
            return this.objectContainer.GetComponent<TeamSnapshotComponent>().Members;
        }

        /// <summary>
        /// This is the teamid last written by UpdateTeam, kept at full 64-bit width.
        /// </summary>
        public ulong GetTeamID()
        {
            return this.objectContainer.GetComponent<TeamSnapshotComponent>().LobbyId;
        }
    }
}
