/*
 * Runs the player-facing logic of one Fasnacht event instance: activations, donations, decoration
 * choices, quest-object objectives and a debug shortcut. LoadAliasScripts builds script objects
 * from the quest record's VMAD and groups them by alias ID in aliasScripts. HandleActivation looks
 * up the scripts bound to the activated reference, and those scripts call back through the
 * IFasnachtHost members into UpdateItemQuantities and DecorChosen. Each task keeps a counter; when
 * its threshold is reached, the task's M(...) entry is finished, its marcher walks to the parade
 * start, and ten seconds after arrival marchers is incremented and the mask is put on. Alias
 * scripts can only be found after LoadAliasScripts has filled aliasScripts.
 */
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.Papyrus;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Quest.Base;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Managers.PublicEvents;
using System.Linq.Expressions;
using System.Reflection;

namespace Server76.Logic.EventQuestsContainer
{
    public partial class E01F_Fasnacht : EventQuestBase, IFasnachtHost
    {
        /// <summary>
        /// Resolved through DataService on every access and may be null, so every reader here goes
        /// through ?. or a null-coalescing fallback.
        /// </summary>
        private QUST FasnachtQuest => worldState.DataService.Get<QUST>(questFormID);

        /// <summary>
        /// Creates one ScriptBase per quest script that is attached to an alias (AttachedAliasId of
        /// 0 or more) and whose type is in ScriptCache, and appends it to the list for that alias
        /// ID.
        /// </summary>
        private void LoadAliasScripts()
        {
            var vmad = FasnachtQuest?.Virtualmachineadapter;
            var structs = vmad?.Scripts?.Where(s => s.Source == ScriptSource.Quest && s.AttachedAliasId >= 0)
                ?? Enumerable.Empty<ScriptStruct>();

            foreach (var attachedScript in structs)
            {
                // The cache key is the script name with colons removed and then lowercased, so a
                // name written as "Prefix:Name" is looked up as "prefixname".
                var type = ScriptCache.Find(attachedScript.Scriptname.Replace(":", "").ToLowerInvariant());
                if (type is null || typeof(ScriptBase).IsAssignableFrom(type) is not true)
                    continue;

                // Each instance gets a VMAD holding only its own script struct, so it sees only
                // that entry's properties and not the other scripts on the quest.
                var scriptVmad = new VMAD { Scripts = [attachedScript] };
                // CreateInstance looks for a (VMAD, worldState) constructor; a result that is not
                // a ScriptBase is skipped rather than stored.
                if (Activator.CreateInstance(type, scriptVmad, worldState) is not ScriptBase script)
                    continue;

                // Creates the per-alias list on first use, so several scripts on the same alias
                // end up in one list.
                if (!aliasScripts.TryGetValue(attachedScript.AttachedAliasId, out var list))
                    list = aliasScripts[attachedScript.AttachedAliasId] = [];

                list.Add(script);
            }
        }

        /// <summary>
        /// Maps a runtime entity back to the form ID it was placed from, so it matches aliases
        /// keyed on placed references; an unknown entity, or one whose originalFormID is 0, maps to
        /// itself.
        /// </summary>
        private uint StationReference(uint entityId)
        {
            var obj = worldState.ObjectManager[entityId];
            return obj is not null && obj.originalFormID != 0 ? obj.originalFormID : entityId;
        }

        /// <summary>
        /// Yields the scripts of every ref alias that either forces this reference or has been
        /// filled with it at runtime through marcherAliasFills.
        /// </summary>
        private IEnumerable<ScriptBase> AliasScriptsOn(uint reference)
        {
            // Stops a zero reference from matching aliases whose ForcedReference is itself 0.
            if (reference == 0)
                yield break;

            // Several aliases can resolve to the same reference, so one call can yield scripts
            // from more than one alias.
            foreach (var alias in FasnachtQuest?.RefAliases ?? [])
            {
                if (alias.ForcedReference == reference || (marcherAliasFills.TryGetValue(alias.Id, out var fill) && fill == reference))
                    if (aliasScripts.TryGetValue((int)alias.Id, out var scripts))
                        foreach (var script in scripts)
                            yield return script;
            }
        }

