/*
 * Holds the exam state that the exam scripts share: for each actor, the question screens already
 * answered, and for each terminal, the actor last recorded as taking the exam there. Activating
 * the handler object starts a fresh attempt. The question script finds the score actor value
 * through ScoreActorValue and calls BeginAttempt itself. Both maps are static and concurrent, so
 * they span all instances and threads.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts
{
    public class EN02_ExamHandlerScript : ScriptBase
    {
        /// <summary>
        /// Keyed by actor entity id; the inner dictionary serves as a set of answered terminal
        /// screen base ids, and its byte values are always 0.
        /// </summary>
        internal static readonly ConcurrentDictionary<uint, ConcurrentDictionary<uint, byte>> AnsweredQuestions = new ConcurrentDictionary<uint, ConcurrentDictionary<uint, byte>>();
        /// <summary>
        /// Maps a terminal entity id to an actor entity id; a later writer replaces the earlier
        /// one.
        /// </summary>
        internal static readonly ConcurrentDictionary<uint, uint> ExamTakers = new ConcurrentDictionary<uint, uint>();

        public override void Run(AccountSession session, TesObject tesObject)
        {
            Actor actor = session?.ActiveActor;
            uint scoreAv = GetObjectProperty("ExamScoreTrackingValue");
            // The check IsActivated != true rejects both a null object and an object that is not
            // flagged as activated.
            if (actor == null || scoreAv == 0 || tesObject?.IsActivated != true)
                return;

            tesObject.IsActivated = false;
            BeginAttempt(actor, tesObject, scoreAv);
        }

        internal static uint ScoreActorValue(TesObject terminalRef)
        {
            // Looks for an EN02_ExamHandlerScript entry among the terminal's own script data,
            // matching case-insensitively, and returns the FormID in its ExamScoreTrackingValue
            // property. Any missing link in the chain gives 0.
            return terminalRef?.VirtualMachine?.Scripts?
                .FirstOrDefault(script => string.Equals(script.Scriptname, nameof(EN02_ExamHandlerScript), StringComparison.OrdinalIgnoreCase))
                ?.Properties?.FirstOrDefault(property => string.Equals(property.Propertyname, "ExamScoreTrackingValue", StringComparison.OrdinalIgnoreCase))
                ?.Data?.ObjectData?.FormID ?? 0;
        }

        internal static void BeginAttempt(Actor actor, TesObject terminalRef, uint scoreAv)
        {
            if (actor == null || scoreAv == 0)
                return;

            // Resetting the score to 0 and dropping the answered set together means every screen
            // can score again in the new attempt.
            actor.SetActorValue(scoreAv, 0f, false, 0f, 0f, 0f, 0);
            AnsweredQuestions.TryRemove(actor.EntityId, out _);
            if (terminalRef != null)
                ExamTakers[terminalRef.EntityId] = actor.EntityId;
        }


        public override void Dispose()
        {
        }

        public EN02_ExamHandlerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
