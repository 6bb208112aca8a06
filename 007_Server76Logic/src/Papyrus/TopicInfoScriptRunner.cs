/*
 * Runs the dialogue-side effects of the Papyrus scripts attached to a dialogue response record
 * when the player hears it. Run walks the record's attached scripts and dispatches on each
 * script's normalized name to a handler. Each handler reads its settings from the script's
 * properties through the small Prop/PropBool/PropInt/FirstObject/FirstInt lookups, then changes
 * actor values, quest stages, globals, inventory, factions or combat. ApplyQuestStage is public
 * and also serves callers outside this class. It first refreshes nearby actors that track the
 * quest, then hands the stage to the player's StoryTeller, to a live quest object on the player,
 * or to a world-level private quest, in that order.
 */
using System;
using System.Linq;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Papyrus.Source;
using Server76.Logic.World.Classes;
using WorldActor = Server76.Logic.World.Classes.Actor;
using Server76.Logic.Quest.Quests.TouristMawConstruction;

namespace Server76.Logic.Papyrus;

/// <summary>
/// Runs the Papyrus scripts attached to a dialogue topic INFO's VMAD when the player hears it.
/// Each script is recognised by its normalized NAME and reads its properties from the INFO's VMAD.
/// If a property/object resolves to nothing, that effect is skipped and the rest still runs.
/// Scripts that are not handled are logged.
/// </summary>
public static class TopicInfoScriptRunner
{
    public static void Run(WorldStateService world, INFO info, WorldActor speaker, WorldActor player)
    {
        // A null record, a record without a VMAD or an empty script list all end here with no
        // effect and no log.
        var scripts = info?.Virtualmachineadapter?.Scripts;
        if (scripts == null || scripts.Count == 0)
            return;

        foreach (var script in scripts)
        {
            // Scripts with no name cannot be matched, so they are skipped silently rather than
            // logged as unhandled.
            if (string.IsNullOrEmpty(script.Scriptname))
                continue;

            var key = PapyrusSourceRepository.Normalize(script.Scriptname);
            switch (key)
            {
                case "defaulttopicinfosetmultactorvalues":
                    RunSetMultActorValues(info, script, speaker, player);
                    break;
                case "defaulttopicinfosetactorvalue":
                    RunSetActorValue(info, script, speaker, player);
                    break;
                case "defaulttopicinfosetstage":
                    RunSetStage(world, info, script, player);
                    break;
                case "defaulttopicinfosetglobal":
                    RunSetGlobal(world, info, script);
                    break;
                case "defaulttopicinfogiveitemonce":
                // Both names share one handler because RunGiveItemOnce tries several property
                // names, including the one this script uses.
                case "bos01givecertificatetopic":
                    RunGiveItemOnce(world, info, script, player);
                    break;
                case "defaulttopicinfomarkforfaction":
                    RunMarkForFaction(world, info, script, speaker, player);
                    break;
                case "defaulttopicinfotriggercombat":
                    RunTriggerCombat(info, script, speaker, player);
                    break;
                case "lumberjackgivewood":
                    LumberjackGiveWood.TryGive(world, info, script, speaker, player);
                    break;
                default:
                    // A fragment script counts as handled only when RunTopicFragmentHandout finds
                    // both of its object properties and returns true. If either is missing it
                    // returns false and falls through to the "not handled" log below.
                    if (PapyrusSourceRepository.Normalize(script.Scriptname).StartsWith("fragmentstopicinfos", StringComparison.Ordinal) &&
                        RunTopicFragmentHandout(world, info, script, player))
                    {
                        break;
                    }

                    Logging.Write(LogLevel.Papyrus,
                        "TopicInfoScriptRunner: INFO 0x{0:X8} script '{1}' not handled", info.FormID, script.Scriptname);
                    break;
            }
        }
    }

