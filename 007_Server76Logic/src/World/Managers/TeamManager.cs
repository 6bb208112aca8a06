/*
 * Keeps the server's table of teams, keyed by team id, and moves players onto and off those teams.
 * The constructor subscribes to the actor manager's PeerRemoved event, so a departing peer is
 * unlinked from every team and then passed to RemovePlayer. CreateTeam, JoinTeam and
 * BabylonGetAvailableTeam each place players through TeamEntry.UpdateTeam and set lobby ids, and
 * RemovePlayer deletes a team, its entity and its pooled id once its member list is empty. Tick
 * works on a one-second accumulator: it refreshes team health and writes each player's shared perk
 * card into their team's snapshot. GetTeamSnapshotData streams every team's components to a peer,
 * and Dispose resets the table along with the Nuclear Winter rotation state.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Diagnostics;

namespace Server76.Logic.World.Managers;

public class TeamManager
{
    /// <summary>
    /// Supplies actor and peer lookup, the team id pool, the perk card handler and entity deletion
    /// to every method here.
    /// </summary>
    private readonly WorldStateService world;

    public TeamManager(WorldStateService world)
    {
        this.world = world;
        // Each team first drops its link to the departing entity, and only then does RemovePlayer
        // strip membership and possibly delete emptied teams; the loop walks a copied array of the
        // teams.
        world.ActorManager.PeerRemoved += (session, entityId) =>
        {
            foreach (var team in TeamEntries.Values.ToArray())
            {
                team.DropLinkedActor(entityId);
            }

            RemovePlayer(entityId);
        };
    }


    /// <summary>
    /// Public and mutable, so other code can read or replace entries directly as well as through
    /// the indexer below.
    /// </summary>
    public Dictionary<uint, TeamEntry> TeamEntries = new();

    /// <summary>
    /// Returns null for an unknown id instead of throwing, and the setter overwrites an existing
    /// entry or adds a new one.
    /// </summary>
    public TeamEntry? this[uint teamID]
    {
        get
        {
            if (TeamEntries.ContainsKey(teamID))
                return TeamEntries[teamID];

            return null;
        }
        set
        {
            if (TeamEntries.ContainsKey(teamID))
                TeamEntries[teamID] = value!;
            else
                TeamEntries.TryAdd(teamID, value!);
        }
    }

    /// <summary>
    /// Seconds accumulated toward the next once-per-second pass in Tick.
    /// </summary>
    private float LastUpdate = 0;
    /// <summary>
    /// Holds the ids of teams opened by the Nuclear Winter fill, in creation order;
    /// babylonTeamCursor indexes the next one to offer a joining player.
    /// </summary>
    private readonly List<uint> babylonTeamOrder = [];
    private int babylonTeamCursor = 0;

    public void Tick(float deltaTime)
    {
        LastUpdate = LastUpdate + deltaTime;

        // The accumulator is reset to zero, not reduced by one, so any overshoot is discarded: 0.6
        // + 0.5 = 1.1 triggers a pass and then restarts at 0.
        if (LastUpdate >= 1)
        {
            LastUpdate = 0;

            foreach (var item in TeamEntries.Values)
            {
                item.RefreshHealth();
            }

            //share perkcards
            foreach (var peer in world.ActorManager.GetPeers())
            {
                if (peer.ActiveActor is not null)
                {
                    // A TeamId of 0 or uint.MaxValue means no team; RemovePlayer writes 0 to
                    // TeamId and uint.MaxValue to the core snapshot's team field.
                    if (peer.ActiveActor.TeamId != 0 && peer.ActiveActor.TeamId != uint.MaxValue)
                        if (TeamEntries.TryGetValue(peer.ActiveActor.TeamId, out var team_entry))
                        {
                            var team = team_entry.objectContainer.GetComponent<TeamSnapshotComponent>();
                            // Picks the first inventory card flagged Shared, in dictionary order;
                            // the result is null when none is shared, and nothing is rebuilt then.
                            var perkcard = peer.ActiveActor.PerkCardsInventory.FirstOrDefault(item => item.Value.Shared).Value;

                            if (perkcard is not null)
                                if (!team.Members.Any(item => item.EntityId == peer.ActiveActor.EntityId && item.SharedPerkCard == perkcard.PerkCardIndex && perkcard.State == Structs.PerkCardState.Equipped))
                                {
                                    Logging.Write(Common.LogLevel.Debug, "Actor {0} is sharing perk {1} with team {2}", peer.ActiveActor.EntityId.ToHex(), perkcard!.PerkCardFormID, peer.ActiveActor.TeamId.ToString());

                                    // Every member's entry is copied with the sharer's card index,
                                    // foil flag and rank, not only the sharer's own entry. Each
                                    // member who is still connected also gets ApplyPerkCards for
                                    // the card's form id at Rank1.
                                    var entries = new List<TeamSnapshotComponent.TeamMember>();

                                    foreach (var item in team.Members)
                                    {
                                        entries.Add(new TeamSnapshotComponent.TeamMember()
                                        {
                                            Avatar = item.Avatar,
                                            EntityId = item.EntityId,
                                            SharedPerkCard = perkcard.PerkCardIndex,
                                            SharedPerkCardIsFoil = perkcard.Foil,
                                            SharedPerkCardRank = (byte)perkcard.Rank,
                                            BaseInstanceCellID = item.BaseInstanceCellID,
                                            IsMutated = item.IsMutated,
                                            IsOnAnDailyOp = item.IsOnAnDailyOp,
                                            IsOnAnEventQuest = item.IsOnAnEventQuest,
                                            Level = item.Level
                                        });

                                        var actor = world.ActorManager.GetPeerActor(item.EntityId);

                                        if (actor is not null)
                                        {
                                            world.perkCardHandler.ApplyPerkCards(actor, perkcard.PerkCardFormID, Structs.PerkCardRank.Rank1, true);
                                        }
                                    }

                                    // Replaces the member list and count in one UpdateComponent
                                    // call, carrying the lobby, leader and blocked-player fields
                                    // over from the snapshot read before the loop.
                                    TeamEntries[peer.ActiveActor.TeamId].objectContainer.UpdateComponent<TeamSnapshotComponent>(item =>
                                    {
                                        item.LobbyId = team.LobbyId;
                                        item.LeaderId = team.LeaderId;
                                        item.PlayerTeamType = item.PlayerTeamType;
                                        item.TeamInviteType = item.TeamInviteType;
                                        item.BlockedPlayerCount = team.BlockedPlayerCount;
                                        item.BlockedPlayerList = team.BlockedPlayerList;

                                        item.Members = entries;
                                        item.MemberCount = (ushort)entries.Count();
                                    });
                                }
                        }
                }
            }
        }
    }

    /// <summary>
    /// Returns without any change when the creating player is no longer connected. Listed members
    /// already on a different real team are removed from it first. When the team already exists,
    /// its member ids are merged with the new ones, so [A,B] plus [B,C] becomes [A,B,C], and the
    /// creator is passed as leader either way. Only the creator's TeamId and LobbyId are set here.
    /// </summary>
    public void CreateTeam(uint teamid, uint playerEntityId, List<uint> teamMembers, TeamType teamType = TeamType.Fallout1st)
    {
        var actor = world.ActorManager.GetPeerActor(playerEntityId);

        if (actor is null)
        {
            Logging.Write(Common.LogLevel.Warn, "CreateTeam skipped: player {0} is no longer connected", playerEntityId.ToHex());
            return;
        }

        foreach (uint teamMemberID in teamMembers.Distinct().ToArray())
        {
            var member = world.ActorManager.GetPeerActor(teamMemberID);

            // Unconnected ids give a null member, the pattern fails, and those ids are left on
            // whatever team lists them.
            if (member?.TeamId is uint currentTeamID and > 0 and not uint.MaxValue && member.TeamId != teamid)
            {
                RemovePlayer(teamMemberID);
            }
        }

        if (!TeamEntries.TryGetValue(teamid, out TeamEntry? team))
        {
            TeamEntries.Add(teamid, team = new TeamEntry(teamid, uint.MaxValue, world));
        }
        else
        {
            teamMembers = team.GetTeamMembers()
                .Select(member => member.EntityId)
                .Concat(teamMembers)
                .Distinct()
                .ToList();
        }

        team.UpdateTeam(teamType, playerEntityId, teamid, 1u, teamMembers);

        actor.TeamId = teamid;
        actor.Session.LobbyId = teamid;
    }

    /// <summary>
    /// Finds the team by comparing GetTeamID against the ulong argument, scanning all values rather
    /// than using the dictionary key.
    /// </summary>
    public void JoinTeam(ulong teamid, uint playerEntityId)
    {
        var team = TeamEntries
            .Select(item => item.Value)
            .Where(item => item.GetTeamID() == teamid)
            .FirstOrDefault();

        if (team is null)
        {
            Logging.Write(Common.LogLevel.Warn, "JoinTeam failed: lobby {0} has no TeamEntry for player {1}", teamid, playerEntityId.ToHex());
            return;
        }

        bool existingMember = team.GetTeamMembers()?.Any(member => member.EntityId == playerEntityId) == true;

        // A player who is already listed only has TeamId and LobbyId restored, and the unchanged
        // member list is republished; the player count and stat are left alone.
        if (existingMember)
        {
            var existingPeer = world.ActorManager.GetPeer(playerEntityId);

            if (existingPeer?.ActiveActor is not null)
            {
                existingPeer.LobbyId = team.GetTeamID();
                existingPeer.ActiveActor.TeamId = (uint)teamid;
                team.UpdateTeam(team.GetTeamType(), team.GetTeamLeader(), team.GetTeamID(), 1u, team.GetTeamMembers().Select(member => member.EntityId).ToList());
            }

            return;
        }

        // The join is refused when the team holds exactly four players.
        if (team.GetPlayerCount() == 4)
        {
            Logging.Write(Common.LogLevel.Debug, "JoinTeam skipped: lobby {0} is full for player {1}", teamid, playerEntityId.ToHex());
            return;
        }

        var newMembers = team.GetTeamMembers();
        // The joining player goes first, followed by the existing members, e.g. joining [A,B]
        // yields [P,A,B].
        var memberIds = new List<uint> { playerEntityId };

        foreach (var member in newMembers)
        {
            memberIds.Add(member.EntityId);
        }

        var peer = world.ActorManager.GetPeer(playerEntityId);

        // Connectivity is checked only after the list is built; if the player has left, the team
        // is not updated.
        if (peer?.ActiveActor is null)
        {
            Logging.Write(Common.LogLevel.Warn, "JoinTeam skipped: player {0} is no longer connected", playerEntityId.ToHex());
            return;
        }

        // Leaving a previous real team happens before the new team is republished, so RemovePlayer
        // never sees the new membership.
        if (peer.ActiveActor.TeamId is uint currentTeamID and > 0 and not uint.MaxValue && peer.ActiveActor.TeamId != (uint)teamid)
        {
            RemovePlayer(playerEntityId);
        }

        peer.LobbyId = team.GetTeamID();
        peer.ActiveActor.TeamId = (uint)teamid;
        team.UpdateTeam(team.GetTeamType(), team.GetTeamLeader(), team.GetTeamID(), 1u, memberIds);

        Logging.Write(Common.LogLevel.Debug, "JoinTeam updated lobby {0}: player {1}, members {2}",
            teamid,
            playerEntityId.ToHex(),
            string.Join(",", memberIds.Select(item => item.ToHex())));

        // The stat is recorded only on this path for new members, and only when a challenge
        // manager exists.
        world.ChallengeManager?.RecordStat(peer.ActiveActor, "Teams Joined", 1u);
    }

    /// <summary>
    /// Tries, in order: keep the current team, give a solo team, open a new team until 13 exist,
    /// then round-robin onto a team with fewer than four players. If none of these applies, it only
    /// logs a warning.
    /// </summary>
    public void BabylonGetAvailableTeam(AccountSession session)
    {
        uint playerEntityId = session.ActiveActor.EntityId;

        // Keep whatever team the player is already on instead of reassigning.
        if (IsPlayerOnTeam(session))
        {
            Logging.Write(Common.LogLevel.Debug,
                "{0} joining Nuclear Winter - already on team {1}, keeping it",
                playerEntityId.ToHex(),
                session.ActiveActor.TeamId.ToString());
            return;
        }

        //if their account has Team Fill turned off they get their own solo team
        if (!session.ActiveActor.IsAI && !session.NuclearWinterTeamFill)
        {
            uint soloTeamID = world.PoolService.GetFreeID(PoolTypes.TEAM);

            //solo teams stay out of babylonTeamOrder so the round-robin never fills them
            CreateTeam(
                teamid: soloTeamID,
                playerEntityId: playerEntityId,
                teamMembers: [playerEntityId],
                teamType: TeamType.None);

            session.LobbyId = soloTeamID;

            Logging.Write(Common.LogLevel.Debug,
                "{0} joining Nuclear Winter solo (Team Fill off)",
                playerEntityId.ToHex());
            return;
        }

        //a full lobby: 52 slots = 13 teams of 4, filled round-robin
        const int maximumTeams = 13;
        const int humansPerTeam = 4;

        // Until 13 teams exist, every arriving player opens a new team and leads it. Teams later
        // deleted from TeamEntries are dropped from the order list first, so new teams replace them.
        babylonTeamOrder.RemoveAll(id => !TeamEntries.ContainsKey(id));
        if (babylonTeamCursor >= babylonTeamOrder.Count)
            babylonTeamCursor = 0;

        // With 12 teams in rotation, the next arrival opens the 13th; the arrival after that falls
        // through to the round-robin.
        if (babylonTeamOrder.Count < maximumTeams)
        {
            uint freeid = world.PoolService.GetFreeID(PoolTypes.TEAM);

            CreateTeam(
                teamid: freeid,
                playerEntityId: playerEntityId,
                teamMembers: [playerEntityId],
                teamType: TeamType.None);

            babylonTeamOrder.Add(freeid);
            session.LobbyId = freeid;

            Logging.Write(Common.LogLevel.Debug,
                "{0} joining Nuclear Winter. Creating team {1} ({2}/{3} teams)",
                playerEntityId.ToHex(),
                freeid.ToString(),
                babylonTeamOrder.Count,
                maximumTeams);
            return;
        }

        //assign to the next team in rotation with room left
        for (int attempts = 0; attempts < babylonTeamOrder.Count; attempts++)
        {
            uint candidateTeamID = babylonTeamOrder[babylonTeamCursor];
            babylonTeamCursor = (babylonTeamCursor + 1) % babylonTeamOrder.Count;

            var candidateTeam = this[candidateTeamID];

            if (candidateTeam is not null && candidateTeam.GetPlayerCount() < humansPerTeam)
            {
                var updated = new List<uint> { playerEntityId };

                foreach (var member in candidateTeam.GetTeamMembers())
                {
                    updated.Add(member.EntityId);
                }

                // The existing leader stays leader and the new player is listed first. Only
                // session.LobbyId is set afterwards, not the actor's TeamId.
                candidateTeam.UpdateTeam(
                    teamType: TeamType.None,
                    playerEntityId: candidateTeam.GetTeamLeader(),
                    teamid: candidateTeam.GetTeamID(),
                    teamInviteType: 1u,
                    teamMembers: updated);

                session.LobbyId = candidateTeam.GetTeamID();

                Logging.Write(Common.LogLevel.Debug,
                    "{0} joining Nuclear Winter. Round-robin onto team {1} (now {2}/{3} members)",
                    playerEntityId.ToHex(),
                    ((uint)candidateTeam.GetTeamID()).ToHex(),
                    updated.Count,
                    humansPerTeam);
                return;
            }
        }

        //every team is full, the match already holds 52 players
        Logging.Write(Common.LogLevel.Warn,
            "{0} joining Nuclear Winter but all {1} teams are full ({2} players) - no team assigned",
            playerEntityId.ToHex(),
            maximumTeams,
            maximumTeams * humansPerTeam);
    }

    /// <summary>
    /// Only logs the request; no team or leader state is changed.
    /// </summary>
    public void UpdateLobbyLeader(AccountSession session, UpdateLobbyLeaderMsg msg)
    {
        Logging.Write(LogLevel.Debug, "Update Lobby Leader req by {0}. Update to {1}", session.ActiveActor.EntityId.ToHex(), msg.LobbyLeader.ToString());
        return;
    }

    /// <summary>
    /// Membership is decided by scanning every team's member list for the entity id, not by the
    /// actor's TeamId, so a solo team also counts.
    /// </summary>
    public bool IsPlayerOnTeam(AccountSession session)
    {
        foreach (TeamEntry team in TeamEntries.Values)
        {
            foreach (TeamSnapshotComponent.TeamMember teamMember in team.GetTeamMembers())
            {
                if (session.ActiveActor.EntityId == teamMember.EntityId)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Resets the actor's team fields only if it is still connected, then removes the id from every
    /// team that lists it.
    /// </summary>
    public void RemovePlayer(uint entityId)
    {
        var actor = world.ActorManager.GetPeerActor(entityId);

        if (actor is not null)
        {
            actor.TeamId = 0u;
            actor.Session.LobbyId = 0;
            actor.UpdateComponent<PlayerCoreSnapshotComponent>(core =>
            {
                core.MemberPlayerTeamId = uint.MaxValue;
            });
        }

        // Iterates over a copy of the pairs because emptied teams are removed from the dictionary
        // inside the loop.
        foreach (var pair in TeamEntries.ToArray())
        {
            var members = pair.Value.GetTeamMembers();

            if (members is null || !members.Any(member => member.EntityId == entityId))
                continue;

            // An emptied team is deleted from the table and from the peer base, and its id goes
            // back to the pool; the Babylon rotation drops it lazily on its next call.
            if (pair.Value.RemoveMember(entityId).Count == 0)
            {
                TeamEntries.Remove(pair.Key);
                world.DeleteEntityFromPeerBase(pair.Key);
                world.PoolService.MarkAvailable(PoolTypes.TEAM, pair.Key);
                Logging.Write(LogLevel.Debug, "Removed empty team {0} after player {1} disconnected", pair.Key.ToHex(), entityId.ToHex());
            }
        }
    }

    /// <summary>
    /// Clears only the in-memory table, the rotation list and the cursor.
    /// </summary>
    public void Dispose()
    {
        TeamEntries.Clear();
        babylonTeamOrder.Clear();
        babylonTeamCursor = 0;
    }

    /// <summary>
    /// Lazily yields each team's components for this peer, in dictionary order.
    /// </summary>
    public IEnumerable<SnapshotEntry> GetTeamSnapshotData(AccountSession peer)
    {
        foreach (var team in TeamEntries)
        {
            foreach (var data in team.Value.GetComponents(peer))
            {
                yield return data;
            }
        }
    }
}
