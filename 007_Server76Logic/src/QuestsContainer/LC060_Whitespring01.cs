/*
 * Runs a quest that counts golfer kills by the owning player. On start it restores the kill count
 * from an owner actor value, subscribes to actor add and remove events, and gathers living AI
 * actors that qualify as golfers into a set that feeds map targets. A death is counted only when
 * the owning player is the attacker and the victim is tracked or qualifies on the spot. Each
 * counted kill writes progress to the actor value, text variables, global and HUD, and reaching
 * the required count completes the shown objective and sets a bound stage. Subscriptions are
 * dropped once, on finishing or disposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class LC060_Whitespring01 : StoryTellerQuestBase
{
    /// <summary>
    /// Entity ids of golfers seen alive. Ids leave the set only through a counted kill or a removal
    /// event, so readers still filter out dead actors.
    /// </summary>
    private readonly HashSet<uint> livingGolfers = [];
    private int kills;
    /// <summary>
    /// Lets both OnStoryFinishing and Dispose call Unsubscribe without removing the handlers twice.
    /// </summary>
    private bool subscribed;

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.LC060_Whitespring01_00FEF3;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        // The stored value is truncated and capped. For example, 7.9 becomes 7, which drops to 5
        // if only 5 kills are required, and a negative value becomes 0.
        kills = Math.Clamp((int)ActorValue(Story.BoundForm("WS01status")), 0, RequiredKills());
        Story.World.ActorManager.ActorAdded += OnActorAdded;
        Story.World.ActorManager.ActorRemoved += OnActorRemoved;
        subscribed = true;
        // The handlers are attached before this scan, so an actor added meanwhile may be seen
        // twice, and the HashSet keeps just one entry.
        foreach (Actor actor in Story.World.ActorManager.GetAIActors())
            TrackGolfer(actor);
        UpdateProgress(false);
        Logging.Write(LogLevel.ZeLogo, "LC060_Whitespring01: tracking {0} living ghoul golfer(s) for player 0x{1:X8}; progress {2}/{3}.",
            livingGolfers.Count, Story.OwningPlayer, kills, RequiredKills());
    }

    internal override IEnumerable<uint> AdditionalStoryTargetReferences(short objective)
    {
        // Only the objective being shown gets extra targets. Any other objective, or a shown
        // objective of 0, gets an empty list.
        if (objective != ObjectiveToDisplay())
            return [];
        return livingGolfers
            .Where(id => Story.World.ActorManager.GetActor(id)?.IsDead == false)
            .ToArray();
    }

    internal override bool HandleStoryActorDeath(Actor actor, Actor attacker)
    {
        // A null attacker gives a null id and fails the first test. The IsGolfer fallback lets a
        // golfer that was never tracked still count.
        if (attacker?.EntityId != Story.OwningPlayer || (!livingGolfers.Contains(actor.EntityId) && !IsGolfer(actor)))
            return false;
        livingGolfers.Remove(actor.EntityId);
        // The cap keeps the count, the actor value and the text variables from going past the
        // required number.
        kills = Math.Min(RequiredKills(), kills + 1);
        UpdateProgress(true);
        Logging.Write(LogLevel.ZeLogo, "LC060_Whitespring01: player 0x{0:X8} killed golfer 0x{1:X8}; progress {2}/{3}.",
            Story.OwningPlayer, actor.EntityId, kills, RequiredKills());
        if (kills >= RequiredKills())
        {
            short objective = ObjectiveToDisplay();
            if (objective > 0)
                Story.CompleteObjective(objective);
            // Stages outside 1..65535 are ignored, so the ushort cast cannot wrap.
            int stage = Story.BoundInt("StageToSet");
            if (stage > 0 && stage <= ushort.MaxValue)
                Story.SetStage((ushort)stage, true);
        }
        return true;
    }

    internal override void OnStoryFinishing(bool failed) => Unsubscribe();

    public override void Dispose()
    {
        Unsubscribe();
        livingGolfers.Clear();
        base.Dispose();
    }

    private void OnActorAdded(Actor actor)
    {
        if (TrackGolfer(actor))
            RefreshTargets();
    }

    private void OnActorRemoved(Actor actor)
    {
        if (actor is not null && livingGolfers.Remove(actor.EntityId))
            RefreshTargets();
    }

    private bool TrackGolfer(Actor actor)
    {
        if (!IsGolfer(actor) || actor.IsDead)
            return false;
        // HashSet.Add returns false for an id already tracked, so OnActorAdded skips a redundant
        // target refresh.
        return livingGolfers.Add(actor.EntityId);
    }

    /// <summary>
    /// The actor must be AI. If a location keyword is bound, the actor's location chain must carry
    /// it. An unbound clothes keyword rejects every actor. The clothes keyword is then looked for
    /// on the actor, on any inventory item, and in the default outfit graph, in that order.
    /// </summary>
    private bool IsGolfer(Actor actor)
    {
        if (actor is not { IsAI: true })
            return false;
        uint locationKeyword = Story.BoundForm("LocationKeyword");
        if (locationKeyword != 0u && !LocationHasKeyword(actor, locationKeyword))
            return false;
        uint clothesKeyword = Story.BoundForm("FeralGhoulGolfClothes");
        if (clothesKeyword == 0u)
            return false;
        // The actor keyword check takes text, for example 0x0012AB34 for the form id 0x12AB34.
        string keyword = "0x" + clothesKeyword.ToString("X8");
        if (actor.HasKeyword(keyword))
            return true;
        if (actor.Inventory?.GetAllItems(true)
            .Any(item => Story.World.DataService.GetRawKeywords(item.ItemFormID).Contains(clothesKeyword)) == true)
            return true;
        uint npc = actor.baseNPCType.GetFormID<FormIndexLists.NPCs>();
        uint outfit = Story.World.DataService.GetNPCBaseData(npc)?.DefaultOutfitID ?? 0u;
        return FormGraphHasKeyword(outfit, clothesKeyword, []);
    }

    /// <summary>
    /// Searches depth first through outfit items and leveled list entries. The visited set stops
    /// cycles and repeat visits, and a form id of 0 ends a branch.
    /// </summary>
    private bool FormGraphHasKeyword(uint formId, uint keyword, HashSet<uint> visited)
    {
        if (formId == 0u || !visited.Add(formId))
            return false;
        if (Story.World.DataService.GetRawKeywords(formId).Contains(keyword))
            return true;
        if (Story.World.DataService.Get<OTFT>(formId)?.Items?.Any(item => FormGraphHasKeyword(item, keyword, visited)) == true)
            return true;
        return Story.World.DataService.Get<LVLI>(formId)?.Leveleditemlistentries?.Any(entry =>
        {
            // An entry with a zero Reference falls back to its base data reference.
            uint child = entry.Reference == 0u ? entry.Basedata?.Reference ?? 0u : entry.Reference;
            return FormGraphHasKeyword(child, keyword, visited);
        }) == true;
    }

    private bool LocationHasKeyword(Actor actor, uint keyword)
    {
        // In Appalachia the location comes from the exterior cell at the actor's grid. Elsewhere
        // the actor's location id is resolved to a cell.
        uint locationFormId = actor.LocationId == WorldStateService.Appalachia
            ? Story.World.ESM?.GetExteriorCellAtGrid(actor.CurrentCell.X, actor.CurrentCell.Y)?.Location ?? 0u
            : Story.World.DataService.Get<CELL>(Story.World.WorldSim.ResolveLocation(actor.LocationId))?.Location ?? 0u;
        // Walks up parent locations for at most 16 levels, so a looping or very deep chain still
        // ends.
        for (int depth = 0; locationFormId != 0u && depth < 16; depth++)
        {
            LCTN? location = Story.World.DataService.Get<LCTN>(locationFormId);
            if (location?.Keywordslist?.Keywords?.Contains(keyword) == true)
                return true;
            locationFormId = location?.Parentlocation ?? 0u;
        }
        return false;
    }

    private int RequiredKills()
    {
        uint maxGlobal = Story.BoundForm("WS01MaxKills");
        // MathF.Round rounds halves to even: 4.6 gives 5 and 2.5 gives 2. A missing global gives
        // 1, and 0 or a negative value is raised to 1.
        return Math.Max(1, (int)MathF.Round(Story.World.DataService.Get<GLOB>(maxGlobal)?.Fltv ?? 1f));
    }

    private short ObjectiveToDisplay()
    {
        int objective = Story.BoundInt("ObjectiveToDisplay");
        // A value outside 1..32767 yields 0, which callers treat as no objective to show.
        return objective is > 0 and <= short.MaxValue ? (short)objective : (short)0;
    }

    private void RefreshTargets()
    {
        short objective = ObjectiveToDisplay();
        if (objective > 0)
            Story.RefreshObjectiveTargets(objective);
    }

    private void UpdateProgress(bool refreshTargets)
    {
        uint counter = Story.BoundForm("WS01status");
        if (counter != 0u && Story.OwnerActor is not null)
            Story.OwnerActor.SetActorValue(counter, kills, kills > 0, 0f, 0f, 0f, (short)Math.Clamp(kills, 0, short.MaxValue));
        SetTextVariable("NumberKilled", kills);
        SetTextVariable("KillsNeeded", RequiredKills());
        uint maxGlobal = Story.BoundForm("WS01MaxKills");
        // Writes the required count back into the same global that RequiredKills reads.
        if (maxGlobal != 0u)
            Story.SetGlobal(maxGlobal, RequiredKills());
        Story.RefreshHud();
        if (refreshTargets)
            RefreshTargets();
    }

    private void SetTextVariable(string name, float value)
    {
        // A text variable's slot is its position in QTVR_Variables, matched without regard to
        // case. A name that is not listed is skipped.
        int index = Story.Definition.QTVR_Variables.FindIndex(variable => string.Equals(variable, name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            Story.SetTextVariable((uint)index, value);
    }

    /// <summary>
    /// Converts whichever typed value the owner holds to float: a bool becomes 1 or 0, and a
    /// missing owner or value becomes 0.
    /// </summary>
    private float ActorValue(uint formId) => Story.OwnerActor?.GetActorValue(formId) switch
    {
        FloatActorValue value => value.Value,
        ShortActorValue value => value.Value,
        BoolActorValue value => value.Value ? 1f : 0f,
        _ => 0f
    };

    private void Unsubscribe()
    {
        if (!subscribed)
            return;
        Story.World.ActorManager.ActorAdded -= OnActorAdded;
        Story.World.ActorManager.ActorRemoved -= OnActorRemoved;
        subscribed = false;
    }
}