    // DefaultTopicInfoSetMultActorValues: properties ValueData (a list of {TargetValue (an ACTOR VALUE),
    // newValue}), SetOnTarget (the player, default true), SetOnSpeaker (default false). Sets each AV to its value.
    private static void RunSetMultActorValues(INFO info, ScriptStruct script, WorldActor speaker, WorldActor player)
    {
        // ValueData must be an array of structs; if it is absent, no actor value is touched.
        var entries = Prop(script, "ValueData")?.Data?.ScriptArray;
        if (entries == null)
            return;
        // Both flags are read once and apply to every entry. A flag that is present but not
        // Boolean-typed falls back to its default.
        bool setOnSpeaker = PropBool(script, "SetOnSpeaker", false);
        bool setOnTarget = PropBool(script, "SetOnTarget", true);
        foreach (var entry in entries)
        {
            var props = entry.Properties;
            // An entry with no TargetValue yields 0, which ApplyActorValue treats as nothing to
            // set. A missing newValue defaults to 1.
            uint av = props?.FirstOrDefault(p => string.Equals(p.Propertyname, "TargetValue", StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.FormID ?? 0;
            float value = props?.FirstOrDefault(p => string.Equals(p.Propertyname, "newValue", StringComparison.OrdinalIgnoreCase))?.Data?.FloatData ?? 1f;
            ApplyActorValue(info, av, value, setOnSpeaker ? speaker : null, setOnTarget ? player : null);
        }
    }

    // DefaultTopicInfoSetActorValue: the first non-empty object property is the actor value, the first float
    // property its value (default 1), plus SetOnSpeaker/SetOnTarget bools.
    private static void RunSetActorValue(INFO info, ScriptStruct script, WorldActor speaker, WorldActor player)
    {
        // The actor value is chosen by type and position, not by name: the first Object property
        // with a non-zero FormID wins, so property order decides the value.
        uint av = script.Properties?.FirstOrDefault(p => p.Propertytype == VMADType.Object && p.Data?.ObjectData?.FormID is { } id && id != 0)?.Data?.ObjectData?.FormID ?? 0;
        float value = script.Properties?.FirstOrDefault(p => p.Propertytype == VMADType.Float)?.Data?.FloatData ?? 1f;
        bool setOnSpeaker = PropBool(script, "SetOnSpeaker", false);
        bool setOnTarget = PropBool(script, "SetOnTarget", true);
        ApplyActorValue(info, av, value, setOnSpeaker ? speaker : null, setOnTarget ? player : null);
    }

    private static void ApplyActorValue(INFO info, uint av, float value, WorldActor? speaker, WorldActor? player)
    {
        // FormID 0 means no actor value was found, so nothing is written and nothing is logged.
        if (av == 0)
            return;
        // The speaker is written before the player. A null slot means that side was switched off
        // by its flag and is skipped.
        WorldActor?[] targets = [speaker, player];
        foreach (var target in targets)
        {
            if (target == null)
                continue;
            // shortVal receives the value truncated toward zero, so 2.7 gives 2 and -1.5 gives -1.
            // boolVal is set only for a positive value.
            target.SetActorValue(av, value, boolVal: value > 0f, permVal: 0f, tempVal: 0f, damageVal: 0f, shortVal: (short)value);
            Logging.Write(LogLevel.Papyrus,
                "TopicInfoScriptRunner: INFO 0x{0:X8} set AV 0x{1:X8} = {2} on 0x{3:X8}", info.FormID, av, value, target.EntityId);
        }
    }

    // DefaultTopicInfoSetStage: properties myQuest (Quest) + StageToSet (Int), optional TurnOffStage (Int).
    // Skip when the player's quest is already active at/above TurnOffStage.
    private static void RunSetStage(WorldStateService world, INFO info, ScriptStruct script, WorldActor player)
    {
        // A missing StageToSet gives 0, which ApplyQuestStage rejects. The dedicated dialogue
        // handler below is still consulted with that 0.
        uint questId = Prop(script, "myQuest")?.Data?.ObjectData?.FormID ?? 0;
        int stage = PropInt(script, "StageToSet", 0);
        int turnOff = PropInt(script, "TurnOffStage", 0);
        if (questId == 0 || player == null)
            return;

        // This handler is tried before the TurnOffStage check; when it reports the stage as
        // applied, the generic path is skipped entirely.
        if (PenningtonDialogue.TryApply(world, info.FormID, questId, stage, player))
            return;

        if (turnOff > 0 && world.StoryTellers.TryResolveQuest(questId, out var questClass))
        {
            var st = world.StoryTellers.Get(player.EntityId, questClass);
            // Example: with TurnOffStage 30 and the player's active StoryTeller at stage 40, the
            // response no longer advances the quest. At stage 20 it proceeds.
            if (st != null && st.Active && st.CurrentStage >= turnOff)
                return;
        }

        ApplyQuestStage(world, questId, stage, player, $"INFO 0x{info.FormID:X8}");
    }

    private static void RunSetGlobal(WorldStateService world, INFO info, ScriptStruct script)
    {
        uint globalId = Prop(script, "SetGlobalOnBegin")?.Data?.ObjectData?.FormID ?? 0;
        float value = Prop(script, "OnBeginValue")?.Data?.FloatData ?? 1f;
        // The global must exist as a GLOB record; an unknown FormID ends the step before any
        // update is queued.
        if (globalId == 0 || world.DataService.Get<GLOB>(globalId) == null)
            return;

        // The update is queued to every client first, then the story manager global-value event is
        // raised for the same global.
        world.QueueAll(world.GlobalValues.UpdateValueByFormId(globalId, value), null);
        world.StoryManager?.InvokeLCPGlobalValueEvent(true, new Server76.Logic.World.Managers.StoryManagerEventData { objectRefID2 = globalId });
        Logging.Write(LogLevel.Papyrus,
            "TopicInfoScriptRunner: INFO 0x{0:X8} set global 0x{1:X8} = {2}", info.FormID, globalId, value);
    }

    // DefaultTopicInfoGiveItemOnce: property names differ by script, so several are tried before treating the
    // handout as a no-op. Nothing is given if the player already holds the item.
    // A LVLI (leveled list) is rolled once per ItemCount so each drop can differ; any other item is granted as one stack.
    private static void RunGiveItemOnce(WorldStateService world, INFO info, ScriptStruct script, WorldActor player)
    {
        if (player == null)
            return;

        uint formId = FirstObject(script,
            "ItemToGive", "ItemToAdd", "FormToAdd", "Item", "pBoS02SoldierCertificate");
        // Any existing stack of the item blocks the handout, whatever its count, which gives the
        // "once" behaviour.
        if (formId == 0 || world.Inventories.ContainerHasItem(player.EntityId, formId))
            return;

        // FirstInt stops at the first Int-typed name it finds. Math.Max then lifts 0 or negative
        // counts to 1, so ItemCount 0 still gives one item.
        int count = Math.Max(1, FirstInt(script, 1, "ItemCount", "Amount", "Count"));
        bool leveled = world.DataService.GetSignatureByFormID(formId)?.Signature == WorldSpaceSignature.LVLI;

        if (leveled)
        {
            var list = world.DataService.Get<LVLI>(formId);
            if (list == null)
                return;
            // Without a player session the list is rolled at level 1.
            int level = player.Session?.PlayerSession?.Level ?? 1;
            for (int i = 0; i < count; i++)
                world.Inventories.ProcessLeveledItemList(list, player.EntityId, level, false, 1f, player, false, 0);
        }
        else
        {
            world.Inventories.AddItem(player, formId, count, transferReason: Server76.Logic.Data.Snapshots.Structs.ItemTransferReason.ItemTransferReasonInitiatingPossession);
        }

        // The pickup notification is sent for the given FormID, a list ID in the leveled case, so
        // item-based quest objectives can react.
        world.StoryTellers?.NotifyItemPickedUp(player, 0u, formId);

        Logging.Write(LogLevel.Papyrus,
            "TopicInfoScriptRunner: INFO 0x{0:X8} gave {1}x 0x{2:X8} to player 0x{3:X8}", info.FormID, count, formId, player.EntityId);
    }

    // Topic fragment scripts: a flag actor value and a leveled list to hand out once. The flag is set only
    // when the roll actually added the tracked item.
    private const uint HandoutTrackedItemFormId = 0x00033FE0;

    private static bool RunTopicFragmentHandout(WorldStateService world, INFO info, ScriptStruct script, WorldActor player)
    {
        // Each property is read by its exact name, case-insensitively. A script lacking either one
        // is reported to Run as unhandled.
        uint triggerAv = FirstObject(script,
            "W05_MQ_001P_Wayward_LaceyIsela_PlayerGotGun");

        uint listId = FirstObject(script,
            "CharGenLL_Weapon_Simple_Melee_Machete_FullHealth");

        if (triggerAv == 0 || listId == 0)
            return false;

        // With no player, nothing can be given, but the script still counts as handled so Run
        // writes no "not handled" log.
        if (player == null)
            return true;

        // An actor value of at least 1 means the handout was already given.
        var existing = player.GetActorValue(triggerAv);
        // The flag may be stored as float, short or bool depending on how it was last written, so
        // each representation is checked.
        bool hasFlag = existing switch
        {
            FloatActorValue fav => fav.Value >= 1f,
            ShortActorValue sav => sav.Value >= 1,
            BoolActorValue bav => bav.Value,
            _ => false
        };

        if (hasFlag)
            return true;

        int level = player.Session?.PlayerSession?.Level ?? 1;
        var inventory = world.Inventories.GetInventory(player.EntityId, player);
        // Success is measured on the same inventory object before and after the roll, by the total
        // count of the tracked item only.
        long beforeCount = InventoryCounts(inventory);
        world.Inventories.ProcessLeveledItemList(world.DataService.Get<LVLI>(listId), player.EntityId, level, false, 1f, player, true, 0);
        long afterCount = InventoryCounts(inventory);

        // Example: before 0, after 1, so the flag is set. If the roll produced only other items,
        // the flag stays unset and the next hearing rolls again.
        if (afterCount > beforeCount)
        {
            player.SetActorValue(triggerAv, floatVal: 1f, boolVal: true,
                permVal: 0f, tempVal: 0f, damageVal: 0f, shortVal: 1);
            Logging.Write(LogLevel.Papyrus,
                "TopicInfoScriptRunner: INFO 0x{0:X8} handed out list 0x{1:X8} and set AV 0x{2:X8} for player 0x{3:X8}",
                info.FormID, listId, triggerAv, player.EntityId);
        }

        return true;
    }

    // DefaultTopicInfoMarkForFaction: the first object property that is a faction is added to (or re-ranked on)
    // the speaker and/or the target.
    private static void RunMarkForFaction(WorldStateService world, INFO info, ScriptStruct script, WorldActor speaker, WorldActor player)
    {
        // Only a property whose record signature is FACT qualifies, so other object properties
        // such as actor values are passed over.
        uint faction = script.Properties?.FirstOrDefault(p =>
                p.Propertytype == VMADType.Object &&
                p.Data?.ObjectData is { FormID: not 0 } obj &&
                world.DataService.GetSignatureByFormID(obj.FormID) is { } sig && sig.Signature == WorldSpaceSignature.FACT)
            ?.Data.ObjectData.FormID ?? 0;
        if (faction == 0)
            return;

        // The target side defaults to on, so the target is marked unless SetOnTarget is explicitly
        // false and MarkTarget is not true.
        bool setOnSpeaker = PropBool(script, "SetOnSpeaker", false) || PropBool(script, "MarkSpeaker", false);
        bool setOnTarget = PropBool(script, "SetOnTarget", true) || PropBool(script, "MarkTarget", false);
        int rank = FirstInt(script, 0, "FactionRank", "Rank");
        // Null slots are filtered out, so an actor switched off by its flag, or a missing speaker,
        // is never touched.
        foreach (var actor in new[] { setOnSpeaker ? speaker : null, setOnTarget ? player : null }.Where(actor => actor != null))
        {
            var existing = actor.Factions?.FirstOrDefault(value => value.FormID == faction);
            if (existing != null)
                existing.Rank = (sbyte)Math.Clamp(rank, sbyte.MinValue, sbyte.MaxValue);
            else
                actor.Factions.Add(new Server76.Logic.Common.Faction
                {
                    FormID = faction,
                    Rank = (sbyte)Math.Clamp(rank, sbyte.MinValue, sbyte.MaxValue)
                });
        }

        // This log line is written even when both sides were switched off and no actor changed.
        Logging.Write(LogLevel.Papyrus,
            "TopicInfoScriptRunner: INFO 0x{0:X8} marked faction 0x{1:X8}", info.FormID, faction);
    }

    // DefaultTopicInfoTriggerCombat starts the speaker on the target unless DoNotStartCombat is set.
    private static void RunTriggerCombat(INFO info, ScriptStruct script, WorldActor speaker, WorldActor player)
    {
        var ai = speaker?.AI;
        // Combat needs an AI on the speaker and two living actors; any failed condition ends the
        // step silently.
        if (ai == null || player == null || speaker!.IsDead || player.IsDead)
            return;
        if (PropBool(script, "DoNotStartCombat", false))
            return;

        ai.SetCombatTarget(player);
        Logging.Write(LogLevel.Papyrus,
            "TopicInfoScriptRunner: INFO 0x{0:X8} started combat: 0x{1:X8} -> 0x{2:X8}", info.FormID, speaker.EntityId, player.EntityId);
    }

    public static void ApplyQuestStage(WorldStateService world, uint questFormId, int stage, WorldActor player, string source)
    {
        // Stages of 0 or below are ignored, so a missing StageToSet never reaches a quest.
        if (questFormId == 0 || stage <= 0 || player == null)
            return;
        if (!world.StoryTellers.TryResolveQuest(questFormId, out var questClass))
            return;

        // Nearby actors are refreshed before the stage checks, so they are updated even when the
        // StoryTeller already holds the stage.
        RefreshQuestActors(world, questFormId, stage, player);

        var st = world.StoryTellers.Get(player.EntityId, questClass);
        if (st != null && st.Active)
        {
            // A stage already in the StoryTeller is not set again, so hearing the same response
            // twice does not re-run its stage.
            if (st.HasStage((ushort)stage))
                return;

            Logging.Write(LogLevel.Papyrus,
                "TopicInfoScriptRunner: {0} advancing {1} to stage {2} for 0x{3:X8}",
                source, questClass, stage, player.EntityId);
            st.SetStage((ushort)stage);
            return;
        }

        // Second fallback: a quest object kept on the player's own quest instances for this quest
        // class.
        if (player.QuestInstances != null &&
            player.QuestInstances.TryGetValue(questClass, out var qi) &&
            qi.Quest is { } livePrivateQuest)
        {
            Logging.Write(LogLevel.Papyrus,
                "TopicInfoScriptRunner: {0} dispatching stage {1} on {2} to QuestBase for player 0x{3:X8}",
                source, stage, questClass, player.EntityId);
            livePrivateQuest.OnDialogueSetStage(player, stage);
            return;
        }

        // Last fallback: a world-level private quest keyed by quest FormID, not by quest class.
        if (world.QuestManager.ActivePrivateQuests.TryGetValue(questFormId, out var quest) && quest != null)
        {
            Logging.Write(LogLevel.Papyrus,
                "TopicInfoScriptRunner: {0} dispatching stage {1} on {2} to QuestBase for player 0x{3:X8}",
                source, stage, questClass, player.EntityId);
            quest.OnDialogueSetStage(player, stage);
            return;
        }

        Logging.Write(LogLevel.Papyrus,
            "TopicInfoScriptRunner: {0} wants stage {1} on {2}, but player 0x{3:X8} has no active StoryTeller or QuestBase for it",
            source, stage, questClass, player.EntityId);
    }

    private static void RefreshQuestActors(WorldStateService world, uint questFormId, int stage, WorldActor player)
    {
        foreach (var actor in world.ActorManager.GetActors())
        {
            // Only actors tracking this same quest and sharing the player's LocationId are
            // refreshed; every other actor is left as it was.
            if (actor?.DialogueQuest == null ||
                actor.DialogueQuest.QuestFormID != questFormId ||
                actor.LocationId != player.LocationId)
            {
                continue;
            }

            // StagesDone is a set: the new stage is added, then merged with the player's
            // StoryTeller history so the actor knows every stage the player has passed.
            actor.DialogueQuest.StagesDone.Add(stage);
            if (world.StoryTellers.TryResolveQuest(questFormId, out var questClass))
            {
                var st = world.StoryTellers.Get(player.EntityId, questClass);
                if (st != null)
                    actor.DialogueQuest.StagesDone.UnionWith(st.StageHistory.Select(value => (int)value));
            }

            // Stage only moves forward. Example: an actor at stage 20 hearing stage 10 keeps 20,
            // though 10 is still recorded in StagesDone.
            if (stage > actor.DialogueQuest.Stage)
                actor.DialogueQuest.Stage = stage;

            // AI packages are re-evaluated so conditions on the new quest stage can change the
            // actor's behaviour.
            if (actor.AI != null && actor.SpawnPackages != null)
                actor.AI.ReevaluatePackages(actor.SpawnPackages);
        }
    }

    /// <summary>
    /// The match is case-insensitive and takes the first property with that name; it returns null
    /// when there are no properties or no match.
    /// </summary>
    private static VmadPropertyStruct? Prop(ScriptStruct script, string name) =>
        script.Properties?.FirstOrDefault(value => string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A property of another type is treated as absent and yields the default.
    /// </summary>
    private static bool PropBool(ScriptStruct script, string name, bool dflt) =>
        Prop(script, name) is { Propertytype: VMADType.Boolean } property ? property.Data.BooleanData : dflt;

    private static int PropInt(ScriptStruct script, string name, int dflt) =>
        Prop(script, name) is { Propertytype: VMADType.Int } property ? property.Data.Int32Data : dflt;

    /// <summary>
    /// Names are tried in order and the first non-zero FormID wins; 0 means none of them resolved.
    /// </summary>
    private static uint FirstObject(ScriptStruct script, params string[] names)
    {
        foreach (var name in names)
        {
            uint value = Prop(script, name)?.Data?.ObjectData?.FormID ?? 0;
            if (value != 0)
                return value;
        }

        return 0;
    }

    private static int FirstInt(ScriptStruct script, int dflt, params string[] names)
    {
        foreach (var name in names)
        {
            var prop = Prop(script, name);
            // The first Int-typed match ends the search even when its value is 0, so later names
            // are not consulted.
            if (prop is { Propertytype: VMADType.Int })
                return prop.Data?.Int32Data ?? dflt;
        }

        return dflt;
    }

    /// <summary>
    /// Stacks are summed as long, so the total is the item's whole count across stacks of the
    /// tracked FormID.
    /// </summary>
    private static long InventoryCounts(Server76.Logic.World.Structs.ContainerInventoryState inv) =>
        inv.GetAllItems().Where(item => item.ItemFormID == HandoutTrackedItemFormId).Sum(item => item.Count);

}
