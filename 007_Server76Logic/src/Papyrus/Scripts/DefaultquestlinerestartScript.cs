/*
 * Reads questline restart data from a quest's attached script properties and uses it to put an
 * actor back into that questline. TryParse collects the ordered restart rows, the started actor
 * value and the channel string from the first matching script. RestartQuestline and
 * ResumeQuestline both look up the quest by form ID and parse it, then fire a story manager
 * keyword event or start a quest directly. Resume checks each row's completion and running state
 * through quest indexes on the actor and the story tellers. The instance overrides are empty, so
 * all behavior comes from the static helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// <c>DefaultQuestlineRestartScript</c>: the quest's script data holds the questline pair plus an array of restart rows:
    /// QuestlineStartedValue + dejaChannel, and Questline: a {TargetQuest, KeywordToRestart, RequiredQuest, LocToSend,
    /// Value1}[] array. The static helpers replay a questline from its first row, or resume it at the next row whose
    /// quest has not completed and whose antecedent is met.
    /// </summary>
    public class DefaultQuestlineRestartScript : ScriptBase
    {
        /// <summary>
        /// One parsed entry of the Questline array; a field stays zero when its sub-property is
        /// absent or has no data.
        /// </summary>
        public sealed class QuestlineRow
        {
            public uint TargetQuest;                // the quest to run
            public uint KeywordToRestart;           // the restart event keyword
            public uint RequiredQuest;              // optional antecedent: must be complete before the restart
            /// <summary>
            /// Zero means the actor's current location is used when the event is fired.
            /// </summary>
            public uint LocationToSend;
            /// <summary>
            /// Passed into the event data only by ResumeQuestline.
            /// </summary>
            public int Value1;
        }

        public DefaultQuestlineRestartScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }

        /// <summary>
        /// Lifecycle and Run overrides do nothing.
        /// </summary>
        public override void Init() { }
        public override void Run(AccountSession session, TesObject tesObject) { }
        public override void Run(TesObject tesObject) { }
        public override void Run(Actor actor, TesObject tesObject) { }
        public override void Dispose() { }

        /// <summary>
        /// The outputs are set before any check, so callers get an empty list, zero and null even
        /// when it returns false.
        /// </summary>
        public static bool TryParse(QUST quest, out List<QuestlineRow> rows, out uint startedValue, out string dejaChannel)
        {
            rows = new List<QuestlineRow>();
            startedValue = 0;
            dejaChannel = null;
            // Takes the first script whose name contains the substring, ignoring case; a missing
            // adapter or script list yields null and a false result.
            VMAD.ScriptStruct script = quest?.Virtualmachineadapter?.Scripts?
                .FirstOrDefault(s => s.Scriptname?.Contains("questlinerestart", StringComparison.OrdinalIgnoreCase) ?? false);
            if (script?.Properties == null)
                return false;
            foreach (VMAD.VmadPropertyStruct property in script.Properties)
            {
                // Scalar properties are matched without case, and a later duplicate overwrites an
                // earlier one; a second Questline array appends its rows after the first.
                if (string.Equals(property.Propertyname, "QuestlineStartedValue", StringComparison.OrdinalIgnoreCase))
                    startedValue = property.Data?.ObjectData?.FormID ?? 0;
                else if (string.Equals(property.Propertyname, "dejaChannel", StringComparison.OrdinalIgnoreCase))
                    dejaChannel = property.Data?.LenStringData;
                else if (property.Propertytype == VMADType.ArrayOfStruct && string.Equals(property.Propertyname, "Questline", StringComparison.OrdinalIgnoreCase) && property.Data?.ScriptArray != null)
                    foreach (VMAD.ScriptpropertiesStruct row in property.Data.ScriptArray)
                    {
                        // Null struct entries and entries without properties are skipped rather
                        // than failing the parse.
                        if (row?.Properties == null)
                            continue;
                        QuestlineRow parsed = new QuestlineRow();
                        // Sub-property names are lowercased before the switch, so matching ignores
                        // case and unknown names are ignored.
                        foreach (VMAD.VmadPropertyStruct sub in row.Properties)
                            switch (sub.Propertyname?.ToLowerInvariant())
                            {
                                case "targetquest": parsed.TargetQuest = sub.Data?.ObjectData?.FormID ?? 0; break;
                                case "keywordtorestart": parsed.KeywordToRestart = sub.Data?.ObjectData?.FormID ?? 0; break;
                                case "requiredquest": parsed.RequiredQuest = sub.Data?.ObjectData?.FormID ?? 0; break;
                                case "loctosend": parsed.LocationToSend = sub.Data?.ObjectData?.FormID ?? 0; break;
                                case "value1": parsed.Value1 = sub.Data?.Int32Data ?? 0; break;
                            }
                        // A row is kept when it has a quest or a keyword: quest 0 with keyword
                        // 0x10 is kept, but both zero is dropped.
                        if (parsed.TargetQuest != 0 || parsed.KeywordToRestart != 0)
                            rows.Add(parsed);
                    }
            }
            // Returns false when the script exists but yields no usable row.
            return rows.Count > 0;
        }

        /// <summary>Replays the questline of <paramref name="restartQuestFormId"/> from its first row: clears the
        /// line-started actor value, then fires the first row's keyword, or starts its quest directly when the row
        /// has no keyword.</summary>
        public static bool RestartQuestline(WorldStateService world, uint restartQuestFormId, Actor actor)
        {
            if (world == null || actor == null)
                return false;
            QUST quest = world.DataService.Get<QUST>(restartQuestFormId);
            List<QuestlineRow> rows;
            if (quest == null || !TryParse(quest, out rows, out uint startedValue, out string dejaChannel))
                return false;
            // Zero means no started value is defined, so no actor value is reset.
            if (startedValue != 0)
                actor.SetActorValue(startedValue, 0f);
            // The channel string serves only as a label in the log.
            string questline = dejaChannel ?? "?";
            Logging.Write(LogLevel.Always, "QuestlineRestart: replaying '{0}' (quest 0x{1:X8}) from the top — quest 0x{2:X8} via keyword 0x{3:X8}.",
                questline, restartQuestFormId, rows[0].TargetQuest, rows[0].KeywordToRestart);
            if (rows[0].KeywordToRestart != 0)
                world.StoryManager.InvokeScriptEvent(new StoryManagerEventData()
                {
                    actor = actor,
                    locationId = (rows[0].LocationToSend != 0) ? rows[0].LocationToSend : actor.LocationId
                }, rows[0].KeywordToRestart);
            else
                world.StoryManager.StartQuestPlayer(rows[0].TargetQuest, actor.Session, new StoryManagerEventData() { actor = actor });
            // Reports that the event or start was issued, not whether the quest actually began.
            return true;
        }

        /// <summary>Resumes the questline for the actor: fires the keyword of the first row whose quest hasn't
        /// completed and whose antecedent is met. Stops when such a quest is already running.</summary>
        public static bool ResumeQuestline(WorldStateService world, uint restartQuestFormId, Actor actor)
        {
            // Unlike RestartQuestline, this also needs a session and refuses actors still in
            // character generation.
            if (world == null || actor?.Session == null || actor.IsInCharGen)
                return false;
            QUST quest = world.DataService.Get<QUST>(restartQuestFormId);
            List<QuestlineRow> rows;
            if (quest == null || !TryParse(quest, out rows, out uint startedValue, out string dejaChannel))
                return false;
            foreach (QuestlineRow row in rows)
            {
                // Rows that lack either a keyword or a quest are skipped, because resuming works
                // only through keyword events.
                if (row.KeywordToRestart == 0 || row.TargetQuest == 0)
                    continue;
                // Completed stages are passed over so the sweep reaches the first unfinished one.
                if (IsComplete(world, actor, row.TargetQuest))
                    continue;
                // A stage already running ends the whole sweep with false, so no later stage is
                // fired alongside it.
                if (IsRunning(world, actor, row.TargetQuest))
                    return false;
                // antecedents: the explicit RequiredQuest, else the line-started value being set
                bool antecedentMet = row.RequiredQuest != 0 ? IsComplete(world, actor, row.RequiredQuest)
                    : startedValue != 0 && actor.TryGetDisplayValue(startedValue, out float started) && !(started < 1f);
                // Without a RequiredQuest, the row depends on the started value not being below 1;
                // after RestartQuestline sets it to 0, such rows fail until it is raised again.
                if (!antecedentMet)
                    continue;
                Logging.Write(LogLevel.Always, "QuestlineRestart: resuming '{0}' for {1:X8} — quest 0x{2:X8} via keyword 0x{3:X8} (value1 {4}).",
                    dejaChannel ?? "?", actor.EntityId, row.TargetQuest, row.KeywordToRestart, row.Value1);
                // Unlike the restart path, the event also carries the keyword ID and Value1.
                world.StoryManager.InvokeScriptEvent(new StoryManagerEventData()
                {
                    actor = actor,
                    keywordID = row.KeywordToRestart,
                    locationId = (row.LocationToSend != 0) ? row.LocationToSend : actor.LocationId,
                    Value1 = row.Value1
                }, row.KeywordToRestart);
                // Only the first eligible row fires in each call.
                return true;       // one per sweep
            }
            return false;
        }

        /// <summary>
        /// Completion is checked by the quest's index in the actor's completed set, not by its form
        /// ID.
        /// </summary>
        private static bool IsComplete(WorldStateService world, Actor actor, uint questForm)
        {
            return actor.completedQuestIndexes.Contains(world.DataService.GetQUSTIndex(questForm));
        }
        private static bool IsRunning(WorldStateService world, Actor actor, uint questForm)
        {
            uint index = world.DataService.GetQUSTIndex(questForm);
            // A quest counts as running if its index is in the actor's in-progress set or the
            // actor's story teller for it is active; a missing story teller counts as not running.
            return actor.inProgressQuestIndexes.Contains(index) || (world.StoryTellers.Get(actor.EntityId, (FormIDRemapper.FormIndexLists.Quests)index)?.Active ?? false);
        }
    }
}
