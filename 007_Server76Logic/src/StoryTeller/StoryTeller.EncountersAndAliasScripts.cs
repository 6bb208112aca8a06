/*
 * Decides when a quest's stages advance and when encounter-style quests finish, reacting to
 * deaths, alias script events, authored links, equipped items and kill counts. The public Notify
 * methods first let the quest's native script handle an event and otherwise fall back to rules
 * read from the plan. The methods share the quest's alias fills, the created and collection actor
 * maps, the done-stage set, the objective states and the kill-manager counters. Stage changes go
 * through SetStage, and completion goes through CompleteEncounter into CompleteQuest.
 */
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.StoryTeller;

public sealed partial class StoryTeller
{
    /// <summary>
    /// Completes the quest once no living actor is left among death-tracking aliases. Actors in
    /// aliases where AliasTracksDeath is false never block completion, and neither do entities that
    /// don't resolve to an Actor. For example, with one dead death-tracking actor and one living
    /// actor in a non-tracking alias, the encounter completes.
    /// </summary>
    private void CheckRandomEncounterCompletion()
    {
        // Returning on an empty map means an encounter that never spawned anyone is not completed
        // just because nothing in it is alive.
        if (!plan.IsRandomEncounterQuest || createdAliasActors.Count == 0) return;
        foreach (var (aliasId, entityId) in createdAliasActors)
            if (AliasTracksDeath(aliasId) && ResolveEntity(entityId) is Actor { IsDead: false, Deleted: false })
                return;
        // Some quests spawn creature sets into collection aliases rather
        // than one actor per alias.
        foreach (var (aliasId, members) in collectionExtraActors)
            if (AliasTracksDeath(aliasId))
                foreach (var member in members)
                    if (ResolveEntity(member) is Actor { IsDead: false, Deleted: false })
                        return;
        Logging.Write(LogLevel.Quest, "StoryTeller: {0} random encounter cleared — all created actor(s) dead", QuestIndex);
        CompleteEncounter();
    }

    /// <summary>Completes an attack/defend assault once either side's aliases
    /// are wiped out; without an assault rule it falls back to the
    /// random-encounter check.</summary>
    private void CheckAssaultCompletion()
    {
        var assault = plan.AssaultRule;
        if (assault is null) { CheckRandomEncounterCompletion(); return; }
        // A stage of 0 means that outcome has no stage. The CurrentStage guard makes repeated
        // checks after the stage is reached do nothing. Attackers are tested first, so if both
        // sides are wiped out in the same check, the attacker-defeated stage wins.
        if (assault.AttackersDeadStage != 0 && CurrentStage < assault.AttackersDeadStage && FactionWipedOut(assault.AttackerAliases))
        {
            Logging.Write(LogLevel.Quest, "StoryTeller: {0} assault — attackers defeated, setting stage {1}", QuestIndex, assault.AttackersDeadStage);
            SetStage(assault.AttackersDeadStage, true);
            CompleteEncounter();
        }
        else if (assault.DefendersDeadStage != 0 && CurrentStage < assault.DefendersDeadStage && FactionWipedOut(assault.DefenderAliases))
        {
            Logging.Write(LogLevel.Quest, "StoryTeller: {0} assault — defenders defeated, setting stage {1}", QuestIndex, assault.DefendersDeadStage);
            SetStage(assault.DefendersDeadStage, true);
            CompleteEncounter();
        }
    }

