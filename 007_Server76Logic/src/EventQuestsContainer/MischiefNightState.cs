/*
 * Runs a staged event as a state machine. Phase -1 is preparation, and LightPyre moves through
 * pyres 0 to 3 strictly in order. In phases 0 to 2, credits raise Progress to 100 and arrival is
 * set, or set automatically after PathingSeconds; when both hold, the pyre timer runs. Stages are
 * recorded as 200+100×phase for lit, 270 for arrived, 280 for full progress and 290 for ready.
 * Timeouts record 9990, 9991 or 9992, and Complete after phase 3 records 9000.
 */
namespace Server76.Logic.EventQuestsContainer
{
    internal sealed class MischiefNightState
    {
        private float phaseElapsed;
        private float pyreElapsed;
        private readonly HashSet<uint> credited = new();
        public List<ushort> History { get; } = new() { 100 };
        public ushort Stage { get; private set; } = 100;
        public int Phase { get; private set; } = -1; // -1=prep, 0..3=pyres
        public float Progress { get; private set; }
        public bool Arrived { get; private set; }
        public bool Finished { get; private set; }
        public float PrepSeconds { get; init; } = 5 * 60;
        public float QuestSeconds { get; init; } = 15 * 60;
        public float PyreSeconds { get; init; } = 2 * 60;
        public float PathingSeconds { get; init; } = 60;
        /// <summary>
        /// Phase 3 is never ready, so after the fourth pyre only Complete or a timeout ends the
        /// event.
        /// </summary>
        public bool ReadyForPyre => Phase is >= 0 and < 3 && Arrived && Progress >= 100f;
        public float Elapsed { get; private set; }
        public uint PyreRemainingMs => (uint)(Math.Max(0, PyreSeconds - pyreElapsed) * 1000);
        public uint RemainingMs => (uint)(Math.Max(0, Phase < 0 ? PrepSeconds - Elapsed : QuestSeconds - Elapsed) * 1000);

        public bool LightPyre(int index)
        {
            // Pyres are deliberately sequential; never skip an incomplete pyre.
            if (Finished || index != Phase + 1 || (Phase >= 0 && !ReadyForPyre))
                return false;
            Phase++;
            // Lighting pyre 0 restarts Elapsed, so QuestSeconds is counted from the first pyre
            // rather than from preparation. Example: Phase 0 ready, LightPyre(1) sets Phase 1 and
            // records 300.
            if (Phase == 0) Elapsed = 0;
            phaseElapsed = 0;
            pyreElapsed = 0;
            Progress = 0;
            Arrived = false;
            Record((ushort)(200 + Phase * 100));
            return true;
        }

        /// <summary>
        /// Each source counts once per event unless repeatable is set, because credited is never
        /// cleared between pyres. Amounts above the gap are capped at 100.
        /// </summary>
        public bool Credit(uint source, float amount, bool repeatable = false)
        {
            if (Finished || Phase is < 0 or >= 3 || Progress >= 100f || amount <= 0f || !float.IsFinite(amount) ||
                (!repeatable && !credited.Add(source)))
                return false;
            Progress = Math.Min(100f, Progress + amount);
            if (Progress >= 100f)
                Record((ushort)(280 + Phase * 100));
            CheckReady();
            return true;
        }

        public void ReachPyre(int phase)
        {
            if (Finished || Phase != phase || phase is < 0 or >= 3 || Arrived)
                return;
            Arrived = true;
            Record((ushort)(270 + Phase * 100));
            CheckReady();
        }

        private void CheckReady()
        {
            if (ReadyForPyre)
                Record((ushort)(290 + Phase * 100));
        }

        public void Tick(float seconds)
        {
            if (Finished || seconds <= 0f || !float.IsFinite(seconds)) return;
            Elapsed += seconds;
            phaseElapsed += seconds;
            // Timeouts are checked before readiness, and the pyre timer only advances while the
            // pyre is ready.
            if (Phase < 0 && Elapsed >= PrepSeconds) { Fail(9990); return; }
            if (Phase >= 0 && Elapsed >= QuestSeconds) { Fail(9991); return; }
            if (ReadyForPyre)
            {
                pyreElapsed += seconds;
                if (pyreElapsed >= PyreSeconds) { Fail(9992); return; }
            }
            // Acknowledge arrival after the ordinary walk time.
            if (!Arrived && Phase is >= 0 and < 3 && phaseElapsed >= PathingSeconds)
                ReachPyre(Phase);
        }

        public void Complete()
        {
            if (Finished || Phase != 3) return;
            Finished = true;
            Record(9000);
        }

        public void Fail(ushort stage)
        {
            if (Finished) return;
            Finished = true;
            Record(stage);
        }

        private void Record(ushort stage)
        {
            if (!History.Contains(stage)) History.Add(stage);
            // Stage keeps the highest stage seen, while History lists each stage once in the order
            // it first occurred.
            Stage = Math.Max(Stage, stage);
        }
    }
}
