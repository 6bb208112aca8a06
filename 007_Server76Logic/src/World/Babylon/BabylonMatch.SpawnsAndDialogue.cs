/*
 * Positions and announces a Babylon match. Bot spawns come from points picked on the map or from
 * random points in the storm circle. SendPlayersToWorld then turns each spawn into world
 * coordinates, loads the cell, fixes the height and teleports humans and bots once, and spawns
 * loot after that. Crate, power armor, bobblehead, magazine and briefcase placements are kept to
 * State.WorldCircle, which SendInitialStormZone sets from the chosen map, and each is rolled with
 * MersenneRandom. The remaining methods pick random voice lines, queue kill feed and announcement
 * messages, record kills in QuickPlayBabylonDataComponent and swap armor for a loadout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Babylon;

public partial class BabylonMatch
{
  /// <summary>
  /// Stores a spawn point for each bot in BabylonManager so that SendPlayersToWorld can read it
  /// back with GetSpawn.
  /// </summary>
  private void ProcessAIPlayerSpawns(List<Actor> fakePlayers)
  {
    foreach (Actor fakePlayer in fakePlayers)
    {
      // A bot with a picked location uses that point. If the stored entry is null, no spawn is set
      // here.
      if (State.spawnPickerLocations.ContainsKey(fakePlayer.EntityId))
      {
        SpawnPickerLocation spawnPickerLocation = State.spawnPickerLocations[fakePlayer.EntityId];
        if (spawnPickerLocation != null)
          this.worldState.BabylonManager.SetSpawn(fakePlayer, spawnPickerLocation.Point);
      }
      else
      {
        // Bots with no picked location get a random point from the circle's normalized space, the
        // same space the picked points use.
        Vector2 position = State.WorldCircle.RandomPositionWithinNormalized();
        this.worldState.BabylonManager.SetSpawn(fakePlayer, position);
      }
    }
  }

  private void SendPlayersToWorld()
  {
    // The flag is set before any teleport, so a second call does nothing, even one made while the
    // first is still running.
    if (State.SentPlayersToWorld)
      return;
    State.SentPlayersToWorld = true;
    // AI-driven peers are skipped here and are placed by the aliveAIPlayers loop below.
    foreach (AccountSession accountSession in State.peers.Where<AccountSession>(peer => !peer.ActiveActor.IsAI))
    {
      Vector2 spawn = this.worldState.BabylonManager.GetSpawn(accountSession.ActiveActor);
      // The spawn fractions map to a square of side 110500 that ends at centre.X + NukeMapRadius
      // and centre.Y − NukeMapRadius. For example, spawn (0.5, 0.5) gives X = cx + R − 55250 and Y
      // = cy − R + 55250. A larger spawn.Y moves the point to a smaller world Y. Z starts at 0
      // until SetHeight fills it in.
      Vector3 sceneVector = new Vector3(State.WorldCircle.Center.X + (NukeMapRadius - 110500f * (1f - spawn.X)), State.WorldCircle.Center.Y - (NukeMapRadius - 110500f * (1f - spawn.Y)), 0.0f);
      // The target cell is loaded first so that SetHeight and FindHeight below run against it.
      this.worldState.CellManager.LoadCell(false, WorldStateService.Appalachia, CellSpaceHelper.ToCell(sceneVector), true);
      Vector3 position = this.worldState.WorldSim.SetHeight(sceneVector, WorldStateService.Appalachia);
      // A Z of exactly 0 is treated as no terrain height found, and FindHeight is used as a
      // fallback.
      if (position.Z == 0f)
      {
        float height = this.worldState.WorldSim.FindHeight(position, WorldStateService.Appalachia);
        position.Z = height;
        Logging.Write(LogLevel.INFO, "NW position for {0} has no height found for pos, correcting position to {1}", accountSession.ActiveActor.EntityId.ToHex(), position);
      }
      this.worldState.TeleportCell(accountSession.ActiveActor, position, WorldStateService.Appalachia);
      // Marks the actor as placed so that HandleLateJoiners will not teleport it again.
      accountSession.ActiveActor.BabylonSentToArena = true;
    }
    // Loops over a copy of the alive-bot collection.
    foreach (Actor fakePlayer in State.aliveAIPlayers.ToArray())
    {
      if (fakePlayer != null && !fakePlayer.Disabled && !fakePlayer.IsDead)
      {
        // Only bots with a Babylon AI controller are moved. Other entries keep their current
        // position.
        if (fakePlayer.AI?.Babylon != null)
        {
          Vector2 spawn = this.worldState.BabylonManager.GetSpawn(fakePlayer);
          Vector3 position = new Vector3(State.WorldCircle.Center.X + (NukeMapRadius - 110500f * (1f - spawn.X)), State.WorldCircle.Center.Y - (NukeMapRadius - 110500f * (1f - spawn.Y)), 0.0f);
          this.worldState.CellManager.LoadCell(false, WorldStateService.Appalachia, CellSpaceHelper.ToCell(position), true);
          Vector3 sceneVector = this.worldState.WorldSim.SetHeight(position, WorldStateService.Appalachia);
          if (sceneVector.Z == 0f)
            sceneVector.Z = this.worldState.WorldSim.FindHeight(sceneVector, WorldStateService.Appalachia);
          // Snaps to the nearest navmesh point within 2048 units. Vector3.Zero means none was
          // found, and then the terrain point is kept.
          Vector3 navPoint = this.worldState.WorldSim.NearestNavmeshPoint(sceneVector, WorldStateService.Appalachia, 2048f);
          if (navPoint != Vector3.Zero)
            sceneVector = navPoint;
          else
            Logging.Write(LogLevel.INFO, "NW fake player {0}: no navmesh within range of {1}", fakePlayer.EntityId.ToHex(), sceneVector);
          // The Babylon flags and the bot's cards are set before the lobby-to-world teleport is
          // issued.
          fakePlayer.IsInBabylon = true;
          fakePlayer.IsNuclearWinter = true;
          this.AssignBotCards(fakePlayer);
          fakePlayer.AI.Babylon.TeleportLobbyToWorld(sceneVector);
        }
      }
    }
    // Loot is spawned only after every human and bot has been sent.
    this.SpawnLoot();
  }

  /// <summary>
  /// Places human players who finish loading after the initial send. They get a random point inside
  /// the current circle from GetCircle, not their picked spawn.
  /// </summary>
  private void HandleLateJoiners()
  {
    if (!State.SentPlayersToWorld)
      return;
    foreach (AccountSession alivePeer in State.alivePeers)
    {
      Actor actor = alivePeer.ActiveActor;
      // The actor must not be placed yet, must be enabled and human, must have its exterior cell
      // loaded, must have a transport state of Max and must run at realtime throttle.
      if (!actor.BabylonSentToArena && !actor.Disabled && !actor.IsAI && actor.LoadingScreenWaitState == LoadingScreenWaitStates.ExteriorCellLoaded && actor.TransportState == ClientStates.Max && alivePeer.ThrottleSpeed == ThrottleType.Realtime)
      {
        Vector3 position = (this.GetCircle().RandomPositionWithin()).ToVector3();
        this.worldState.CellManager.LoadCell(false, WorldStateService.Appalachia, CellSpaceHelper.ToCell(position), true);
        position = this.worldState.WorldSim.SetHeight(position, WorldStateService.Appalachia);
        if (position.Z == 0f)
        {
          position.Z = this.worldState.WorldSim.FindHeight(position, WorldStateService.Appalachia);
          Logging.Write(LogLevel.INFO, "NW late-join position for {0} has no height found, corrected to {1}", actor.EntityId.ToHex(), position);
        }
        // The flag is set before the teleport, so the next pass skips this actor.
        actor.BabylonSentToArena = true;
        Logging.Write(LogLevel.VERBOSE, "NW late joiner {0} sent to arena at {1} (circle {2})", actor.EntityId.ToHex(), position, State.CircleID);
        this.worldState.TeleportCell(actor, position, WorldStateService.Appalachia);
        // Stealth is applied only to joiners who arrive after the round has started.
        if (State.roundstarted)
          this.ApplyStealth(actor);
      }
    }
  }

  private void CalculateLargeCrates()
  {
    // Fetches every placement in this list. Each one inside the circle then rolls separately, and
    // it spawns a crate only on a roll above 45.
    IEnumerable<WorldSpaceModel> all = this.worldState.DataService.QueryByRefrId(5348241U /*0x51A391*/);
    Logging.Write(LogLevel.DEBUG, "Found {0} large crates", all.Count<WorldSpaceModel>());
    foreach (WorldSpaceModel worldSpaceModel in all)
    {
      if (State.WorldCircle.PointWithinCircle(worldSpaceModel.GetPosition().ToVector2()) && MersenneRandom.Random(0, 100) > 45)
        this.SpawnACrate(worldSpaceModel, 3948821U /*0x3C2855*/);
    }
  }

  private void CalculateMediumCrates()
  {
    // Medium crate placements spawn on a roll above 25, which makes them more likely than large
    // ones.
    IEnumerable<WorldSpaceModel> all = this.worldState.DataService.QueryByRefrId(5348242U /*0x51A392*/);
    Logging.Write(LogLevel.DEBUG, "Found {0} medium crates", all.Count<WorldSpaceModel>());
    foreach (WorldSpaceModel worldSpaceModel in all)
    {
      if (State.WorldCircle.PointWithinCircle(worldSpaceModel.GetPosition().ToVector2()) && MersenneRandom.Random(0, 100) > 25)
        this.SpawnACrate(worldSpaceModel, 3948820U /*0x3C2854*/);
    }
  }

  private void CalculateSmallCrates()
  {
    IEnumerable<WorldSpaceModel> all = this.worldState.DataService.QueryByRefrId(5348243U /*0x51A393*/);
    Logging.Write(LogLevel.DEBUG, "Found {0} small crates", all.Count<WorldSpaceModel>());
    // Small crates are rolled on several threads at once. A placement is skipped when it is
    // outside the circle or when the roll is 10 or less.
    Parallel.ForEach<WorldSpaceModel>(all, crate =>
    {
      if (!State.WorldCircle.PointWithinCircle(crate.GetPositionV2()) || MersenneRandom.Random(0, 100) <= 10)
        return;
      this.SpawnACrate(crate, 3948055U /*0x3C25D7*/);
    });
  }

  private void CalculatePowerArmorFrames()
  {
    IEnumerable<WorldSpaceModel> all = this.worldState.DataService.QueryByRefrId(5428904U);
    Logging.Write(LogLevel.DEBUG, "Found {0} power armor frames", all.Count<WorldSpaceModel>());
    // The cap is rolled once per call, between 10 and 15.
    int framesToSpawn = MersenneRandom.Random(10, 15);
    int framesSpawned = 0;
    Parallel.ForEach<WorldSpaceModel>(all, frame =>
    {
      // The Volatile.Read check is a cheap early exit after the cap is reached. It does not
      // enforce the cap.
      if (!State.WorldCircle.PointWithinCircle(frame.GetPositionV2()) || Volatile.Read(ref framesSpawned) >= framesToSpawn || MersenneRandom.Random(0, 100) <= 25)
        return;
      // Interlocked.Increment decides the cap. With a cap of 12, the thread whose increment
      // returns 13 gives up, so at most framesToSpawn frames are spawned.
      if (Interlocked.Increment(ref framesSpawned) > framesToSpawn)
        return;
      this.SpawnPowerArmor(frame.FormID, this.worldState.DataService.GetResourceIDByFormID(frame.FormID));
    });
  }

  // Placement lists also hold entries from other worldspaces; only those inside this match's storm circle are used.
  private List<WorldSpaceModel> ArenaPlacements(uint listId)
  {
    return this.worldState.DataService.QueryByRefrId(listId)
      .Where<WorldSpaceModel>(p =>
        p.locationId == WorldStateService.Appalachia && State.WorldCircle.PointWithinCircle(p.GetPositionV2())).ToList<WorldSpaceModel>();
  }

  private void CalculateBobbleheads()
  {
    foreach (WorldSpaceModel worldSpaceModel in this.ArenaPlacements(BabylonConstants.BobbleheadList))
    {
      // Each bobblehead placement inside the arena spawns on a roll above 50.
      if (MersenneRandom.Random(0, 100) > 50)
        this.SpawnABobblehead(worldSpaceModel);
    }
  }

  private void CalculateMagazines()
  {
    foreach (WorldSpaceModel worldSpaceModel in this.ArenaPlacements(BabylonConstants.MagazineList))
    {
      if (MersenneRandom.Random(0, 100) > 50)
      {
        // Picks one magazine form at random for each placement that passes its roll above 50.
        int index = MersenneRandom.Random(0, BabylonConstants.magazines.Count);
        this.SpawnPlacedPickup(worldSpaceModel, BabylonConstants.magazines[index], WorldSpaceSignature.MISC, "magazine", true);
      }
    }
  }

  private void CalculateBriefcases()
  {
    List<WorldSpaceModel> worldSpaceModelList = this.ArenaPlacements(BabylonConstants.BriefcaseList);
    // Spawns at most two briefcases, or fewer if the arena has fewer placements.
    for (int spawned = 0; spawned < 2 && worldSpaceModelList.Count > 0; ++spawned)
    {
      int index = MersenneRandom.Random(0, worldSpaceModelList.Count);
      this.SpawnPlacedPickup(worldSpaceModelList[index], Briefcase, WorldSpaceSignature.AMMO, "briefcase", false);
      // The chosen placement is removed so the second briefcase cannot land on the same spot.
      worldSpaceModelList.RemoveAt(index);
    }
  }

  public void SendInitialStormZone()
  {
    Logging.Write(LogLevel.DEBUG, "Map {0} selected.", [State.SelectedMap.ToString()]);
    float radius = NukeMapRadius;
    // Known maps use fixed circle centres. Every map uses NukeMapRadius as its radius.
    switch (State.SelectedMap)
    {
      case BabylonConstants.Babylon_Morgantown:
        State.WorldCircle = new Circle(new Vector2(8536f, 94472f), radius);
        break;
      case BabylonConstants.Babylon_Flatwoods:
        State.WorldCircle = new Circle(new Vector2(-83978.88f, 22528.594f), radius);
        break;
      case BabylonConstants.Babylon_Whitespring:
        State.WorldCircle = new Circle(new Vector2(8957.957f, -48860.832f), radius);
        break;
      case BabylonConstants.Babylon_Charleston:
        State.WorldCircle = new Circle(new Vector2(-106135.086f, -58813.695f), radius);
        break;
      case BabylonConstants.Babylon_HarpersFerry:
        State.WorldCircle = new Circle(new Vector2(157694.64f, 10717.844f), radius);
        break;
      case BabylonConstants.Babylon_PointPleasant:
        State.WorldCircle = new Circle(new Vector2(-177529.73f, 73123.35f), radius);
        break;
      case BabylonConstants.Babylon_Watoga:
        State.WorldCircle = new Circle(new Vector2(139800f, -145456f), radius);
        break;
      default:
        // For any other map, the centre comes from the X and Y of the REFR record whose form is
        // the selected map.
        float[] position = this.worldState.DataService.Get<REFR>(State.SelectedMap)?.Position;
        if (position != null && position.Length >= 2)
        {
          State.WorldCircle = new Circle(new Vector2(position[0], position[1]), radius);
          break;
        }
        // If no position is found, State.WorldCircle keeps whatever value it already had, and only
        // a log line records the miss.
        Logging.Write(LogLevel.INFO, "Babylon map {0:X8} has no storm centre and its root ref was not found", [State.SelectedMap]);
        break;
    }
    // The storm centre shares the circle's X and Y, with a fixed Z of 12857.02.
    Vector3 stormCenter = new Vector3(State.WorldCircle.Center, 12857.02f);
    this.LoadCells(State.WorldCircle.Center, State.WorldCircle.Radius);
    Logging.Write(LogLevel.DEBUG, "Circle has been set - {0}", [State.WorldCircle]);
    // The same centre and radius are passed in both position and radius slots.
    this.worldState.BabylonManager.UpdateStormZone(radius, stormCenter, stormCenter, radius, 0U, true, 0U, true);
  }

  private void LoadCells(Vector2 center, float radius)
  {
    // Half of the radius in 4096-unit cells. For example, a radius of 40960 gives 5, so x runs
    // from cx−5 to cx+4, which loads a 10 × 10 grid.
    int cellRadius = (int) (radius / 4096f / 2f);
    Server76.Common.Common.CellGrid centerGrid = CellSpaceHelper.ToCell(center.ToVector3());
    Logging.Write(LogLevel.DEBUG, "Loading NW Cells - center {0}, radius {1}, cellInt radius {2}, centerGrid {3}", center, radius, cellRadius, centerGrid);
    // Cells load on a background thread, so this method returns before loading finishes. Any
    // exception ends the loop and is only logged.
    new Thread(() =>
    {
      try
      {
        for (int x = centerGrid.X - cellRadius; x < centerGrid.X + cellRadius; ++x)
        {
          for (int y = centerGrid.Y - cellRadius; y < centerGrid.Y + cellRadius; ++y)
            this.worldState.CellManager.LoadCell(false, 0U, new Server76.Common.Common.CellGrid(x, y));
        }
      }
      catch (Exception ex)
      {
        Logging.Write(LogLevel.INFO, "Error loading NW cells: {0}", [ex]);
      }
    })
    {
      IsBackground = true,
      Name = "NW-LoadCells"
    }.Start();
  }

  public void SetBabylonSpawnPoint(
    AccountSession session,
    QuickPlaySetSpawnPointMsg msg)
  {
    SpawnPickerLocation playerSpawn = new SpawnPickerLocation()
    {
      DataId = session.ActiveActor.EntityId,
      Point = msg.MapPoint
    };
    // AddOrUpdate replaces any earlier pick for the same entity, so the player's last pick is the
    // one used.
    State.spawnPickerLocations.AddOrUpdate(session.ActiveActor.EntityId, playerSpawn, (k, v) => v = playerSpawn);
    // GetCoordinate is called only to log the world position. The stored point stays in map space.
    Logging.Write(LogLevel.DEBUG, "Player {0} sent spawn point {1} = world pos {2} (WC: {3} R: {4})", session.ActiveActor.EntityId.ToHex(), msg.MapPoint, State.WorldCircle.GetCoordinate(msg.MapPoint), State.WorldCircle.Center, State.WorldCircle.Radius);
  }

  public void PlayDialogueMessageForActors(
    List<uint> dialogueIds,
    uint targetId = uint.MaxValue,
    uint responseIndex = 0)
  {
    // A voice-line list with no entries (none ship with the code) plays nothing.
    if (dialogueIds.Count == 0)
      return;
    // One index is drawn for the whole broadcast, so every peer hears the same line.
    int index = MersenneRandom.Random(0, dialogueIds.Count);
    foreach (AccountSession peer in this.worldState.ActorManager.GetPeers())
      this.worldState.DialogueManager.PlayDialog(dialogueIds[index], peer.ActiveActor?.EntityId ?? 0U, peer.ActiveActor, targetId, responseIndex);
  }

  public void PlayDialogueMessageForActor(
    List<uint> dialogueIds,
    AccountSession actor,
    uint targetId = uint.MaxValue,
    uint responseIndex = 0)
  {
    // An empty list plays nothing, and the random draw is skipped.
    if (dialogueIds.Count == 0)
      return;
    int index = MersenneRandom.Random(0, dialogueIds.Count);
    this.worldState.DialogueManager.PlayDialog(dialogueIds[index], actor.ActiveActor.EntityId, actor.ActiveActor, targetId, responseIndex);
  }

  public void PlayBabylonEntryDialog(AccountSession actor)
  {
    this.PlayDialogueMessageForActor(BabylonConstants.Babylon_Greeting_Entry, actor, uint.MaxValue);
  }

  public void PlayBabylonInStormZoneDialog(AccountSession actor)
  {
    this.PlayDialogueMessageForActor(BabylonConstants.Babylon_Greeting_In_Storm, actor, uint.MaxValue);
  }

  public void PlayBabylonSafeFromStormDialog(AccountSession peer)
  {
    this.PlayDialogueMessageForActor(BabylonConstants.Babylon_Greeting_Safe_From_Storm, peer, uint.MaxValue);
  }

  public void PlayBabylonFinal10Dialog()
  {
    this.PlayDialogueMessageForActors(BabylonConstants.Babylon_Greeting_Final_10, uint.MaxValue);
  }

  public void PlayBabylonFinal2Dialog()
  {
    this.PlayDialogueMessageForActors(BabylonConstants.Babylon_Greeting_Final_2, uint.MaxValue);
  }

  public void PlayBabylonPlayerDeadDialog(AccountSession actor)
  {
    this.PlayDialogueMessageForActor(BabylonConstants.BabylonPlayer_Dead, actor, uint.MaxValue);
  }

  public void PlayBabylonPlayerWinDialog(AccountSession actor)
  {
    this.PlayDialogueMessageForActor(BabylonConstants.BabylonPlayer_Win, actor, uint.MaxValue);
  }

  public void PlayBabylonZAXAreaDialog()
  {
    // Works like PlayDialogueMessageForActors, but reads ActiveActor without a null check.
    if (BabylonConstants.Babylon_Greeting_Entry2.Count == 0)
      return;
    int index = MersenneRandom.Random(0, BabylonConstants.Babylon_Greeting_Entry2.Count);
    foreach (AccountSession peer in this.worldState.ActorManager.GetPeers())
    {
      Actor activeActor = peer.ActiveActor;
      this.worldState.DialogueManager.PlayDialog(BabylonConstants.Babylon_Greeting_Entry2[index], activeActor.EntityId, activeActor, uint.MaxValue);
    }
  }

  public void PlayBabylonMatchStartDialog()
  {
    this.PlayDialogueMessageForActors(BabylonConstants.Babylon_Round_Start, uint.MaxValue);
  }

  public void PlayBabylonVoteDialog()
  {
    this.PlayDialogueMessageForActors(BabylonConstants.Babylon_Vote, uint.MaxValue);
  }

  public void PlayBabylonTimeToVoteDialog()
  {
    this.PlayDialogueMessageForActors(BabylonConstants.Babylon_Time_To_Vote, uint.MaxValue);
  }

  public void PlayBabylonVoteFailedDialog()
  {
    this.PlayDialogueMessageForActors(BabylonConstants.Babylon_Vote_Failed, uint.MaxValue);
  }

  public void PlayBabylonNukeDialog()
  {
    this.PlayDialogueMessageForActors(BabylonConstants.Babylon_Nuke, uint.MaxValue);
  }

  public void PlayBabylonBriefcaseDialog()
  {
    this.PlayDialogueMessageForActors(BabylonConstants.Babylon_Briefcase, uint.MaxValue);
  }

  public void QuickplayAnnounce(
    Server76.Logic.Common.FormIDRemapper.FormIndexLists.MessagesForms msgid,
    Server76.Logic.Common.FormIDRemapper.FormIndexLists.SoundDescriptors sounddescindex,
    List<AccountSession> peers)
  {
    // Only the sessions passed in receive the announcement. This does not broadcast to all peers.
    foreach (AccountSession peer in peers)
      this.worldState.QueueService.Queue(peer, MessageTransformer.New<QuickplayAnnounceMsg>(item =>
      {
        item.MessageFormID = msgid;
        item.SoundDescriptorIndex = sounddescindex;
      }));
  }

  public void KillFeed(uint victim, uint killer)
  {
    foreach (AccountSession peer in this.worldState.ActorManager.GetPeers())
    {
      Actor activeActor = peer.ActiveActor;
      // Each peer gets a kill feed entry and a combat feedback message flagged as a kill for the
      // victim. The debug line is written once per peer.
      this.worldState.QueueService.Queue(activeActor.Session, MessageTransformer.New<KillFeedMessage>(item =>
      {
        item.VictimEID = victim;
        item.KillerEID = killer;
      }));
      this.worldState.QueueService.Queue(activeActor.Session, MessageTransformer.New<BabylonCombatFeedbackMsg>(item =>
      {
        item.playerId = victim;
        item.wasKill = true;
      }));
      Logging.Write(LogLevel.DEBUG, "Actor {0} has killed actor {1}", killer.ToString(), victim.ToString());
    }
  }

  // EditorID of the Overseer rank reward challenge for the given rank.
  internal static string RewardChallengeEditorId(int rank) => $"Babylon_Challenge_Account_OverseerRank{rank:D3}";

  // A victim scores once: an AI actor that is not bound to a session and has not been credited yet.
  internal static bool IsScorableCreature(Actor victim)
  {
    return victim != null && victim.IsAI && !victim.IsSessionBound && !victim.NuclearWinterKillCredited;
  }

  // Credits a creature kill to a session-bound killer as an elite or non-elite AI kill.
  public void CreditCreatureKill(Actor victim, Actor killer)
  {
    // Skips the kill when any of these holds: the world is not Babylon, the round has not started,
    // the victim is not scorable, there is no killer, the killer killed itself, the killer is not
    // session-bound, or the killer's results were already awarded.
    if (this.worldState.WorldType != WorldTypes.Babylon || !State.roundstarted || !IsScorableCreature(victim) || killer == null || ReferenceEquals(killer, victim) || !killer.IsSessionBound || killer.BabylonStats.ResultsAwarded)
      return;
    // Set before the stats update, so a second report of the same death fails IsScorableCreature.
    victim.NuclearWinterKillCredited = true;
    // Epic bosses and Super mutants count as elite. Every other scorable creature counts as
    // non-elite.
    bool elite = victim.IsEpicBoss || victim.Race == Server76.Logic.Common.FormIDRemapper.FormIndexLists.RaceList.Super_mutant;
    killer.UpdateComponent<QuickPlayBabylonDataComponent>(item =>
    {
      if (elite)
        ++item.EliteAIKills;
      else
        ++item.NonEliteAIKills;
      item.serverTimeMS = this.worldState.Timestamp;
    }, false);
    Logging.Write(LogLevel.DEBUG, "NW creature kill: killer {0:X8}, victim {1:X8}, elite {2}", killer.EntityId, victim.EntityId, elite);
  }

  public void CreditBabylonKill(uint victim, uint killer)
  {
    // A killer of 0 or uint.MaxValue means no killer. The feed then shows the victim as its own
    // killer, and no stats change.
    if (killer == 0U || killer == uint.MaxValue)
    {
      this.KillFeed(victim, victim);
    }
    else
    {
      this.KillFeed(victim, killer);
      // The feed entry goes out even when the killer is not a peer, but PlayerKills grows only for
      // a killer found in ActorManager.
      if (!this.worldState.ActorManager.TryGetPeer(killer, out AccountSession killerSession))
        return;
      killerSession.ActiveActor.UpdateComponent<QuickPlayBabylonDataComponent>(item =>
      {
        item.serverTimeMS = this.worldState.Timestamp;
        ++item.PlayerKills;
      }, false);
    }
  }

  public void NetPlayerDown(uint victim, uint killer)
  {
    foreach (AccountSession peer in this.worldState.ActorManager.GetPeers())
    {
      Actor activeActor = peer.ActiveActor;
      this.worldState.QueueService.Queue(activeActor.Session, MessageTransformer.New<NetPlayerDownMsg>(item =>
      {
        item.VictimId = victim;
        item.KillerId = killer;
      }));
    }
  }

  public void BabylonTeamLoss(AccountSession session)
  {
    this.worldState.QueueService.Queue(session, MessageTransformer.New<BabylonTeamLossMsg>());
  }

  public void SendBabylonLoadoutToServer(
    AccountSession session,
    PlayerSendBabylonLoadoutToServer msg)
  {
    Logging.Write(LogLevel.DEBUG, "Player {0} sent BabylonLoadout. {1}", session.ActiveActor.EntityId.ToHex(), msg.ToString());
    if (this.worldState.WorldType != WorldTypes.Babylon)
      return;
    // Maps each entitlement to its COBJ recipes, then to the objects those recipes create, and
    // keeps only forms that have armor data.
    IEnumerable<uint> armorForms = msg.Entitlements.SelectMany<uint, KeyValuePair<uint, ConstructibleObjectModel>>(entitlement => this.worldState.DataService.GetCOBJByEntitlement(entitlement)).Select<KeyValuePair<uint, ConstructibleObjectModel>, uint>(recipe => recipe.Value.CreatedObjectID).Where<uint>(form => this.worldState.DataService.GetArmorData(form) != null);
    this.ApplyBabylonApparelLoadout(session.ActiveActor, armorForms);
  }

  // Unequips and removes the actor's armor items (form 138043 is equipped, form 3658401 is kept),
  // then adds the given armor forms.
  internal void ApplyBabylonApparelLoadout(Actor actor, IEnumerable<uint> armorForms)
  {
    if (this.worldState.WorldType != WorldTypes.Babylon)
      return;
    // Duplicate forms are collapsed, so each armor is added only once.
    uint[] distinctForms = armorForms.Distinct<uint>().ToArray<uint>();
    // Loops over a copy of the inventory because the loop removes items.
    foreach (InventoryItemNetworkData item in actor.Inventory.GetAllItems().ToArray())
    {
      if (item.ItemFormID == 138043U /*0x021A7B*/)
        this.worldState.Inventories.Equip(actor.EntityId, true, new List<uint>
        {
          item.SerializeID
        });
      else if (item.ItemFormID != 3658401U /*0x37E2A1*/ && this.worldState.DataService.GetArmorData(item.ItemFormID) != null)
      {
        this.worldState.Inventories.Equip(actor.EntityId, false, new List<uint>
        {
          item.SerializeID
        });
        this.worldState.Inventories.Remove(actor.EntityId, item.SerializeID);
      }
    }
    // Each kept form is added as a single item.
    foreach (uint formId in distinctForms)
      this.worldState.Inventories.AddItem(actor.EntityId, formId, 1, -2, false);
  }
}