    /// <summary>True when at least one actor of the given aliases resolves and
    /// every resolved actor is dead or deleted.</summary>
    private bool FactionWipedOut(IReadOnlyList<uint> aliasIds)
    {
        // A set is used so that an entity reached through several maps (created actor, alias fill,
        // collection) is counted once.
        var members = new HashSet<uint>();
        foreach (var alias in aliasIds)
        {
            if (createdAliasActors.TryGetValue(alias, out var createdActor)) members.Add(createdActor);
            if (aliases.TryGetValue(alias, out var entry)) members.Add(entry.EntityId);
            if (collectionExtraActors.TryGetValue(alias, out var collected))
                foreach (var entityId in collected) members.Add(entityId);
        }
        // 0 and uint.MaxValue stand for an unfilled alias elsewhere in this class, so they are
        // dropped before resolving.
        members.Remove(0);
        members.Remove(uint.MaxValue);
        bool foundActor = false;
        foreach (var entityId in members)
        {
            // Entities that are not actors neither keep the side alive nor count as found.
            if (ResolveEntity(entityId) is not Actor actor) continue;
            foundActor = true;
            if (!actor.IsDead && !actor.Deleted) return false;
        }
        // For example, members [dead, dead] give true, [dead, alive] give false, and no resolvable
        // actors give false, so an empty side is never treated as wiped out.
        return foundActor;
    }

    internal bool AliasActorsAllDead(uint aliasId) => FactionWipedOut([aliasId]);

    /// <summary>Sets the first stage flagged as completing the quest when it
    /// has not been reached yet, then completes the quest if still active.</summary>
    private void CompleteEncounter()
    {
        // The completing stage is the first flagged stage in list order, not the lowest index. It
        // is set only if the quest has not reached it, and a null stage list skips this step.
        if (def.Stages?.FirstOrDefault(s => s.Flags.HasFlag(StageIndexFlags.CompletesQuest)) is QuestStage finalStage
            && CurrentStage < finalStage.StageIndex)
            SetStage(finalStage.StageIndex, true);
        // Checked after the stage set so that CompleteQuest runs only if the quest is still active
        // at that point.
        if (Active) CompleteQuest();
    }

