/*
 * Runs a randomized multiple-choice exam on badge terminals for the player who owns this quest. A
 * terminal menu selection is matched to an exam row in the main exam terminal script. StartExam
 * reads the question terminals from terminal records and then draws questions one at a time
 * without repeats. Answer scores each reply until the required count is reached, and FinishExam
 * decides the pass and may complete a challenge. Progress reaches the terminal as text tokens, and
 * a static map lets TryGetTokens find the right quest instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    public sealed class P01C_BadgeTerminal_Quest : P01QuestBase
    {
        private const uint BadgeTerminalBase = 0x46B675;
        private const int DefaultNumQuestions = 5;
        private const int NoQuestion = -1;
        /// <summary>
        /// Shared by every instance: it maps a terminal entity id to the owning player of the quest
        /// that last used it.
        /// </summary>
        private static readonly ConcurrentDictionary<uint, uint> TerminalUsers = new();

        private sealed class Exam
        {
            internal uint StartTerminal;
            internal uint Challenge;
            internal int NumQuestions;
            internal List<uint> Questions = default!;
        }

        private Exam? currentExam;
        /// <summary>
        /// Index into currentExam.Questions, or NoQuestion once the exam has finished.
        /// </summary>
        private int currentQuestionIndex = NoQuestion;
        /// <summary>
        /// Question indexes not yet drawn in this exam, so that no question repeats.
        /// </summary>
        private readonly List<int> availableQuestionIndexes = [];
        private int numQuestionsAnswered;
        private int score;
        private bool passed;
        private uint terminalEntity;

        public override void Init(World.Managers.StoryManagerEventData data)
        {
            QuestIndex = (FormIndexLists.Quests)779;
            base.Init(data);
        }

        /// <summary>
        /// Returns the active badge terminal script for the player and starts quest 779 first when
        /// start is true. It returns null when the world or session is missing, or when the quest
        /// stays inactive.
        /// </summary>
        internal static P01C_BadgeTerminal_Quest? For(
            Services.ServiceClasses.WorldStateService? world,
            World.Classes.Actor? player,
            bool start)
        {
            if (world?.StoryTellers == null || player?.Session == null) return null;
            var teller = world.StoryTellers.Get(player.EntityId, (FormIndexLists.Quests)779);
            if (!(teller?.Active ?? false) && start)
                teller = world.StoryTellers.StartQuest(
                    player.Session, (FormIndexLists.Quests)779);
            return teller?.Active == true ? teller.Script as P01C_BadgeTerminal_Quest : null;
        }

        internal void UseTerminal(World.Classes.TesObject? terminal)
        {
            if (terminal == null) return;
            terminalEntity = terminal.EntityId;
            TerminalUsers[terminal.EntityId] = Story.OwningPlayer;
            var alias = Story.AliasNamed("BadgeTerminal");
            // AliasNamed gives uint.MaxValue for a missing alias. The alias is refilled only when
            // it points at another entity, and the original form id is used when it is set.
            if (alias != uint.MaxValue && Story.GetAliasEntityId(alias) != terminal.EntityId)
                Story.FillAlias(alias, terminal.EntityId,
                    terminal.originalFormID != 0 ? terminal.originalFormID : terminal.EntityId);
        }

        internal override bool HandleStoryTerminalSelection(
            StoryTeller.StoryTellerTerminalSelection? selection)
        {
            // Only the owning player's selections on either of the two badge terminal bases named
            // in the main script are handled; anything else returns false.
            if (selection == null || selection.ActorEntityId != Story.OwningPlayer) return false;
            var script = MainScript();
            if (selection.TerminalBaseId != Form(script, "P01C_BadgeTerminal_Tadpole")
                && selection.TerminalBaseId != Form(script, "P01C_BadgeTerminal_Possum"))
                return false;
            // The selected menu item chooses the exam row whose MenuID matches it.
            var exam = Property(script, "AllExams")?.Data?.ScriptArray?.FirstOrDefault(exam =>
                RowInt(exam, "MenuID", NoQuestion) == selection.MenuItemId);
            if (exam == null) return false;
            var terminalEntity = Story.World.ObjectManager.TryGet(selection.TerminalRefId);
            if (terminalEntity != null) UseTerminal(terminalEntity);
            StartExam(exam);
            return true;
        }

        private void StartExam(Server76.Logic.ESM.SubSignatures.VMAD.ScriptpropertiesStruct row)
        {
            var start = RowForm(row, "StartTerminal");
            var questions = QuestionTerminals(start);
            currentExam = new Exam
            {
                StartTerminal = start,
                Challenge = RowForm(row, "ChallengeToComplete"),
                NumQuestions = Math.Clamp(
                    RowInt(row, "NumQuestions", DefaultNumQuestions), 1, Math.Max(1, questions.Count)),
                Questions = questions
            };
            score = 0;
            numQuestionsAnswered = 0;
            passed = false;
            availableQuestionIndexes.Clear();
            availableQuestionIndexes.AddRange(Enumerable.Range(0, questions.Count));
            // With no question terminals the pool is empty, so this ends the exam at once with a
            // score of 0 out of 1, which fails.
            NextQuestion();
            Logging.Write(LogLevel.DevelopmentMessage,
                "Scout exam: player 0x{0:X8} started exam 0x{1:X8} ({2} of {3} questions), first index {4}",
                Story.OwningPlayer, start, currentExam.NumQuestions, questions.Count, currentQuestionIndex);
        }

        internal void Answer(uint questionTerminal, uint menuItemId,
            IReadOnlyCollection<int>? correctAnswers)
        {
            // Replies are ignored when no question is active or when they come from a terminal
            // other than the current question's.
            if (currentExam == null || currentQuestionIndex < 0
                || currentQuestionIndex >= currentExam.Questions.Count
                || currentExam.Questions[currentQuestionIndex] != questionTerminal)
                return;
            // A null correctAnswers set scores nothing, but the reply still counts as answered.
            if (correctAnswers?.Contains((int)menuItemId) == true) score++;
            numQuestionsAnswered++;
            if (numQuestionsAnswered >= currentExam.NumQuestions) FinishExam();
            else NextQuestion();
        }

        private void NextQuestion()
        {
            if (availableQuestionIndexes.Count == 0)
            {
                FinishExam();
                return;
            }
            var offset = Random.Shared.Next(availableQuestionIndexes.Count);
            currentQuestionIndex = availableQuestionIndexes[offset];
            availableQuestionIndexes.RemoveAt(offset);
            RefreshTokens();
        }

        private void FinishExam()
        {
            currentQuestionIndex = NoQuestion;
            // Passing needs every question asked to be right: 3 of 3 passes, 2 of 3 fails.
            passed = currentExam != null && score >= currentExam.NumQuestions;
            Logging.Write(LogLevel.DevelopmentMessage,
                "Scout exam: player 0x{0:X8} finished exam 0x{1:X8} with {2}/{3} ({4})",
                Story.OwningPlayer, currentExam?.StartTerminal ?? 0, score, currentExam?.NumQuestions ?? 0,
                passed ? "passed" : "failed");
            // The challenge is completed only when its id is non-zero and the owner has a session.
            if (passed && currentExam.Challenge != 0)
            {
                var owner = Story.OwnerActor?.Session;
                if (owner != null)
                    Story.World.ChallengeManager?.CompleteDirectChallenge(owner, currentExam.Challenge);
            }
            RefreshTokens();
        }

        private void RefreshTokens()
        {
            if (terminalEntity != 0)
                Story.World.TerminalNetManager.RefreshTokenData(terminalEntity);
        }

        internal override bool TryGetStoryVariable(string name, out object? value)
        {
            // Names are normalized first, so "::Score_var" reads score. Passed is exposed as 1 or
            // 0, and unknown names give false.
            value = NormalizeVariable(name) switch
            {
                "currentquestionindex" => currentQuestionIndex,
                "passed" => passed ? 1 : 0,
                "score" => score,
                "numquestionsanswered" => numQuestionsAnswered,
                _ => null
            };
            return value != null;
        }

        internal static bool TryGetTokens(Services.ServiceClasses.WorldStateService? world,
            World.Classes.TesObject? terminal, List<Tuple<uint, uint>> textValues)
        {
            if (terminal == null) return false;
            // Finds the player who last used this terminal and reads that player's quest without
            // starting it. Tokens are added only while an exam exists.
            if (TerminalUsers.TryGetValue(terminal.EntityId, out var playerEntity)
                && world.ActorManager.TryGetActor(playerEntity, out var player))
            {
                var quest = For(world, player, false);
                if (quest?.currentExam != null)
                {
                    var numQuestions = quest.currentExam.NumQuestions;
                    // Shows the next question number but never goes past the total, so after 3 of
                    // 3 answers it still reads 3.
                    Add("CurrQuestion", Math.Min(quest.numQuestionsAnswered + 1, numQuestions));
                    Add("NumQuestions", numQuestions);
                    Add("Score", quest.score);
                }
            }

            void Add(string token, float value)
            {
                textValues.Add(Tuple.Create(DangerRoomManager.TokenKey(token), BitConverter.SingleToUInt32Bits(value)));
            }

            return true;
        }

        private static string NormalizeVariable(string? name)
        {
            // Trims the name, drops a leading "::" and a trailing "_var" in any case, then
            // lowercases it: " ::Passed_VAR" becomes "passed".
            var normalized = (name ?? string.Empty).Trim();
            if (normalized.StartsWith("::", StringComparison.Ordinal))
                normalized = normalized[2..];
            if (normalized.EndsWith("_var", StringComparison.OrdinalIgnoreCase))
                normalized = normalized[..^4];
            return normalized.ToLowerInvariant();
        }

        private Server76.Logic.ESM.SubSignatures.VMAD.ScriptStruct? MainScript()
        {
            var terminal = Story.World.DataService.Get<Server76.Logic.ESM.Signatures.TERM>(BadgeTerminalBase);
            // Picks the first script whose name ends with ExamTerminalMain, ignoring case; the
            // result is null if the record or its scripts are missing.
            return terminal?.Virtualmachineadapter?.Scripts?.FirstOrDefault(script =>
                script.Scriptname?.EndsWith("ExamTerminalMain", StringComparison.OrdinalIgnoreCase) ?? false);
        }

        private static uint Form(Server76.Logic.ESM.SubSignatures.VMAD.ScriptStruct? script, string name)
            => Property(script, name)?.Data?.ObjectData?.FormID ?? 0;

        private List<uint> QuestionTerminals(uint startTerminal)
        {
            var dataService = Story.World.DataService;
            // The first menu item of the start terminal that has a submenu leads to the menu that
            // lists the questions.
            var submenu = dataService.Get<Server76.Logic.ESM.Signatures.TERM>(startTerminal)?.Menuitems?
                .FirstOrDefault(item => item.Submenu != 0)?.Submenu ?? 0;
            var questions = new SortedDictionary<int, uint>();
            foreach (var item in dataService.Get<Server76.Logic.ESM.Signatures.TERM>(submenu)?.Menuitems ?? [])
            {
                // The question number comes from the first condition with function 629, with its
                // comparison value rounded. Items without a number, with a negative one, or
                // without a submenu are skipped. A repeated number keeps the last item.
                var index = item.Conditions?.FirstOrDefault(condition => condition.Function == 629);
                int number = index != null ? (int)Math.Round((double)index.Comparisonvalue) : NoQuestion;
                if (number >= 0 && item.Submenu != 0) questions[number] = item.Submenu;
            }

            return [.. questions.Values];
        }
    }
}