        /// <summary>
        /// Does nothing unless the actor has a session and is registered in this event, and nothing
        /// at all once the event has ended.
        /// </summary>
        public override void HandleActivation(TesObject tesObject, Actor? interactingActor = null)
        {
            if (tesObject is null || interactingActor?.Session is null || eventEnded || players.Contains(interactingActor.EntityId) is false)
                return;

            // Collects scripts for both the live entity ID and, when it differs, the original form
            // ID, so an alias on either one matches; Distinct stops a script reached both ways
            // from running twice.
            var aliasScripts = AliasScriptsOn(tesObject.EntityId)
                .Concat(tesObject.originalFormID != tesObject.EntityId ? AliasScriptsOn(tesObject.originalFormID) : [])
                .Distinct()
                .ToList();

            foreach (var donation in aliasScripts.OfType<E01F_FasnachtDonationScript>())
                donation.Donate(this, interactingActor);

            // The menu callback receives this live entity ID; DecorChosen maps it back through
            // StationReference before it looks up aliases.
            var station = tesObject.EntityId;
            foreach (var message in aliasScripts.OfType<DefaultShowMessageOnActivateAlias>())
                message.Show(interactingActor, tesObject, (player, button) => DecorChosen(player, station, button), questFormID, instanceid, 4, 5710643u);

            // Stein donations at the librarian count only after that task has started; the zero
            // quantity still lets UpdateItemQuantities record this player in SteinAnalysis.
            if (tesObject == librarian && M(4819091u).Started)
                UpdateItemQuantities(4130060u, 0, interactingActor);

            // Only objectives 10, 20 and 130 are marked as activated here, and only once;
            // IsUpdated flags the object as changed, and QuestObjectives clears that flag again.
            var objectInteract = worldState.QuestManager.eventQuestObjects.FirstOrDefault(item => item.QuestIndex == FasnachtQuestIndex && item.questObject == tesObject.EntityId);
            if (objectInteract is not null && objectInteract.LinkedObjective is 10u or 20u or 130u && objectInteract.IsActivated is false)
            {
                objectInteract.IsActivated = true;
                objectInteract.IsUpdated = true;
            }
        }

        #region IFasnachtHost

        uint IFasnachtHost.QuestFormId => questFormID;

        uint IFasnachtHost.QuestInstanceId => instanceid;

        /// <summary>
        /// Returns 0 when the quest, its aliases or the requested alias ID can't be found.
        /// </summary>
        uint IFasnachtHost.AliasReference(int aliasId) => FasnachtQuest?.RefAliases?.FirstOrDefault(alias => alias.Id == aliasId)?.ForcedReference ?? 0;

        void IFasnachtHost.Donated(uint item, uint count, Actor player)
        {
            UpdateItemQuantities(item, count, player);
        }

        /// <summary>
        /// Records the enabled marker, locks the station against further activation, counts the
        /// decoration and enters the stage when one is given; DecorChosen reads the updated count
        /// straight after the scripts run.
        /// </summary>
        void IFasnachtHost.Decorated(uint station, uint marker, ushort stage)
        {
            enabledDecorMarkers.Add(marker);
            var decorStation = worldState.ObjectManager[station];
            if (decorStation is not null)
                decorStation.CanActivate = false;

            decorations++;
            if (stage != 0)
                EnterStage(stage);
        }