    /// <summary>
    /// A script matches when its name contains any pattern, ignoring case; a null name never
    /// matches, which also keeps the second clause from being reached with null. For kind "bounds",
    /// names containing TriggerLeave are rejected even when a pattern matches.
    /// </summary>
    private static bool ScriptNameMatchesKind(string kind, string[] patterns, string? scriptName) =>
        patterns.Any(p => scriptName?.Contains(p, StringComparison.OrdinalIgnoreCase) == true)
        && !(kind == "bounds" && scriptName.Contains("TriggerLeave", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only scripts flagged HitByAnyAttacker whose name contains OnHit let a hit from a non-player
    /// count for this alias.
    /// </summary>
    private bool AliasAcceptsNpcHit(uint aliasId) => plan.AliasScriptsFor(aliasId)
        .Any(s => s.HitByAnyAttacker && s.Name?.Contains("OnHit", StringComparison.OrdinalIgnoreCase) == true);

    private bool AliasHasScriptForKind(uint aliasId, string kind) =>
        AliasScriptEventNames.TryGetValue(kind, out var patterns)
        && plan.AliasScriptsFor(aliasId).Any(s => ScriptNameMatchesKind(kind, patterns, s.Name));

    /// <summary>
    /// Non-death kinds always pass. With UseOnDyingInstead defaulting to false, an unflagged script
    /// matches only "death" and a flagged one only "dying", so each death-timed script answers
    /// exactly one of the two events.
    /// </summary>
    private static bool MatchesDeathTiming(QuestAliasScript script, string kind) =>
        kind is not ("death" or "dying") || script.BoolValue("UseOnDyingInstead", false) == (kind == "dying");

    private void ShowAliasScriptMessage(QuestAliasScript script, uint causerEntityId)
    {
        // A MessageToShow of 0 means there is no message.
        if (script.MessageToShow == 0) return;
        // The causer's session is preferred; if the causer is not an actor with a session, the
        // owner's session is used, and with neither nothing is shown.
        var session = (ResolveEntity(causerEntityId) as Actor)?.Session ?? OwnerActor?.Session;
        if (session is null) return;
        world.ShowHUDMessage(session, script.MessageToShow);
    }

    /// <summary>Checks the alias script's causer filter against the causer
    /// entity. Returns true when the causer is unknown, when the filter names
    /// no causer types, or when <paramref name="causerEntityId"/> matches one
    /// of the named aliases, factions, or base forms.</summary>
    private bool CauserSatisfiesAliasScript(QuestAliasScript script, uint causerEntityId)
    {
        if (causerEntityId == 0) return true;

        // A player requirement is decided on its own: when it is set, the alias, faction and form
        // lists below are never consulted. A session-bound actor counts as a player.
        if (script.RequiresPlayerCauser)
        {
            if (ResolveEntity(causerEntityId) is not Actor player || !player.IsSessionBound)
            {
                Logging.Write(LogLevel.Quest, "StoryTeller: {0} alias script {1} wants a player causer ({2}={3}); 0x{4:X8} is not one",
                    QuestIndex, script.Name, "PlayerCauserType", script.PlayerCauserType, causerEntityId);
                return false;
            }

            return true;
        }

        if (!script.HasCauserFilter) return true;

        // Negative alias ids are skipped. The causer matches when it is the alias's current fill.
        foreach (var aliasId in script.CauserAliases)
            if (aliasId >= 0 && aliases.TryGetValue((uint)aliasId, out var namedAlias)
                && namedAlias.EntityId == causerEntityId)
                return true;

        if (ResolveEntity(causerEntityId) is Actor causer)
        {
            // A null faction list on the causer gives no match.
            foreach (var faction in script.CauserFactions)
                if (causer.Factions?.Any(f => f.FormID == faction) == true) return true;
            // A base form matches either the actor's reference form or its originalFormID.
            foreach (var baseForm in script.CauserForms)
                if (causer.ReferenceFormID == baseForm || causer.originalFormID == baseForm) return true;
        }

        Logging.Write(LogLevel.Quest, "StoryTeller: {0} alias script {1} names {2} causer alias(es)/{3} faction(s); 0x{4:X8} matches none",
            QuestIndex, script.Name, script.CauserAliases.Count, script.CauserFactions.Count, causerEntityId);
        return false;
    }

    /// <summary>
    /// Walks this alias's scripts in plan order and sets the stage of the first script passing
    /// every filter, so at most one stage is set per call. TryApplyGiveItemScript comes last
    /// because it removes or adds items, and must run only when everything else already passed.
    /// </summary>
    private bool TryAdvanceStageForAliasScript(uint aliasId, string kind, uint causerEntityId = 0)
    {
        if (!AliasScriptEventNames.TryGetValue(kind, out var patterns)) return false;
        foreach (var script in plan.AliasScriptsFor(aliasId))
        {
            // GiveItem scripts are exempt from the done-stage skip below, so they can match again
            // after their stage has been set.
            var isGiveItemScript = script.Name?.Contains(
                "GiveItem",
                StringComparison.OrdinalIgnoreCase) == true;
            if (script.StageToSet == 0) continue;
            if (stagesDone.Contains(script.StageToSet) && !isGiveItemScript) continue;
            if (!ScriptNameMatchesKind(kind, patterns, script.Name)) continue;
            // For example, with TurnOffStage 50, the script is disabled once CurrentStage is 60 or
            // once stage 50 is in the done set.
            if (script.TurnOffStage != 0 && (CurrentStage >= script.TurnOffStage || stagesDone.Contains(script.TurnOffStage))) continue;
            // A prerequisite is met by either reaching the stage or having done it. For example,
            // PreReqStage 20 with CurrentStage 10 still passes if stage 20 is in stagesDone.
            if (script.PreReqStage != 0 && CurrentStage < script.PreReqStage && !stagesDone.Contains(script.PreReqStage)) continue;
            if (!MatchesDeathTiming(script, kind)) continue;
            // For hits, a script without HitByAnyAttacker needs a known causer to be a
            // session-bound actor; an unknown causer (0) passes this check.
            if (kind == "hit" && causerEntityId != 0 && !script.HitByAnyAttacker
                && ResolveEntity(causerEntityId) is not Actor { IsSessionBound: true }) continue;
            if (!CauserSatisfiesAliasScript(script, causerEntityId)) continue;
            // A false result here, from missing items or a wrong actor value, moves on to the next
            // script instead of ending the search.
            if (!TryApplyGiveItemScript(script)) continue;
            Logging.Write(
                LogLevel.Quest,
                "StoryTeller: {0} alias 0x{1:X} {2} matched alias script {3} — setting authored stage {4}",
                QuestIndex, aliasId, kind, script.Name, script.StageToSet);
            ShowAliasScriptMessage(script, causerEntityId);
            SetStage(script.StageToSet, true);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Handles scripts by name: ActivateRemoveItems is checked first, so a name containing both
    /// strings is treated as a removal. Any other name returns true, meaning no item condition
    /// applies.
    /// </summary>
    private bool TryApplyGiveItemScript(QuestAliasScript script)
    {
        if (script.Name?.Contains("ActivateRemoveItems", StringComparison.OrdinalIgnoreCase) == true)
        {
            if (OwnerActor is null) return false;
            if (script.ObjectProperties.TryGetValue("ItemToRemove", out var itemToRemove) && itemToRemove != 0)
            {
                // At least one of the item must be carried; otherwise the optional
                // insufficient-items message is shown and the script fails.
                if ((OwnerActor.Inventory?.GetItem(itemToRemove)?.Count ?? 0) == 0)
                {
                    if (script.ObjectProperties.TryGetValue("MessageInsufficientItems", out var message) && OwnerActor.Session is not null)
                        world.ShowHUDMessage(OwnerActor.Session, message);
                    return false;
                }
                // Exactly one item is removed, and only after the count check passed.
                world.Inventories.RemoveSome(OwnerActor.EntityId, itemToRemove, 1, true);
            }
            if (script.ObjectProperties.TryGetValue("ActorValueToSet", out var actorValue) && actorValue != 0)
                OwnerActor.SetActorValue(actorValue, 1f, true, 0f, 0f, 0f, 1);
            return true;
        }

        if (script.Name?.Contains("GiveItem", StringComparison.OrdinalIgnoreCase) != true) return true;
        if (OwnerActor is null) return false;
        if (script.ObjectProperties.TryGetValue("RequiredActorValue", out var requiredActorValue) && requiredActorValue != 0)
        {
            OwnerActor.TryGetDisplayValue(requiredActorValue, out var currentValue);
            // The display value is rounded before comparing to RequiredActorValueValue, which
            // defaults to 0. Math.Round uses banker's rounding, so 2.6 gives 3 and 2.5 gives 2.
            if ((int)Math.Round(currentValue) != script.IntValue("RequiredActorValueValue", 0)) return false;
        }
        if (script.ObjectProperties.TryGetValue("ItemToGive", out var itemToGive) && itemToGive != 0)
            world.Inventories.AddItem(OwnerActor.EntityId, itemToGive, Math.Max(1, script.IntValue("iItemCountToGive", 1)), -2, true,
                ItemTransferReason.Quest, false, false, null, false, script.BoolValue("ShowItemAddMessage", true), false, false, false, false);
        return true;
    }

    /// <summary>
    /// Queues the SceneToPlay of every script whose name does not start with Default. Intercom
    /// scripts additionally play a topic line through the alias named by the LouIntercom property.
    /// </summary>
    private void TryPlayAliasScriptScene(uint aliasId)
    {
        foreach (var script in plan.AliasScriptsFor(aliasId))
        {
            if (script.Name?.StartsWith("Default", StringComparison.OrdinalIgnoreCase) == true) continue;
            if (script.ObjectProperties.TryGetValue("SceneToPlay", out var scene) && scene != 0)
                TryQueueAuthoredScene(scene, 0, null);
            if (script.Name?.Contains("IntercomTrigger", StringComparison.OrdinalIgnoreCase) == true
                && script.AliasProperties.TryGetValue("LouIntercom", out var intercomAlias))
            {
                // This takes the first object property whose key contains Topic. With none, the
                // default pair has Value 0, so the check below skips it.
                var topic = script.ObjectProperties.FirstOrDefault(p => p.Key.Contains("Topic", StringComparison.OrdinalIgnoreCase));
                // playedScenes.Add fails for a topic already recorded, so each topic plays once;
                // it is removed again when playback fails, so a later call can retry.
                if (topic.Value > 0 && OwnerActor is not null && playedScenes.Add(topic.Value))
                {
                    // The alias is filled first so GetAliasEntityId has an entity to pass as the
                    // speaker.
                    TryFillAliasFromPlan((uint)intercomAlias);
                    if (!world.DialogueManager.TryPlayTopicLine(OwnerActor, topic.Value, GetAliasEntityId((uint)intercomAlias)))
                        playedScenes.Remove(topic.Value);
                }
            }
        }
    }

    /// <summary>
    /// Every DoorPortal script with a destination alias is processed, not just the first. A
    /// traveller that is not a session-bound actor is replaced by the owner. The teleport happens
    /// only when the destination is in the same location as the traveller.
    /// </summary>
    private void TryUseAliasPortal(uint aliasId, uint actorEntityId)
    {
        foreach (var script in plan.AliasScriptsFor(aliasId))
        {
            if (script.Name?.Contains("DoorPortal", StringComparison.OrdinalIgnoreCase) != true
                || !script.AliasProperties.TryGetValue("Alias_Destination", out var destinationAlias)) continue;
            var traveller = ResolveEntity(actorEntityId) as Actor;
            if (traveller is null || !traveller.IsSessionBound) traveller = OwnerActor;
            TryFillAliasFromPlan((uint)destinationAlias);
            var destination = ResolveEntity(GetAliasEntityId((uint)destinationAlias));
            if (traveller is not null && destination is not null && destination.LocationId == traveller.LocationId)
                world.Teleport(traveller, destination.Position, true);
        }
    }

    private bool TryAdvanceCollectionDeathCounter(uint aliasId)
    {
        if (!plan.IsCollectionAlias(aliasId)) return false;
        // The remaining stage comes from the first CounterAliasCol script with a nonzero
        // RemainingStage.
        ushort remainingStage = plan.AliasScriptsFor(aliasId)
            .Where(script => script.Name?.Contains("CounterAliasCol", StringComparison.OrdinalIgnoreCase) == true)
            .Select(script => script.RemainingStage)
            .FirstOrDefault(stage => stage != 0);
        if (remainingStage == 0 || remainingStage <= CurrentStage || stagesDone.Contains(remainingStage)) return false;
        var members = LocationCollectionReferences(aliasId);
        if (members.Count == 0) return false;
        var actors = members.Select(ResolveEntity).OfType<Actor>().ToList();
        // Every collection reference must resolve to an actor, and all must be dead or deleted.
        // For example, three references with only two resolving actors give a count mismatch and
        // no stage change.
        if (actors.Count != members.Count || actors.Any(actor => !actor.IsDead && !actor.Deleted)) return false;
        Logging.Write(LogLevel.Quest, "StoryTeller: {0} collection alias 0x{1:X} has no surviving members; setting authored remaining stage {2}",
            QuestIndex, aliasId, remainingStage);
        SetStage(remainingStage, true);
        return true;
    }

    /// <summary>
    /// Completes every linked objective not yet completed, then sets the linked stage. Returns true
    /// only when a stage was set, so completing objectives alone returns false.
    /// </summary>
    private bool TryAdvanceStageForAliasLink(uint aliasId, string kind)
    {
        foreach (var link in plan.LinkGraph.Outgoing("Alias", aliasId.ToString(), new[] { kind, "Completes" }))
        {
            // Link target ids are strings; a non-numeric objective id fails the parse and is
            // skipped.
            if (link.To is not null && string.Equals(link.To.Type, "Objective", StringComparison.OrdinalIgnoreCase)
                && short.TryParse(link.To.Id, out var objective)
                && !(objectiveStates.TryGetValue(objective, out var state) && state.HasFlag(QuestObjectiveState.Completed)))
            {
                Logging.Write(LogLevel.Quest, "StoryTeller: {0} alias 0x{1:X} {2} matched authored link — completing objective {3}",
                    QuestIndex, aliasId, kind, objective);
                CompleteObjective(objective);
            }
        }
        var nextStage = plan.LinkedStageAfterAlias(aliasId, new[] { kind, "CompletedBy", "CompletesTo", "NextStage", "Linked" });
        // Links only move the quest forward; a linked stage at or before CurrentStage is ignored.
        if (nextStage is null || nextStage.Value <= CurrentStage) return false;
        Logging.Write(LogLevel.Quest, "StoryTeller: {0} alias 0x{1:X} {2} matched authored link — setting stage {3}",
            QuestIndex, aliasId, kind, nextStage.Value);
        SetStage(nextStage.Value, true);
        return true;
    }

    private bool TryAdvanceStageForAliasEvent(uint aliasId, string kind, IReadOnlyCollection<short> satisfied)
    {
        // Returns false when the event satisfied no objectives.
        if (satisfied is null || satisfied.Count == 0) return false;
        var nextStage = LinkedStageForAliasEvent(aliasId, kind, satisfied)
            ?? (kind == "bounds" ? NextStageMentioning("trigger", "bounds", "arrival", "arrived", "enter", "entered") : null);
        if (nextStage is null || nextStage.Value <= CurrentStage) return false;
        Logging.Write(LogLevel.Quest, "StoryTeller: {0} alias 0x{1:X} {2} satisfied objective(s) [{3}] with no StageToSet; advancing to authored event stage {4}",
            QuestIndex, aliasId, kind, string.Join(",", satisfied), nextStage.Value);
        SetStage(nextStage.Value, true);
        return true;
    }

    /// <summary>
    /// An alias link is tried first, then each satisfied objective in order. The first linked stage
    /// later than CurrentStage is returned, and null is returned if there is none.
    /// </summary>
    private ushort? LinkedStageForAliasEvent(uint aliasId, string kind, IReadOnlyCollection<short> satisfied)
    {
        string[] linkKinds = [kind, "CompletedBy", "CompletesTo", "NextStage", "Linked"];
        var aliasStage = plan.LinkedStageAfterAlias(aliasId, linkKinds);
        if (aliasStage is not null && aliasStage.Value > CurrentStage) return aliasStage;
        foreach (var objective in satisfied ?? Array.Empty<short>())
        {
            var objectiveStage = plan.LinkedStageAfterObjective(objective, linkKinds);
            if (objectiveStage is not null && objectiveStage.Value > CurrentStage) return objectiveStage;
        }
        return null;
    }

    /// <summary>
    /// Only the owning player's equips count. The handlers are tried in order: native script,
    /// equipped alias item, ItemEquipped alias scripts, then VMAD bindings. The first one that
    /// advances returns true.
    /// </summary>
    public bool NotifyItemEquipped(Actor actor, uint itemFormId)
    {
        if (!Active || actor is null || actor.EntityId != OwningPlayer) return false;
        if (questScript?.HandleStoryItemEquipped(actor, itemFormId) == true) return true;
        if (TryAdvanceStageForEquippedAliasItem(itemFormId)) return true;
        foreach (var aliasId in plan.AliasIdsWithScripts)
        foreach (var script in plan.AliasScriptsFor(aliasId))
        {
            if (script.Name?.Contains("ItemEquipped", StringComparison.OrdinalIgnoreCase) != true) continue;
            if (!script.ObjectProperties.TryGetValue("ItemToCheck", out var item) || item != itemFormId) continue;
            int stageToSet = script.IntValue("iStageToSet");
            int prereq = script.IntValue("iPrereqStage");
            // A stage of 0 or less, or one already done, skips the script. A prerequisite is met
            // by reaching it or having done it, as for StageToSet scripts.
            if (stageToSet <= 0 || stagesDone.Contains((ushort)stageToSet)
                || prereq > 0 && CurrentStage < prereq && !stagesDone.Contains((ushort)prereq)) continue;
            SetStage((ushort)stageToSet, true);
            return true;
        }

        // Fall back to VMAD form bindings that name the equipped item.
        var bindings = plan.FormBindingsWhere(_ => true)
            .Where(binding => binding.FormId == itemFormId)
            .ToList();
        if (bindings.Count == 0)
        {
            Logging.Write(LogLevel.Quest, "StoryTeller: {0} ignored equipped item 0x{1:X8} at stage {2}; no VMAD form binding matched",
                QuestIndex, itemFormId, CurrentStage);
            return false;
        }

        // The first displayed objective with an equip-type link to a stage beyond the current one
        // wins. Otherwise stage text is searched from specific equip wording down to general
        // clothing words.
        ushort? activeNext = ActiveDisplayedObjectives()
            .Select(objective => plan.LinkedStageAfterObjective(objective, "Equip", "Equipped", "CompletesTo", "NextStage", "Linked"))
            .FirstOrDefault(stage => stage is not null && stage > CurrentStage);
        var nextStage = activeNext
            ?? NextStageMentioning("onequip", "on equip")
            ?? NextStageMentioning("equipped", "wearing")
            ?? NextStageMentioning("uniform", "outfit", "clothes", "wear", "equip");
        if (nextStage is null || nextStage <= CurrentStage)
        {
            Logging.Write(LogLevel.Quest, "StoryTeller: {0} matched equipped item 0x{1:X8} ({2}) at stage {3}, but found no later authored equip/clothing stage",
                QuestIndex, itemFormId, string.Join(", ", bindings.Select(b => b.Name)), CurrentStage);
            return false;
        }

        // All displayed objectives are completed before the stage is set, not only those linked to
        // the item.
        var completedObjectives = ActiveDisplayedObjectives();
        if (completedObjectives.Count > 0) CompleteObjectives(completedObjectives);
        Logging.Write(LogLevel.Quest, "StoryTeller: {0} equipped quest item 0x{1:X8} ({2}); completed active objective(s) [{3}] and advancing to authored equip/clothing stage {4}",
            QuestIndex, itemFormId, string.Join(", ", bindings.Select(b => b.Name)), string.Join(',', completedObjectives), nextStage);
        SetStage(nextStage.Value, true);
        return true;
    }

    /// <summary>Creates, at most once, a world item for a reference alias at
    /// the marker held by another alias.</summary>
    internal uint SpawnAliasWorldItemAt(uint aliasId, uint markerAliasId)
    {
        // An existing fill is returned unless it is 0 or uint.MaxValue, which mean unfilled.
        if (aliases.TryGetValue(aliasId, out var existing) && existing.EntityId is not 0 and not uint.MaxValue)
            return existing.EntityId;
        // Returns 0 when the alias has no nonzero CreateObject form or the marker alias can't be
        // filled.
        if (plan.RefAliasDef(aliasId)?.CreateObject is not uint baseForm || baseForm == 0
            || !TryFillAliasFromPlan(markerAliasId)) return 0;
        return CreateAliasItemAt(aliasId, baseForm, GetAliasEntityId(markerAliasId));
    }

    /// <summary>
    /// Returns the new alias entity id, or 0 when the marker has no position, no reference record,
    /// or creation fails.
    /// </summary>
    internal uint CreateAliasItemAt(uint aliasId, uint baseForm, uint marker)
    {
        if (baseForm == 0 || marker == 0 || marker == uint.MaxValue) return 0;
        if (ResolvePosition(marker) is not { } position
            || world.ESM?.GetRawForm(marker) is not TESObjectREFR markerForm) return 0;
        // The marker record's parent is looked up as a cell. An interior cell becomes the
        // location; an exterior cell, a missing cell or a 0 parent all fall back to Appalachia.
        var cellFormId = markerForm.SourceNode.ParentObjectFormId;
        var cell = cellFormId == 0 ? null : world.DataService.Get<CELL>(cellFormId);
        uint locationId = cell is not null && cell.Flags.HasFlag(CellFlags.Interior)
            ? cellFormId : WorldStateService.Appalachia;
        return TryCreateAliasWorldItem(aliasId, baseForm, position, locationId) ? GetAliasEntityId(aliasId) : 0;
    }

    /// <summary>Lets the quest's native script react to an item the owning
    /// player unequipped.</summary>
    public bool NotifyItemUnequipped(Actor actor, uint itemFormId)
    {
        if (!Active || actor is null || actor.EntityId != OwningPlayer) return false;
        return questScript?.HandleStoryItemUnequipped(actor, itemFormId) ?? false;
    }

    /// <summary>
    /// Unlike the equip notifications, deaths of any actor count, not only those of the owner.
    /// </summary>
    public bool NotifyActorDeath(Actor actor, Actor? attacker)
    {
        if (!Active || actor is null) return false;
        if (questScript?.HandleStoryActorDeath(actor, attacker) == true) return true;

        // Kill manager filter fields: VictimKeyword, VictimRace, or
        // VictimCollectionAlias; no filter = match.
        return TryAdvanceKillManager(actor);
    }

    /// <summary>
    /// Each rule is counted on its own, so one death can advance several rules. Returns true when
    /// any rule counted the kill, even if none completed.
    /// </summary>
    private bool TryAdvanceKillManager(Actor victim)
    {
        if (plan.KillManagerRules.Count == 0) return false;
        bool matched = false;
        foreach (var rule in plan.KillManagerRules)
        {
            if (completedKillManagerRules.Contains(rule)
                || !KillManagerRuleMatches(rule, victim)) continue;

            // Rules with an objective and without TrackKillsImmediately count only while that
            // objective is displayed and not completed; kills outside that window are not counted.
            if (rule.Objective > 0 && !rule.TrackKillsImmediately
                && !(objectiveStates.TryGetValue(rule.Objective, out var objectiveState)
                    && objectiveState.HasFlag(QuestObjectiveState.Displayed)
                    && !objectiveState.HasFlag(QuestObjectiveState.Completed))) continue;

            // For example, with RequiredVictims 5, the fourth kill shows 4/5 and continues, while
            // the fifth shows 5/5 and completes the rule.
            int killManagerCount = killManagerCounts.TryGetValue(rule, out var previous) ? previous + 1 : 1;
            killManagerCounts[rule] = killManagerCount;
            matched = true;
            if (rule.Objective > 0)
                EmitObjectiveProgress(rule.Objective, killManagerCount, rule.RequiredVictims);

            if (killManagerCount < rule.RequiredVictims) continue;
            // A completed rule is skipped for all later deaths.
            completedKillManagerRules.Add(rule);
            if (rule.Objective > 0)
                SetObjective(rule.Objective, QuestObjectiveState.Displayed | QuestObjectiveState.Completed, QuestObjectiveInstanceEvent.Completed);
            // The stage is set only while the quest is still active and not already at that stage.
            if (Active && rule.CompletionStage != 0 && CurrentStage != rule.CompletionStage)
                SetStage(rule.CompletionStage, true);
        }
        return matched;
    }

    private bool KillManagerRuleMatches(QuestKillManagerRule rule, Actor victim)
    {
        // The keyword is checked as "0x" followed by eight uppercase hex digits.
        if (rule.VictimKeyword != 0 && !victim.HasKeyword($"0x{rule.VictimKeyword:X8}")) return false;
        if (rule.VictimRace != 0 && world.DataService.GetRACEForm((uint)victim.Race) != rule.VictimRace) return false;
        // A negative collection alias means no collection filter.
        if (rule.VictimCollectionAlias >= 0)
        {
            var aliasId = (uint)rule.VictimCollectionAlias;
            // Dynamically spawned members are tracked apart from the
            // authored collection.
            if (!CollectionAliasMatches(aliasId, victim.EntityId)
                && !(collectionExtraActors.TryGetValue(aliasId, out var extra)
                    && (extra.Contains(victim.EntityId) || extra.Contains(victim.originalFormID)))) return false;
        }
        return true;
    }

    public bool NotifyThrownItem(Actor actor, uint itemFormId)
    {
        if (!Active || actor is null || actor.EntityId != OwningPlayer) return false;
        return questScript?.HandleStoryThrownItem(actor, itemFormId) ?? false;
    }
}
