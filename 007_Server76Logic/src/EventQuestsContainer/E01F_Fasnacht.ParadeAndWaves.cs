/*
 * Runs the middle and end of the Fasnacht public event: the musician objective, gathering
 * marchers, walking the master of ceremonies through three parade legs with an enemy wave on each,
 * then the bonfire and the success or failure endings. The per-tick monitors read the player list
 * and move state forward, while movement goes through RunPackage, whose completion callbacks chain
 * each next step. The shared fields paradePhase, waveStartedForPhase, waveActive and eventEnded
 * gate that flow. Each EndEvent method sets eventEnded, stops the music and schedules retirement,
 * and Dispose disables placed references and deletes spawned actors.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.EventQuestsContainer;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Collections.Concurrent;
using System.Numerics;
using static Server76.Common.Extensions;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer;

public partial class E01F_Fasnacht : EventQuestBase, IFasnachtHost
{
    /// <summary>
    /// Each call adds 5 progress for every player seated at a monitored instrument, so two such
    /// players add 10 per tick and reach the 255 cap in 26 ticks. Once full, the musician walks to
    /// the parade start and is counted as a marcher only after arriving and waiting 5 more seconds.
    /// </summary>
    void MusicianObjectiveMonitor(List<Actor> getPlayers)
    {
		var marcher = M(4819093);

		if (!marcher.Complete && musician != null)
		{
			foreach (var player in getPlayers)
			{
				var core = player.GetComponent<ActorCoreSnapshotComponent>();

				if (core.InteractingWithFurniture && instrumentsToMonitor.Contains(core.OccupiedFurnitureId))
				{
                    // The clamp keeps the byte cast from wrapping: at 252 the sum 257 would
                    // otherwise become 1.
                    marcher.Progress = (byte)Math.Min(marcher.Progress + 5, 255);
                    StoryObjective(getPlayers,
                        [4, 1],
                        [90, 90],
                        [1, 1],
                        false,
                        0,
                        marcher.Progress);
				}
			}

			if (marcher.Progress >= 255 && !marcher.Complete)
			{
                StoryObjective(getPlayers,
                    [3],
                    [90],
                    [3],
                    false,
                    0,
                    255);

                // Marking the objective complete before the walk is scheduled makes the outer
                // guard skip this block on every later tick.
                marcher.Complete = true;

                worldState.DialogueManager.PlayDialogAll(4651934, musician);

				SendMarcherToParadeStart(musician, 4819093, () =>
				{
					worldState.DialogueManager.PlayDialogAll(4651926, musician);
					worldState.TimerService.CreateTimer(5, _ =>
					{
						// The counter rises only here, after arrival and the delay, so
						// ParadePathAndTriggers cannot see all marchers as found while the
						// musician is still walking.
						marchers++;
						DonParadeMask(musician, 4819093);

						var master = worldState.ActorManager.GetActor(MasterCeremoniesReference());

						if (master != null)
						{
							musician.SetRotation(musician.Position.LookAt(master.Position), false);
						}
					});
				});
			}
		}

	}

	/// <summary>
	/// Disables the endpoint references of every RobotProps entry whose key is not the base form of
	/// any selected protectron, leaving only the props of the chosen robots visible.
	/// </summary>
	private void DisableUnrolledRobotProps()
	{
		var selectedBaseForms = selectedProtectrons
			.Where(robot => robot is not null)
			.Select(robot => robot!.baseNPCType.GetFormID<NPCs>())
			.ToHashSet();

		foreach (var (props, endpoints) in RobotProps)
		{
			if (selectedBaseForms.Contains(props))
			{
				continue;
			}

			foreach (var endpoint in endpoints)
			{
				worldState.CellManager.SetWorldReferenceEnabled(endpoint, false);
			}
		}
	}

	/// <summary>
	/// Reuses an existing object for the reference or creates one from baseForm, and records the id
	/// in placedObjects so Dispose can disable it later. When creation fails it returns null and
	/// records nothing.
	/// </summary>
	private TesObject? SpawnPlaced(uint formId, uint baseForm, float scale = 1f, WorldSpaceSignature formType = WorldSpaceSignature.ACTI, Quests questIndex = default, bool canActivate = true)
	{
		worldState.CellManager.SetWorldReferenceEnabled(formId, true);

		var placed = worldState.ObjectManager[formId]
			?? worldState.ObjectManager.CreateAndSpawnObject(formId, 0, baseForm, scale, default, default, WorldStateService.Appalachia, 1, 0, 0,
				false, false, 0, false, 0, 0, false, 0, 0, false,
				false, 500f, false, false, default, false, false, false, default, formType,
				null, null, default, true, false, 0f, false, 0f, false, 0,
				false, false, false, false, false, 1f, false, 0, false, null,
				uint.MaxValue, null, false, 0, uint.MaxValue);

		if (placed == null)
		{
			return null;
		}

		placedObjects.Add(formId);
		placed.QuestIndex = FasnachtQuestIndex;
		placed.CanActivate = canActivate;
		return placed;
	}

	/// <summary>
	/// Marcher alias fills win; otherwise the first active participant's scene resolves the alias,
	/// and the result is 0 when there is no story or no participant.
	/// </summary>
	private uint ResolveEventAlias(uint aliasId)
	{
		if (marcherAliasFills.TryGetValue(aliasId, out var filled))
		{
			return filled;
		}

		return fasnachtStory?.ActiveParticipants.FirstOrDefault()?.ResolveSceneAlias(aliasId) ?? 0;
	}

	/// <summary>
	/// Runs one PACK on the actor through the scene package runner; <paramref name="arrived"/>
	/// runs once the package completes, and not when it cannot start.
	/// </summary>
	private void RunPackage(Actor actor, uint packageForm, Action arrived)
	{
		// The keep-running predicate stops the package once the event ends or the actor dies, and
		// an incomplete run skips arrived. A missing PACK record and a failed start both end up in
		// the warning.
		var package = worldState.ESM?.GetRawTyped<PACK>(packageForm, "PACK");
		if (package is null || !new ScenePackageRunner(worldState).TryStart(
				actor,
				package,
				ResolveEventAlias,
				() => !eventEnded && !actor.IsDead,
				completed => { if (completed) arrived?.Invoke(); },
				out _))
		{
			Common.Logging.Write(Common.LogLevel.Warning, "E01F_Fasnacht: package {0:X8} could not start for {1:X8}.", packageForm, actor.EntityId);
		}
	}

	/// <summary>
	/// Base forms with no entry in MarcherParadeStartPackages never move and never call
	/// atParadeStart, so they are never counted as marchers.
	/// </summary>
	private void SendMarcherToParadeStart(Actor marcher, uint baseForm, Action atParadeStart)
	{
		if (MarcherParadeStartPackages.TryGetValue(baseForm, out var package))
		{
			RunPackage(marcher, package, atParadeStart);
		}
	}

	private void ParadePathAndTriggers(List<Actor> getPlayers)
	{
		var livingMarchers = selectedProtectrons.Count(robot => robot != null && !robot.IsDead);

		// For example, with four selected robots, one dead and three arrived, 3 >= 3 starts the
		// parade. The livingMarchers > 0 test stops a 0 >= 0 match when every robot is dead, and
		// allMarchersFound latches the step so it runs once.
		if (!allMarchersFound && livingMarchers > 0 && marchers >= livingMarchers)
		{
			allMarchersFound = true;
			StoryObjective(getPlayers, [3], [20], [3], false, 0, 255);
			EnterStage(4000);
			worldState.DialogueManager.PlayDialogAll(4700097, MasterOfCeremonies);
			// The parade itself begins only when the MC's travel package completes.
			RunPackage(MasterOfCeremonies!, MCTravelToParadeStartPackage, () => StartParade(getPlayers));
		}

		WatchAttackTrigger();

		// Boss waves leave waveActive false, so the boss phase never ends here.
		if (waveActive && WaveFinished())
		{
			EndWave(getPlayers);
		}
	}

	/// <summary>
	/// Sends the parade objectives, makes the MC walk without roaming, removes protectron
	/// invulnerability and starts leg 0.
	/// </summary>
	private void StartParade(List<Actor> getPlayers)
	{
		StoryObjective(getPlayers, [3], [110], [3], false, 0, 255);
		StoryObjective(getPlayers, [4, 1], [120, 120], [1, 1], false, 0, 255);
		StoryObjective(getPlayers, [4, 1], [140, 140], [1, 1], false, 0, 255);
		StoryObjectiveHud(getPlayers, 4100, [4, 1], [160, 160], [1, 1],
			[new TextVarVal { Id = 8, Value = marchersKilled }], false, 0, 255);

		worldState.DialogueManager.PlayDialogAll(4700098, MasterOfCeremonies);
		MasterOfCeremonies!.AI.SetMovementSpeed(100);
		MasterOfCeremonies.AI.SetCanRoam(false);

		foreach (var protectron in selectedProtectrons)
		{
			protectron?.UpdateComponent<ActorCoreSnapshotComponent>(item =>
			{
				item.Invulnerable = false;
			}, false, false, null);
		}

		ParadeLeg(getPlayers, 0);
	}

	private void ParadeLeg(List<Actor> getPlayers, int phase)
	{
		// The phase is stored before the package starts so that WatchAttackTrigger and
		// StartWaveOnce compare against the current leg.
		paradePhase = phase;
		FollowTheMC();
		SetParadeMusic(2);

		// Wave resume and the trigger callback need the same players the enable used.
		legPlayers = getPlayers;
		RunPackage(MasterOfCeremonies!, ParadeLegPackages[phase],
			() => StartWaveOnce(getPlayers, phase));
	}

	private void StartWaveOnce(List<Actor> getPlayers, int phase)
	{
		// Both the attack trigger and the leg package's completion can call this. For example, if
		// the trigger starts wave 1, the later completion of leg 1 finds waveStartedForPhase at 1
		// and returns. A completion from a leg the parade has already left fails the paradePhase
		// check.
		if (waveStartedForPhase >= phase || paradePhase != phase)
		{
			return;
		}

		waveStartedForPhase = phase;
		StartWave(getPlayers, phase);
	}

	private void WatchAttackTrigger()
	{
		// Checks only legs 0 to 2, only while their wave has not started, and only while an MC
		// exists.
		if (paradePhase < 0 || paradePhase > 2 || waveStartedForPhase >= paradePhase || MasterOfCeremonies == null)
		{
			return;
		}

		var marker = worldState.DataService.Get<REFR>(AttackTriggerMarkers[paradePhase])?.Position;

		// Marker positions with fewer than three components are ignored. Otherwise the wave starts
		// as soon as the MC comes within AttackTriggerDistance of the leg's marker, even before
		// the leg package completes.
		if (marker is not { Length: >= 3 }
			|| Vector3.Distance(MasterOfCeremonies.Position, new Vector3(marker[0], marker[1], marker[2])) > AttackTriggerDistance)
		{
			return;
		}

        StartWaveOnce(legPlayers, paradePhase);
	}

    /// <summary>
    /// Stops any earlier formation, then gives each living marcher a parade package by its index.
    /// Marchers past the end of the array share the last package: with three packages, the marcher
    /// at index 4 uses package 2. Marchers whose package cannot start simply follow the MC.
    /// </summary>
    private void FollowTheMC()
    {
        ReleaseMarchers(false);

        var marchers = selectedProtectrons.Where(m => m != null && !m!.IsDead).ToList()!;

        for (var index = 0; index < marchers.Count; index++)
        {
            var marcher = marchers[index];
            marcher.AI.SetCanRoam(false);
            marcher.AI.SetFixedPosition(false);
            marcher.AI.SetMovementSpeed(100);
            var package = worldState.ESM?.GetRawTyped<PACK>(
                MarcherParadePackages[Math.Min(index, MarcherParadePackages.Length - 1)], "PACK");

            if (package is not null
                && new ScenePackageRunner(worldState).TryStart(
                    marcher,
                    package,
                    ResolveEventAlias,
                    () => !eventEnded && !marcher.IsDead,
                    _ => { },
                    out var stopFormation))
            {
                // The stop handles are kept so that ReleaseMarchers can end the formation.
                marcherFormation.Add(stopFormation);
            }
            else
            {
                marcher.AI.SetFixedPosition(false);
                marcher.AI.Follow(MasterOfCeremonies!);
            }
        }
    }

	/// <summary>
	/// Invokes and clears every formation stop handle and unfollows the living marchers. With roam
	/// true they are also free to wander into the fight.
	/// </summary>
	private void ReleaseMarchers(bool roam = true)
	{
		foreach (var stopFormation in marcherFormation)
		{
			stopFormation?.Invoke();
		}

		marcherFormation.Clear();

		foreach (var marcher in selectedProtectrons.Where(m => m != null && !m.IsDead))
		{
			marcher!.AI.UnFollow();

			if (roam)
			{
				marcher.AI.SetFixedPosition(false);
				marcher.AI.SetCanRoam(true);
			}
		}
	}

	/// <summary>
	/// State 1 plays combat music, 2 plays parade music and anything else leaves the parade. The
	/// state is stored so the endings and Dispose know whether a reset is needed, and it is synced
	/// on the MC's script component before the client call.
	/// </summary>
	private void SetParadeMusic(uint state)
	{
		if (MasterOfCeremonies == null)
		{
			return;
		}

		paradeMusic = state;
		MasterOfCeremonies.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
		{
			item.CurrentSyncedStates = [state];
		}, false, false, null);

		var function = state switch
		{
			1 => "StartParade_Combat",
			2 => "StartParade",
			_ => "LeaveParade"
		};

		CallClientScript(MasterOfCeremonies.EntityId, "E01F_Fasnacht_MasterOfCeremoniesScript", function);
	}

	/// <summary>
	/// Queues one script RMI to all clients, copying the arguments into a new list.
	/// </summary>
	private void CallClientScript(uint entity, string script, string function, params Tuple<byte, object>[] args)
	{
		worldState.QueueAll(MessageTransformer.New<ScriptRMIMsgToClient>(item =>
		{
			item.ScriptRMIMsg = new ScriptRMIMsg
			{
				m_entityId = entity,
				m_functionName = function,
				m_scriptName = script,
				paramValues = new List<Tuple<byte, object>>(args)
			};
		}), null);
	}

	/// <summary>
	/// Wave 0 makes 25 spawn calls (5 markers with 5 each), wave 1 makes 20 (10 markers with 2
	/// each), and wave 2 spawns the boss and two adds at marker 0.
	/// </summary>
	private void StartWave(List<Actor> getPlayers, int phase)
	{
		SetParadeMusic(1);
		ReleaseMarchers(true);
		waveSpawns.Clear();

		uint hudMessage = phase switch
		{
			0 => 4705987,
			1 => 4705998,
			_ => 4705999
		};

		foreach (var player in getPlayers.Where(player => player?.Session != null))
		{
			worldState.ShowHUDMessage(player.Session, hudMessage);
		}

		switch (phase)
		{
			case 0:
				foreach (var marker in new uint[] { 4121477, 4121478, 4121479, 4121480, 4121481 })
				{
					for (var count = 0; count < 5; count++)
					{
						NPCSpawner(NPCs.LvlFasnachtWave1, marker, null);
					}
				}
				break;
			case 1:
				foreach (var marker in new uint[] { 4706003, 4706004, 4706005, 4706006, 4706007, 4706008, 4706009, 4706010, 4706011, 4706012 })
				{
					for (var count = 0; count < 2; count++)
					{
						NPCSpawner(NPCs.LvlFasnachtWave2, marker, null);
					}
				}
				break;
			case 2:
				NPCSpawner(NPCs.E01F_Fasnacht_Boss, 0, getPlayers);
				NPCSpawner(NPCs.LvlFasnachtBossAddA, 0, null);
				NPCSpawner(NPCs.LvlFasnachtBossAddB, 0, null);
				break;
		}

		// Only waves 0 and 1 are watched by WaveFinished, while the boss wave stays open.
		waveActive = phase < 2;
	}

	/// <summary>
	/// Wave 0 finishes when at most 2 spawns remain alive, and later waves when 10 are killed or
	/// none remain. For example, 20 spawns with 10 dead gives killed 10 and a finished wave. An
	/// empty waveSpawns list counts as finished in both branches.
	/// </summary>
	private bool WaveFinished()
	{
		var alive = waveSpawns.Count(actor => actor != null && !actor.IsDead && !actor.Deleted);
		var killed = waveSpawns.Count - alive;

		if (paradePhase != 0)
		{
			return killed >= 10 || alive == 0;
		}

		return alive <= 2;
	}

	/// <summary>
	/// Plays the phase's closing line and starts the next leg, so the end of wave 1 leads into leg
	/// 2, whose wave is the boss.
	/// </summary>
	private void EndWave(List<Actor> getPlayers)
	{
		waveActive = false;

		if (paradePhase == 0)
		{
			worldState.DialogueManager.PlayDialogAll(4159561, MasterOfCeremonies);
		}

		if (paradePhase == 1)
		{
			worldState.DialogueManager.PlayDialogAll(4159562, MasterOfCeremonies);
		}

		if (paradePhase < 2)
		{
			ParadeLeg(getPlayers, paradePhase + 1);
		}
	}

	private void BossDefeated(List<Actor> getPlayers)
	{
		// Setting phase 3 latches this method, so repeated boss-death reports are ignored.
		if (paradePhase >= 3)
		{
			return;
		}

		paradePhase = 3;

		foreach (var marcher in selectedProtectrons.Where(m => m != null && !m.IsDead))
		{
			marcher!.AI.SetCanRoam(false);
		}

		SetParadeMusic(0);
		StartBonfireObjective(getPlayers);
		// The bonfire becomes activatable 20 seconds after the MC reaches it and speaks.
		RunPackage(MasterOfCeremonies!, MCTravelToBonfirePackage, () =>
		{
			worldState.DialogueManager.PlayDialogAll(4137807, MasterOfCeremonies, uint.MaxValue, 0, null, 10000f);
			worldState.TimerService.CreateTimer(20, _ =>
			{
				var bonfire = worldState.ObjectManager[BonfireRef];

				if (bonfire != null)
				{
					bonfire.CanActivate = true;
				}
			});
		});
	}

	/// <summary>
	/// A stage is allowed only if EnterStage has recorded it, except stage 10000, which is always
	/// allowed.
	/// </summary>
	internal bool Authorizes(ushort stage)
	{
		return enteredStages.Contains(stage) || stage == 10000;
	}

	private void EnterStage(ushort stage)
	{
		enteredStages.Add(stage);
		fasnachtStory?.SetStage(stage, 0, false);
	}

    /// <summary>
    /// The flag means only one 15-second retirement timer is created, however many ending paths
    /// run.
    /// </summary>
    private void ScheduleRetire()
    {
        if (retireScheduled)
        {
            return;
        }

        retireScheduled = true;
        worldState.TimerService.CreateTimer(15f, _ => RetireEvent(), false, true);
    }

    private void EndEventSuccess(List<Actor> getPlayers)
    {
        ScheduleRetire();

        eventEnded = true;

        if (paradeMusic != 0)
        {
            SetParadeMusic(0);
        }

        fasnachtStory?.SyncParticipants(getPlayers);

        fasnachtStory?.ObjectiveBatch([3], [130], [3], 0, false, 0, 255, false);

        EnterStage(9000);
		
		// Each player gets the five items added to inventory now, and the reward notice follows
		// one second later.
		foreach (var eventActor in getPlayers)
		{
			uint[] rewardItems =
			[
				4141755, 
				5913754,
				5922245, 
				5923946, 
				5923945
			];

			List<RewardItem> rewards = [.. rewardItems.Select(item => new RewardItem
			{
				itemHandle = eventActor.Inventory.AddItem(item),
				LeveledListFormID = 5923985,
				itemID = item,
				numOfRewardedItems = 1
			})];

			// The timer captures this iteration's eventActor and rewards, so each player receives
			// only their own list.
			worldState.TimerService.CreateTimer(1, _ =>
			{
				fasnachtStory?.SendRewards(eventActor, rewards);
			});
		}

		fasnachtStory?.CompleteQuest();
	}

	/// <summary>
	/// The failure endings differ only in their objective updates and in the stage entered 2
	/// seconds later before failing the quest: 9993 here, 9994 for the quest timer, 9991 for the
	/// protectron timer and 9990 for the MC timer.
	/// </summary>
	private void EndEventFail(List<Actor> getPlayers)
	{
		ScheduleRetire();

		eventEnded = true;

		if (paradeMusic != 0)
		{
			SetParadeMusic(0);
		}
		fasnachtStory?.SyncParticipants(getPlayers);
		fasnachtStory?.ObjectiveBatch([2], [130], [2], 0, false, 0, 255, false);
		fasnachtStory?.ObjectiveBatch([5], [140], [5], 0, false, 0, 255, false);
		fasnachtStory?.ObjectiveBatch([5], [160], [5], 0, false, 0, 255, false);
		worldState.TimerService.CreateTimer(2, _ =>
		{
			EnterStage(9993);
			fasnachtStory?.FailQuest();
		});
	}

	private void EndEventFailQuestTimer(List<Actor> getPlayers)
	{
		ScheduleRetire();
		eventEnded = true;

		if (paradeMusic != 0)
		{
			SetParadeMusic(0);
		}

		fasnachtStory?.SyncParticipants(getPlayers);

		worldState.TimerService.CreateTimer(2, _ =>
		{
			EnterStage(9994);
			fasnachtStory?.FailQuest();
		});
	}

	private void EndEventFailProtectronTimer(List<Actor> getPlayers)
	{
		ScheduleRetire();
		eventEnded = true;

		if (paradeMusic != 0)
		{
			SetParadeMusic(0);
		}

		fasnachtStory?.SyncParticipants(getPlayers);
		fasnachtStory?.ObjectiveBatch([5], [20], [5], 0, false, 0, 255, false);

		worldState.TimerService.CreateTimer(2, _ =>
		{
			EnterStage(9991);
			fasnachtStory?.FailQuest();
		});
	}

	private void EndEventFailMoCTimer(List<Actor> getPlayers)
	{
		ScheduleRetire();
		eventEnded = true;

		if (paradeMusic != 0)
		{
			SetParadeMusic(0);
		}

		fasnachtStory?.SyncParticipants(getPlayers);
		fasnachtStory?.ObjectiveBatch([5], [10], [5], 0, false, 0, 255, false);

		worldState.TimerService.CreateTimer(2, _ =>
		{
			EnterStage(9990);
			fasnachtStory?.FailQuest();
		});
	}

	/// <summary>
	/// Positive global values are truncated to whole seconds, so 90.7 becomes 90. A missing record,
	/// zero or a negative value returns fallback.
	/// </summary>
	private uint GlobalSeconds(uint global, uint fallback)
	{
		var value = worldState.DataService.Get<GLOB>(global)?.Fltv;
		return value is > 0 and var seconds ? (uint)seconds : fallback;
	}

    public override void Dispose()
    {
        // Setting eventEnded first makes the running package predicates stop their actors.
        eventEnded = true;

        if (paradeMusic != 0)
        {
            SetParadeMusic(0);
        }

        IsRunning = false;
        ReleaseMarchers(false);

        foreach (var marker in enabledDecorMarkers)
        {
            worldState.CellManager.SetWorldReferenceEnabled(marker, false);
        }

        enabledDecorMarkers.Clear();

        foreach (var marker in EggClusters)
        {
            worldState.CellManager.SetWorldReferenceEnabled(marker, false);
        }
        worldState.CellManager.SetWorldReferenceEnabled(BonfireRef, false);
        worldState.CellManager.SetWorldReferenceEnabled(OldManWinterEffigy, false);

        foreach (var id in placedObjects)
        {
            worldState.CellManager.SetWorldReferenceEnabled(id, false);
        }

        placedObjects.Clear();

        worldState.CellManager.SetWorldReferenceEnabled(MasterEnableMarker, false);

        worldState.StoryTellers.ApplyGlobalEnableLinks(UpdateFasnachtSeasonGlobal);

        ReturnMasterOfCeremonies(MasterOfCeremonies);

        // ToList takes a snapshot of the protectrons, honey beasts and wave spawns before any of
        // them is deleted.
        foreach (var actor in selectedProtectrons.Concat(honeyBeasts).Concat(waveSpawns)
            .Where(a => a is not null && !a.Deleted)
            .ToList())
        {
            actor!.Delete();
        }

        playersExitingEvent.Clear();
        players.Clear();
        joinedPlayers.Clear();
        // The public event is removed and the story dropped only after every reference and actor
        // has been cleaned up.
        worldState.StoryTellers.RemovePublicEvent(FasnachtQuestIndex);
        fasnachtStory = null;
        base.Dispose();
    }
}
