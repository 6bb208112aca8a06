/*
 * Handles a player equipping a quest item in two steps. It schedules a faction refresh half a
 * second later, then fires a story-manager script event right away. The event keyword is found by
 * following this script's MoMMaster property to a quest, then that quest's MoMItemManager property
 * to another quest and its start keyword, with a constant as fallback. RefreshMistressFaction,
 * which is public and static, adds or removes the actor's faction membership depending on whether
 * any equipped item carries the veil keyword. Both forms come from a fixed quest's script
 * properties, with constant fallbacks.
 */
using System;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Vmad = Server76.Logic.ESM.SubSignatures.VMAD;

namespace Server76.Logic.Papyrus.Scripts;

public class MoMEquippableQuestItemScript : ScriptBase
{
    /// <summary>
    /// Fallback form IDs used when the lookups below find nothing. MoMItemManagerQuest is the quest
    /// whose script properties ResolveMistressProperty reads.
    /// </summary>
    private const uint MoMItemManagerKeyword = 0x004E60E0;
    private const uint MoMItemManagerQuest = 0x004E6051;
    private const uint VeilItemKeywordFallback = 0x00186E25;
    private const uint MistressFactionFallback = 0x0018B2E0;

    public override void Init()
    {
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        var actor = session?.ActiveActor;

        // Null sessions, null actors and AI actors are skipped, so only player actors trigger the
        // refresh or the event.
        if (actor is not null && !actor.IsAI)
        {
            // The faction refresh waits 0.5 seconds on a timer, while the story event below fires
            // immediately in this call.
            worldStateService.TimerService.CreateTimer(0.5, _ => RefreshMistressFaction(worldStateService, actor));

            var keyword = ResolveItemManagerKeyword();
            Logging.Write(LogLevel.Debug, "MoMEquippableQuestItemScript: {0} equipped a MoM quest item — firing SCPT event keyword {1}",
                TypeHelpers.ToHex(actor.EntityId), "0x" + keyword.ToString("X8"));
            worldStateService.StoryManager.InvokeScriptEvent(new StoryManagerEventData { actor = actor, keywordID = keyword }, keyword);
        }
    }

    public static void RefreshMistressFaction(WorldStateService world, Actor actor)
    {
        // Null inputs and AI actors are ignored, the same player-only rule Run applies.
        if (world is null || actor is null || actor.IsAI)
            return;

        var veilKeyword = ResolveMistressProperty(world, "MoMVeilItemKeyword", VeilItemKeywordFallback);
        var faction = ResolveMistressProperty(world, "MoMMistressOfMysteryFaction", MistressFactionFallback);

        var carriesVeilItem = false;
        foreach (var item in actor.Inventory?.GetAllItems() ?? Enumerable.Empty<InventoryItemNetworkData>())
        {
            // An item counts only if it is equipped, has a nonzero count and its raw keywords
            // include the veil keyword. The first match ends the scan.
            if (!item.IsEquipped || item.Count == 0 || !world.DataService.GetRawKeywords(item.ItemFormID).Contains(veilKeyword))
                continue;

            carriesVeilItem = true;
            break;
        }

        // Membership is matched on faction form ID alone; rank is ignored. Joining adds one entry
        // at rank 0, and leaving removes every entry with that form ID, duplicates included.
        var isMember = actor.Factions.Exists(entry => entry.FormID == faction);
        if (carriesVeilItem && !isMember)
            actor.Factions.Add(new Faction { FormID = faction, Rank = 0 });
        else if (!carriesVeilItem && isMember)
            actor.Factions.RemoveAll(entry => entry.FormID == faction);

        // Logs only when membership changed, that is, when carrying the veil item and prior
        // membership disagree.
        if (carriesVeilItem != isMember)
            Logging.Write(LogLevel.Debug, "MoM veil: {0} {1} MoMMistressOfMysteryFaction", TypeHelpers.ToHex(actor.EntityId), carriesVeilItem ? "joined" : "left");
    }

    public override void Run(TesObject tesObject)
    {
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        // Actor calls are forwarded to the session overload, so an actor without a session does
        // nothing.
        if (actor?.Session is not null)
            Run(actor.Session, tesObject);
    }

    private uint ResolveItemManagerKeyword()
    {
        // Scans every script entry named MoMEquippableQuestItemScript (name matched
        // case-insensitively, property name case-sensitively). If several set a nonzero MoMMaster,
        // the last one wins.
        uint masterReference = 0;
        foreach (var script in ESMData?.Scripts ?? [])
        {
            if (!string.Equals(script.Scriptname, "MoMEquippableQuestItemScript", StringComparison.OrdinalIgnoreCase))
                continue;

            foreach (var property in script.Properties)
            {
                if (property.Propertyname == "MoMMaster" && property.Data?.ObjectData?.FormID is { } objectForm && objectForm != 0)
                    masterReference = property.Data.ObjectData.FormID;
            }
        }

        // A zero master skips the quest lookup, and the method falls through to the constant
        // keyword.
        var registration = masterReference is not 0 ? worldStateService.DataService.Get<QUST>(masterReference) : null;
        if (registration?.Virtualmachineadapter?.Scripts is { } scripts)
        {
            foreach (var script in scripts)
            {
                foreach (var property in script.Properties)
                {
                    if (property.Propertyname != "MoMItemManager"
                        || property.Data?.ObjectData?.FormID is not { } itemManagerObject
                        || itemManagerObject is 0)
                        continue;

                    // Returns the start keyword of the first MoMItemManager quest that has a
                    // nonzero one. Quests without one are skipped and the search continues.
                    if (worldStateService.DataService.Get<QUST>(itemManagerObject)?.QSSK_StartKeyword is { } keyword and not 0)
                        return keyword;
                }
            }
        }

        return MoMItemManagerKeyword;
    }

    private static uint ResolveMistressProperty(WorldStateService world, string name, uint fallback)
    {
        // Reads the fixed MoMItemManagerQuest record, not this instance's data, so the method can
        // be static. The first nonzero property with the given name across that quest's scripts
        // wins.
        var scripts = world.DataService.Get<QUST>(MoMItemManagerQuest)?.Virtualmachineadapter?.Scripts;
        if (scripts is not null)
        {
            foreach (var script in scripts)
            {
                foreach (var property in script.Properties)
                {
                    if (property.Propertyname == name && property.Data?.ObjectData?.FormID is { } objectForm && objectForm != 0)
                        return property.Data.ObjectData.FormID;
                }
            }
        }

        return fallback;
    }

    public override void Dispose()
    {
    }

    public MoMEquippableQuestItemScript(Vmad esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
