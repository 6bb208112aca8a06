/*
 * Handles a terminal menu entry by sending a story manager event and starting a quest for the
 * active actor. OnMenuItemRun walks script entries named AddToGroupQuestOnMenuItemRun and reads
 * their MenuData arrays. For each row that matches the selected menu id, it builds one
 * StoryManagerEventData and sends it as a script event when StoryEventToSend is set. It passes the
 * same data to StartQuestPlayer when QuestToStart resolves and the actor has no instance of that
 * quest yet. RowProperty, RowInt and RowForm read a row's typed fields by case-insensitive name,
 * with fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Fallout 76 entity script implementation for AddToGroupQuestOnMenuItemRun.
    /// Original script: rest_scripts/scripts/systemscripts/addtogroupquestonmenuitemrun.psc
    ///
    /// Terminal follow-on: "Add to a Group Quest then Send a Story Manager Event then
    /// start a Main Quest on Menu Entry selection."
    /// Properties (MenuData): iMenuItemTarget (Int), QuestToStart (Quest),
    /// StoryEventToSend (Keyword), Value1 (Int).
    /// </summary>
    public class AddToGroupQuestOnMenuItemRun : ScriptBase
    {
        public override void OnMenuItemRun(AccountSession session, TesObject terminalRef, UInt32 menuItemId, UInt32 terminalBaseId)
        {
            Actor actor = session?.ActiveActor;
            // Both an active actor and a story manager are required; without either, no row is
            // read.
            if (actor == null || worldStateService?.StoryManager == null)
            {
                return;
            }

            foreach (var script in ESMData?.Scripts ?? new List<VMAD.ScriptStruct>())
            {
                if (!String.Equals(script.Scriptname, "AddToGroupQuestOnMenuItemRun", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Only the first property named MenuData counts, and the name is matched without
                // regard to case.
                VMAD.VmadPropertyStruct menuData = script.Properties?.FirstOrDefault((VMAD.VmadPropertyStruct property) =>
                    String.Equals(property.Propertyname, "MenuData", StringComparison.OrdinalIgnoreCase));
                List<VMAD.ScriptpropertiesStruct> rows = menuData?.Data?.ScriptArray ?? new List<VMAD.ScriptpropertiesStruct>();
                foreach (VMAD.ScriptpropertiesStruct row in rows)
                {
                    // A missing or non-Int iMenuItemTarget reads as -1. After the cast to Int32,
                    // that matches only a menu id of UInt32.MaxValue.
                    if (RowInt(row, "iMenuItemTarget", -1) != (Int32)menuItemId)
                    {
                        continue;
                    }

                    UInt32 eventFormId = RowForm(row, "StoryEventToSend");
                    Int32 value1 = RowInt(row, "Value1", 0);
                    // The data is built before either call, so the event and the quest start both
                    // see the same actor, keyword, terminal reference id and Value1. A null
                    // terminal gives reference id 0.
                    StoryManagerEventData evb = new StoryManagerEventData
                    {
                        actor = actor,
                        keywordID = eventFormId,
                        objectRefID1 = terminalRef?.EntityId ?? 0,
                        Value1 = value1
                    };

                    if (eventFormId != 0)
                    {
                        // The keyword is passed twice: once inside the event data and once as the
                        // second argument.
                        worldStateService.StoryManager.InvokeScriptEvent(evb, eventFormId);
                    }

                    UInt32 questFormId = RowForm(row, "QuestToStart");
                    // The quest starts only when the form resolves to a quest index and the actor
                    // has no instance of it, so running the entry again does not start the quest a
                    // second time. This check runs even when no event was sent.
                    if (questFormId != 0 &&
                        worldStateService.StoryTellers.TryResolveQuest(questFormId, out FormIndexLists.Quests questIndex) &&
                        actor.GetQuestInstance(questIndex) == null)
                    {
                        worldStateService.StoryManager.StartQuestPlayer(questFormId, session, evb);
                    }

                    // This is logged for every matching row, including rows where neither call
                    // ran. In that case the event and quest ids show as 0.
                    Logging.Write(LogLevel.INFORMATION, "AddToGroupQuestOnMenuItemRun: TERM {0} menu {1} event {2} quest {3} for actor {4}",
                        TypeHelpers.ToHex(terminalBaseId), menuItemId, TypeHelpers.ToHex(eventFormId), TypeHelpers.ToHex(questFormId), TypeHelpers.ToHex(actor.EntityId));
                }
            }
        }

        private static VMAD.VmadPropertyStruct RowProperty(VMAD.ScriptpropertiesStruct row, String name)
        {
            // A null row, null properties or no name match each give null.
            return row?.Properties?.FirstOrDefault((VMAD.VmadPropertyStruct property) =>
                String.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase));
        }

        private static Int32 RowInt(VMAD.ScriptpropertiesStruct row, String name, Int32 fallback)
        {
            VMAD.VmadPropertyStruct property = RowProperty(row, name);
            // Returns the fallback unless the property is typed Int and has data.
            return property?.Propertytype == VMADType.Int ? property.Data?.Int32Data ?? fallback : fallback;
        }

        private static UInt32 RowForm(VMAD.ScriptpropertiesStruct row, String name)
        {
            VMAD.VmadPropertyStruct property = RowProperty(row, name);
            // Returns 0 unless the property is typed Object and carries object data.
            return property?.Propertytype == VMADType.Object ? property.Data?.ObjectData?.FormID ?? 0 : 0;
        }

        public override void Dispose()
        {
        }

        public AddToGroupQuestOnMenuItemRun(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