        /// <summary>
        /// Ignores choices from players who are no longer in the event or that arrive after it
        /// ended, because the menu reply can come in later.
        /// </summary>
        private void DecorChosen(Actor player, uint station, int button)
        {
            if (eventEnded || player is null || this.players.Contains(player.EntityId) is false)
                return;

            var chosen = false;
            // Uses |= rather than stopping early, so every decoration script on the station gets
            // the button even after one of them accepts it.
            foreach (var decorations in AliasScriptsOn(StationReference(station)).OfType<E01F_Fasnacht_Decorations>())
                chosen |= decorations.Choose(this, station, button);

            if (chosen is false)
                return;

            var success = worldState.EventQuestManager[FasnachtQuestIndex];
            var players = worldState.EventQuestManager[Quests.E01F_Fasnacht].ActivePlayers();
            // Reports the decoration count, and marks the progress as complete once four
            // decorations have been placed.
            StoryProgress(players, 70, 700, 5, decorations, decorations == 4);

            // The Finished check makes completion happen once, and the Started check stops it
            // before the decorator's task was handed out in QuestObjectives.
            if (decorations == 4 && M(4819094u).Finished is false && M(4819094u).Started)
            {
                M(4819094u).Finished = true;
                worldState.DialogueManager.PlayDialogAll(4651933u, decorator);
                // Plays one line now and the second on arrival at the parade start; ten seconds
                // later the marcher counts towards marchers and puts on the mask.
                SendMarcherToParadeStart(decorator, 4819094u, () =>
                {
                    worldState.DialogueManager.PlayDialogAll(4651930u, decorator);
                    worldState.TimerService.CreateTimer(10, (_) =>
                    {
                        marchers++;
                        DonParadeMask(decorator, 4819094u);
                    });
                });
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Adds the quantity to the counter that belongs to the item ID, reports progress, and
        /// finishes the matching marcher task once its threshold is met: eggs 20, meat 12, beeswax
        /// 10, wood 50, steins 10. Item IDs not listed here are ignored.
        /// </summary>
        public override void UpdateItemQuantities(uint itemID, uint quantity, Actor? player = null)
        {
            var success = worldState.EventQuestManager[FasnachtQuestIndex];
            var players = worldState.EventQuestManager[Quests.E01F_Fasnacht].ActivePlayers();
            switch (itemID)
            {
                case 2710501:
                    eggs += quantity;
                    // Example: with eggs at 18, a donation of 3 gives 21, so progress is reported
                    // as complete and, if the task has started, it finishes at once.
                    StoryProgress(players, 30, 300, 1, eggs, eggs >= 20);

                    if (eggs >= 20 && M(4819080u).Finished is false && M(4819080u).Started)
                    {
                        M(4819080u).Finished = true;
                        worldState.DialogueManager.PlayDialogAll(4819068u, baker);
                        SendMarcherToParadeStart(baker, 4819080u, () =>
                        {
                            worldState.DialogueManager.PlayDialogAll(4651924u, baker);
                            worldState.TimerService.CreateTimer(10, (_) =>
                            {
                                marchers++;
                                DonParadeMask(baker, 4819080u);

                                // After the mask is on, the marcher turns to face the Master of
                                // Ceremonies; this is skipped when that actor isn't loaded.
                                var moc = worldState.ActorManager.GetActor(MasterCeremoniesReference());
                                if (moc is not null)
                                    baker.SetRotation(baker.Position.LookAt(moc.Position));
                            });
                        });
                    }
                    break;

                case 4123200:
                    meat += quantity;
                    StoryProgress(players, 50, 500, 2, meat, meat >= 12);

                    if (meat >= 12 && M(4819092u).Finished is false && M(4819092u).Started)
                    {
                        M(4819092u).Finished = true;
                        worldState.DialogueManager.PlayDialogAll(4651928u, butcher);
                        SendMarcherToParadeStart(butcher, 4819092u, () =>
                        {
                            worldState.DialogueManager.PlayDialogAll(4651925u, butcher);
                            worldState.TimerService.CreateTimer(10, (_) =>
                            {
                                marchers++;
                                DonParadeMask(butcher, 4819092u);
                            });
                        });
                    }
                    break;

                case 4684528:
                    beeswax += quantity;
                    StoryProgress(players, 60, 600, 3, beeswax, beeswax >= 10);

                    if (beeswax >= 10 && M(4819090u).Finished is false && M(4819090u).Started)
                    {
                        M(4819090u).Finished = true;
                        worldState.DialogueManager.PlayDialogAll(4651922u, candlemaker);
                        SendMarcherToParadeStart(candlemaker, 4819090u, () =>
                        {
                            worldState.DialogueManager.PlayDialogAll(4651932u, candlemaker);
                            worldState.TimerService.CreateTimer(10, (_) =>
                            {
                                marchers++;
                                DonParadeMask(candlemaker, 4819090u);
                            });
                        });
                    }
                    break;

                case 471459:
                    wood += quantity;
                    StoryProgress(players, 100, 1000, 4, wood, wood >= 50);

                    if (wood >= 50 && M(4819095u).Finished is false && M(4819095u).Started)
                    {
                        M(4819095u).Finished = true;
                        worldState.DialogueManager.PlayDialogAll(4651931u, woodsman);
                        SendMarcherToParadeStart(woodsman, 4819095u, () =>
                        {
                            worldState.DialogueManager.PlayDialogAll(4651920u, woodsman);
                            worldState.TimerService.CreateTimer(10, (_) =>
                            {
                                marchers++;
                                DonParadeMask(woodsman, 4819095u);
                            });
                        });
                    }
                    break;

                case 4130060:
                    if (player is not null)
                        SteinAnalysis.Donate(player);

                    // Steins are not summed from the quantity: the donor is recorded in
                    // SteinAnalysis, and steins only rises to that count. Math.Max keeps a higher
                    // value already set elsewhere, such as the 10 that DebugCommand forces.
                    steins = Math.Max(steins, SteinAnalysis.Count);
                    StoryProgress(players, 80, 800, 6, steins, steins >= 10);

                    if (steins >= 10 && M(4819091u).Finished is false && M(4819091u).Started)
                    {
                        M(4819091u).Finished = true;
                        worldState.DialogueManager.PlayDialogAll(4651927u, librarian);
                        SendMarcherToParadeStart(librarian, 4819091u, () =>
                        {
                            worldState.DialogueManager.PlayDialogAll(4651923u, librarian);
                            worldState.TimerService.CreateTimer(10, (_) =>
                            {
                                marchers++;
                                DonParadeMask(librarian, 4819091u);

                                var moc = worldState.ActorManager.GetActor(MasterCeremoniesReference());
                                if (moc is not null)
                                    librarian.SetRotation(librarian.Position.LookAt(moc.Position));
                            });
                        });
                    }
                    break;
            }
        }

        /// <summary>
        /// Applies the effect of an activated quest object according to its linked objective;
        /// IsUpdated is cleared on every path so the same change isn't handled again.
        /// </summary>
        public override void QuestObjectives(QuestObjects objects)
        {
            var success = worldState.EventQuestManager[FasnachtQuestIndex];
            var players = worldState.EventQuestManager[Quests.E01F_Fasnacht].ActivePlayers();
            switch (objects.LinkedObjective)
            {
                case 10u:
                    // The Master of Ceremonies objective runs only once; later activations just
                    // clear the update flag.
                    if (talkedToMoC)
                    {
                        objects.IsUpdated = false;
                        break;
                    }

                    StoryObjective(players, [3], [10], [3]);
                    StoryStartTask(players, 20, 200, [new() { Id = 0, Value = protectronsFound }]);

                    // Moves the instance to stage 200 and records stage 100 as completed.
                    success.CurrentStage = 200;
                    success.StagesCompleted.Add(100);

                    worldState.DialogueManager.PlayDialogAll(4819058u, MasterOfCeremonies);
                    talkedToMoC = true;
                    objects.IsUpdated = false;
                    break;

                case 20u:
                    // A protectron activated before the MC talk is rolled back: the object is
                    // marked not activated and the actor can be activated again, so the player can
                    // retry later.
                    if (talkedToMoC is false)
                    {
                        objects.IsActivated = false;
                        var protector = worldState.ActorManager.GetActor(objects.questObject);

                        if (protector is not null)
                            protector.CanActivate = true;

                        break;
                    }

                    // Counts found protectrons; counts below five refresh the HUD counter with the
                    // timer converted from seconds to milliseconds, and the fifth one completes
                    // objective 20.
                    protectronsFound++;
                    if (protectronsFound < 5)
                        StoryObjectiveHud(players, 200, [4, 1], [20, 20], [1, 1],
                            [new() { Id = 0, Value = protectronsFound }], true, findProtectronsTimer * 1000u);
                    else
                    {
                        StoryObjective(players, [3], [20], [3]);
                        StoryObjectiveHud(players, 200, [4, 1], [110, 110], [1, 1]);
                    }

                    // Each protectron's base form starts its own task once; the Started flag stops
                    // a repeated activation from restarting it, and some tasks also unlock their
                    // donation activators.
                    switch (objects.objectBase)
                    {
                        case 4819080u:
                            if (M(4819080u).Started is false)
                            {
                                StoryStartTask(players, 30, 300, [new() { Id = 1, Value = eggs }]);
                                M(4819080u).Started = true;
                                worldState.ObjectManager[4819119u].CanActivate = true;
                            }
                            break;
                        case 4819089u:
                            if (M(4819089u).Started is false)
                            {
                                StoryStartTask(players, 40, 400);
                                SpawnHoneybeastWave(players);
                                M(4819089u).Started = true;
                            }
                            break;
                        case 4819092u:
                            if (M(4819092u).Started is false)
                            {
                                StoryStartTask(players, 50, 500, [new() { Id = 2, Value = meat }]);
                                M(4819092u).Started = true;
                                worldState.ObjectManager[4651950u].CanActivate = true;
                            }
                            break;
                        case 4819090u:
                            if (M(4819090u).Started is false)
                            {
                                StoryStartTask(players, 60, 600, [new() { Id = 3, Value = beeswax }]);
                                M(4819090u).Started = true;
                                worldState.ObjectManager[4684525u].CanActivate = true;
                            }
                            break;
                        case 4819094u:
                            if (M(4819094u).Started is false)
                            {
                                StoryStartTask(players, 70, 700, [new() { Id = 5, Value = decorations }]);
                                M(4819094u).Started = true;
                                // The decorator task unlocks four decoration stations, which
                                // matches the four decorations needed to finish it.
                                worldState.ObjectManager[4687843u].CanActivate = true;
                                worldState.ObjectManager[4687844u].CanActivate = true;
                                worldState.ObjectManager[4687846u].CanActivate = true;
                                worldState.ObjectManager[4687840u].CanActivate = true;
                            }
                            break;
                        case 4819091u:
                            if (M(4819091u).Started is false)
                            {
                                StoryStartTask(players, 80, 800, [new() { Id = 6, Value = steins }]);
                                M(4819091u).Started = true;
                            }
                            break;
                        case 4819093u:
                            if (M(4819093u).Started is false)
                            {
                                StoryStartTask(players, 90, 900, null, 0);
                                M(4819093u).Started = true;
                            }
                            break;
                        case 4819095u:
                            if (M(4819095u).Started is false)
                            {
                                StoryStartTask(players, 100, 1000, [new() { Id = 4, Value = wood }]);
                                M(4819095u).Started = true;
                                worldState.ObjectManager[4684527u].CanActivate = true;
                            }
                            break;
                    }
                    break;

                case 30u:
                    // Objective 30 is marked complete only once the eggs counter has reached 20;
                    // otherwise it is sent with the other status pair.
                    if (eggs >= 20)
                        StoryObjective(players, [3], [30], [3]);
                    else
                        StoryObjective(players, [4, 1], [30, 30], [1, 1]);
                    break;

                case 130u:
                    // Guarded by eventComplete so the bonfire finale runs only once.
                    if (eventComplete)
                        break;

                    // Updates the bonfire's synced script state and moves its client script to
                    // "bonfirelit" before the event is closed out.
                    worldState.ObjectManager[BonfireRef].UpdateComponent<ScriptObjectSnapshotComponent>(item =>
                        item.CurrentSyncedStates = [1]);
                    CallClientScript(BonfireRef, "E01F_Fasnacht_Bonfire", "GoToState", [new(2, "bonfirelit")]);

                    StoryObjective(players, [3], [130, 130], [3]);

                    foreach (var protector in selectedProtectrons)
                    {
                        worldState.ObjectManager[protector.EntityId].UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item => item.DisableFade = true);
                    }

                    // Ends the event successfully, then locks the bonfire and sets eventComplete
                    // so later activations stop at the guard above.
                    EndEventSuccess(players);
                    worldState.ObjectManager[BonfireRef].CanActivate = false;
                    eventComplete = true;
                    objects.IsUpdated = false;
                    break;
            }

            objects.IsUpdated = false;
        }

        #endregion

        #region Testing

        /// <summary>
        /// Debug shortcut that supports only "protectrons" (case-insensitive); it drives the same
        /// methods a player's actions would, so the counters, stages and marcher walks behave as in
        /// real play.
        /// </summary>
        public override string DebugCommand(string action, Actor? player)
        {
            // Finds the event quest object for this entity and objective, or null.
            QuestObjects? Entry(uint entity, short objective) => worldState.QuestManager.eventQuestObjects
                .FirstOrDefault(item => item.QuestIndex == FasnachtQuestIndex && item.questObject == entity && item.LinkedObjective == objective);

            // Simulates an activation; entries that are already activated are skipped, so running
            // the command again doesn't count the same protectron twice.
            void Use(QuestObjects? entry)
            {
                if (entry is null || entry.IsActivated)
                    return;

                entry.IsActivated = true;
                entry.IsUpdated = true;
                QuestObjectives(entry);

                entry.IsUpdated = false;
            }

            if (string.Equals(action, "protectrons", StringComparison.OrdinalIgnoreCase) is false)
                return "E01F_Fasnacht debug actions: protectrons";

            if (eventEnded || eventComplete)
                return "Fasnacht has already ended";

            var players = worldState.EventQuestManager[FasnachtQuestIndex].ActivePlayers();
            // Falls back to the first active player when no player was given.
            player ??= players.FirstOrDefault();
            if (player is null || this.players.Contains(player.EntityId) is false)
                return "No player is in the Fasnacht event";

            if (talkedToMoC is false)
            {
                if (MasterOfCeremonies is null)
                    return "The Master of Ceremonies hasn't been adopted yet (his cell isn't loaded)";

                // Tries the Master of Ceremonies' reference first and then his live entity ID,
                // because the quest object can be keyed on either one.
                Use(Entry(MasterCeremoniesReference(), 10) ?? Entry(MasterOfCeremonies.EntityId, 10));
            }

            List<string> fixedTasks = [];
            // Only living, selected protectrons that have an actor are forced through their
            // objective-20 activation and their task.
            foreach (var marcher in roster.Values.Where(m => m.Actor is not null && m.Actor.IsDead is false && selectedProtectrons.Contains(m.Actor)))
            {
                Use(Entry(marcher.Actor!.EntityId, 20));

                switch (marcher.BaseForm)
                {
                    case 4819080u:
                        // Donates just enough to reach the threshold; the int cast keeps the
                        // subtraction signed, so with eggs at 25 it gives -5, which becomes 0
                        // instead of wrapping around as a uint.
                        UpdateItemQuantities(2710501u, (uint)Math.Max(0, 20 - (int)eggs), player);
                        break;
                    case 4819092u:
                        UpdateItemQuantities(4123200u, (uint)Math.Max(0, 12 - (int)meat), player);
                        break;
                    case 4819090u:
                        UpdateItemQuantities(4684528u, (uint)Math.Max(0, 10 - (int)beeswax), player);
                        break;
                    case 4819095u:
                        UpdateItemQuantities(471459u, (uint)Math.Max(0, 50 - (int)wood), player);
                        break;
                    case 4819091u:
                        steins = Math.Max(steins, 10);
                        // After steins is forced to 10, a zero donation with no player re-runs the
                        // completion check without recording any donor.
                        UpdateItemQuantities(4130060u, 0);
                        break;

                    case 4819094u:
                        // For each alias that still holds an undecorated decoration script, picks
                        // button 0 at that alias's forced reference, which passes through
                        // DecorChosen's normal counting.
                        foreach (var scripts in aliasScripts.ToList())
                        {
                            var decorations = scripts.Value.OfType<E01F_Fasnacht_Decorations>().FirstOrDefault(d => d.Decorated is false);
                            if (decorations is not null)
                                DecorChosen(player, ((IFasnachtHost)this).AliasReference(scripts.Key), 0);
                        }
                        break;

                    case 4819089u:
                        // Marks that task discovered and kills every living honeybeast, then
                        // empties the list.
                        M(4819089u).Discovered = true;
                        foreach (var HoneyBeast in honeyBeasts.ToList())
                        {
                            if (HoneyBeast.IsDead is false) HoneyBeast.SetDead("eventdebug", false);
                        }
                        honeyBeasts.Clear();
                        break;

                    case 4819093u:
                        marcher.Progress = 255;
                        break;
                }

                fixedTasks.Add(marcher.Alias);
            }

            // Both monitors run once after the forced changes, so their own checks see the updated
            // state right away.
            BeekeeperObjectiveMonitor(players);
            MusicianObjectiveMonitor(players);

            return $"Fasnacht: MC talked to; finished {fixedTasks.Count} protectron task(s) ({string.Join(", ", fixedTasks)}) — they're walking to their parade markers";
        }

        public override void TestingEntryPoint()
        {
            // Test hook: after ten seconds it fails the event through the Master of Ceremonies
            // timer path for the current active players.
            worldState.TimerService.CreateTimer(10, (_) => { var players = worldState.EventQuestManager[Quests.E01F_Fasnacht].ActivePlayers(); EndEventFailMoCTimer(players);});
        }

        #endregion
    }
}
