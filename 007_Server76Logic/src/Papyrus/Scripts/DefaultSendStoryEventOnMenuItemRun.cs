/*
 * Maps terminal menu selections to story-manager events using the MenuData struct array on the
 * record. OnMenuItemRun scans each script entry whose name contains this class's name, and checks
 * every row whose iMenuItemTarget equals the chosen item. For a matching row it applies two
 * optional blocks, sends the row's keyword and may start an expected quest directly. Int, Form and
 * Number read a named member of a row and fall back when that member is missing or has another
 * type. Several rows can match one item, and each sends its own event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Data-driven replacement for compiled story callbacks from Papyrus Terminal scripts.
    /// </summary>
    public class DefaultSendStoryEventOnMenuItemRun(VMAD esmData, WorldStateService worldStateService)
        : ScriptBase(esmData, worldStateService)
    {
        public override void OnMenuItemRun(AccountSession session, TesObject terminalRef, uint menuItemId, uint terminalBaseId)
        {
            Actor actor = session?.ActiveActor;
            if (actor is null || worldStateService?.StoryManager is null)
                return;

            // A null ESMData or Scripts list gives an empty loop.
            foreach (VMAD.ScriptStruct script in ESMData?.Scripts ?? [])
            {
                // The name test ignores case and matches substrings, so any script name containing
                // the class name qualifies.
                if (script.Scriptname?.Contains(nameof(DefaultSendStoryEventOnMenuItemRun), StringComparison.OrdinalIgnoreCase) != true)
                    continue;
                List<VMAD.ScriptpropertiesStruct> rows =
                    script.Properties?.FirstOrDefault(property => string.Equals(property.Propertyname, "MenuData", StringComparison.OrdinalIgnoreCase))
                        ?.Data?.ScriptArray ?? [];

                foreach (VMAD.ScriptpropertiesStruct row in rows)
                {
                    int configuredItem = Int(row, "iMenuItemTarget", -1);
                    // Missing or negative targets never match. menuItemId is cast unchecked, so an
                    // ID above int.MaxValue becomes negative and matches no row.
                    if (configuredItem < 0 || configuredItem != unchecked((int)menuItemId))
                        continue;

                    uint keywordFormId = Form(row, "StoryEventToSend");
                    // A row without a usable keyword is skipped, and the remaining rows are still
                    // checked.
                    if (keywordFormId == 0)
                        continue;

                    uint blockingActorValue = Form(row, "BlockingActorValue");
                    // The row is blocked once the actor's value reaches iBlockingValue floored at
                    // 1; an iBlockingValue of 0, or none, becomes 1, so a value of 1 blocks.
                    if (blockingActorValue != 0 && actor.TryGetDisplayValue(blockingActorValue, out float blockingValue)
                        && blockingValue >= Math.Max(1, Int(row, "iBlockingValue", 1)))
                        continue;

                    uint activeQuestKeyword = Form(row, "ActiveQuestKeyword");
                    // The row is skipped while StoryTellers reports an active quest with
                    // ActiveQuestKeyword for this actor; a null StoryTellers does not block.
                    if (activeQuestKeyword != 0 && worldStateService.StoryTellers?.ActorHasActiveQuestKeyword(actor, activeQuestKeyword) == true)
                        continue;

                    float value1 = Number(row, "Value1");
                    float value2 = Number(row, "Value2");
                    uint locationKeyword = Form(row, "LocToSend");
                    worldStateService.StoryManager.InvokeScriptEvent(new StoryManagerEventData
                    {
                        actor = actor,
                        keywordID = keywordFormId,
                        objectRefID1 = terminalRef?.EntityId ?? 0u,
                        Value1 = value1,
                        Value2 = value2,
                        locationId = unchecked((uint)(locationKeyword != 0 ? (int)locationKeyword : -1))
                    }, keywordFormId);

                    // After the event, the expected quest is started directly only if it resolves
                    // and the actor has no instance of it yet.
                    uint expectedQuest = Form(row, "ExpectedQuestToStart");
                    if (expectedQuest != 0 && worldStateService.StoryTellers.TryResolveQuest(expectedQuest, out Common.FormIDRemapper.FormIndexLists.Quests questId) && actor.GetQuestInstance(questId) is null)
                        worldStateService.StoryManager.StartQuestPlayer(expectedQuest, session, new StoryManagerEventData
                        {
                            actor = actor,
                            keywordID = keywordFormId,
                            objectRefID1 = terminalRef?.EntityId ?? 0u,
                            Value1 = value1,
                            Value2 = value2
                        });
                    Common.Logging.Write(Common.LogLevel.Normal,
                        "Terminal story event: TERM {0}, item {1}, keyword {2}, values {3}/{4}, actor {5}",
                        Server76.Common.TypeHelpers.ToHex(terminalBaseId), menuItemId, Server76.Common.TypeHelpers.ToHex(keywordFormId),
                        value1, value2, Server76.Common.TypeHelpers.ToHex(actor.EntityId));
                }
            }
        }

        private static VMAD.VmadPropertyStruct? Property(VMAD.ScriptpropertiesStruct row, string name)
            => row?.Properties?.FirstOrDefault(property => string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase));

        private static int Int(VMAD.ScriptpropertiesStruct row, string name, int fallback = 0)
        {
            VMAD.VmadPropertyStruct? property = Property(row, name);
            // A member typed Int but holding null data also returns the fallback.
            return property?.Propertytype == VMADType.Int ? property.Data?.Int32Data ?? fallback : fallback;
        }

        private static uint Form(VMAD.ScriptpropertiesStruct row, string name)
        {
            VMAD.VmadPropertyStruct? property = Property(row, name);
            return property?.Propertytype == VMADType.OBJECT ? property.Data?.ObjectData?.FormID ?? 0u : 0u;
        }

        private static float Number(VMAD.ScriptpropertiesStruct row, string name)
        {
            VMAD.VmadPropertyStruct? property = Property(row, name);
            // Int values widen to float; any other type, or a missing member, gives 0.
            return property?.Propertytype switch
            {
                VMADType.Int => property.Data?.Int32Data ?? 0,
                VMADType.Float => property.Data?.FloatData ?? 0f,
                _ => 0f
            };
        }

        public override void Dispose()
        {
        }
    }
}
