/*
 * Scores an exam answer when a terminal menu item is run. It takes the score actor value from the
 * terminal's handler script and can restart the attempt when this screen is set to clear. It then
 * maps the chosen menu item to an answer value through TargetAnswers and adds that value to the
 * actor's score, once per screen per attempt. The answered screens and the exam taker are kept in
 * EN02_ExamHandlerScript's static maps, and the terminal's token data is refreshed after each
 * change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using static Server76.Logic.ESM.SubSignatures.VMAD;

namespace Server76.Logic.Papyrus.Scripts
{
    public class EN02_ExamQuestionScript : ScriptBase
    {
        public override void OnMenuItemRun(AccountSession session, TesObject terminalRef, uint menuItemId, uint terminalBaseId)
        {
            Actor actor = session?.ActiveActor;
            if (actor == null || terminalRef?.VirtualMachine == null)
                return;

            uint scoreAv = EN02_ExamHandlerScript.ScoreActorValue(terminalRef);
            if (scoreAv == 0)
                return;

            // A reset needs bClearSubterminalArray. An iRequiredMenuID of 0 or below lets any item
            // reset; with iRequiredMenuID 3, item 3 resets and item 4 does not.
            if (GetBooleanProperty("bClearSubterminalArray", false))
            {
                int requiredMenuId = GetIntProperty("iRequiredMenuID");
                if (requiredMenuId <= 0 || requiredMenuId == (int)menuItemId)
                {
                    EN02_ExamHandlerScript.BeginAttempt(actor, terminalRef, scoreAv);
                    // The refresh happens right after the reset, so the terminal reflects the
                    // zeroed score even when the item below scores nothing.
                    worldStateService.TerminalNetManager.RefreshTokenData(terminalRef.EntityId);
                }
            }

            int answerValue = AnswerValue(menuItemId);
            // int.MinValue marks that no TargetAnswers entry matched this item. A matching entry
            // with no iAnswerValue yields 0, which still marks the screen as answered.
            if (answerValue == int.MinValue)
                return;

            ConcurrentDictionary<uint, byte> answered = EN02_ExamHandlerScript.AnsweredQuestions.GetOrAdd(actor.EntityId, _ => new ConcurrentDictionary<uint, byte>());
            // A repeated screen base id fails TryAdd, so answering the same screen twice leaves
            // the score unchanged until BeginAttempt clears the set.
            if (!answered.TryAdd(terminalBaseId, 0))
                return;

            actor.TryGetDisplayValue(scoreAv, out float current);
            // For example, a current score of 2 and an answer value of 3 give 5. The flag argument
            // is false only when the sum is exactly 0. The short argument truncates toward zero
            // and is clamped, so 40000 becomes 32767.
            float next = current + answerValue;
            actor.SetActorValue(scoreAv, next, next != 0f, 0f, 0f, 0f, (short)Math.Clamp((int)next, short.MinValue, short.MaxValue));
            EN02_ExamHandlerScript.ExamTakers[terminalRef.EntityId] = actor.EntityId;
            worldStateService.TerminalNetManager.RefreshTokenData(terminalRef.EntityId);
        }

        private int AnswerValue(uint menuItemId)
        {
            // Scans this script's own data for an entry named EN02_ExamQuestionScript, matching
            // case-insensitively; null ESMData counts as empty. The first answer whose iMenuID
            // equals the item wins. The iMenuID and iAnswerValue names are compared
            // case-sensitively.
            foreach (ScriptStruct script in ESMData?.Scripts ?? new List<ScriptStruct>())
            {
                if (!string.Equals(script.Scriptname, nameof(EN02_ExamQuestionScript), StringComparison.OrdinalIgnoreCase))
                    continue;

                List<ScriptpropertiesStruct> answers = script.Properties
                    ?.FirstOrDefault(property => string.Equals(property.Propertyname, "TargetAnswers", StringComparison.OrdinalIgnoreCase))
                    ?.Data?.ScriptArray ?? new List<ScriptpropertiesStruct>();

                foreach (ScriptpropertiesStruct answer in answers)
                {
                    int? triggerId = answer.Properties?.FirstOrDefault(property => property.Propertyname == "iMenuID")?.Data?.Int32Data;
                    // An answer with no iMenuID gives null, which never equals the item id, so
                    // that answer is skipped.
                    if (triggerId != (int)menuItemId) continue;

                    return answer.Properties?.FirstOrDefault(property => property.Propertyname == "iAnswerValue")?.Data?.Int32Data ?? 0;
                }
            }

            return int.MinValue;
        }

        public override void Dispose()
        {
        }

        public EN02_ExamQuestionScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
