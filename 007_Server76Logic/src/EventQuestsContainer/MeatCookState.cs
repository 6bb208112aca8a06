/*
 * Tracks a timed cook. A preparation delay is followed by a cooking window in which the percentage
 * moves by cook time times a rate, plus direct contributions. The cook ends at 100 (success) or 0
 * (failure), or else at the end of the window, where it succeeds at 50 or more.
 */
namespace Server76.Logic.EventQuestsContainer
{
    public sealed class MeatCookState
    {
        public float PreparationSeconds { get; }
        public float DurationSeconds { get; }
        public float Elapsed { get; private set; }
        public float Percentage { get; private set; }

        public bool Cooking => Elapsed >= PreparationSeconds;
        public float CookElapsed => Math.Max(0, Elapsed - PreparationSeconds);
        public bool Finished { get; private set; }
        public bool Succeeded { get; private set; }
        public MeatCookState(float preparationSeconds, float durationSeconds, float startPercentage)
        {
            PreparationSeconds = Math.Max(0f, preparationSeconds);
            DurationSeconds = Math.Max(1f, durationSeconds);
            Percentage = Math.Clamp(startPercentage, 0f, 100f);
        }

        /// <summary>
        /// Only time past the preparation delay counts. With preparation 10 and Elapsed 8,
        /// Advance(5, 2) gives 3 cook seconds and contributes 6.
        /// </summary>
        public void Advance(float seconds, float percentagePerSecond)
        {
            if (Finished || !float.IsFinite(seconds) || seconds <= 0f)
                return;
            float previousCookElapsed = CookElapsed;
            Elapsed = Math.Min(PreparationSeconds + DurationSeconds, Elapsed + seconds);
            float elapsed = CookElapsed - previousCookElapsed;
            if (elapsed > 0f)
                Contribute(elapsed * percentagePerSecond);
            // The !Finished check keeps an end reached at 0 or 100 inside Contribute from being
            // overwritten by the 50 rule.
            if (!Finished && CookElapsed >= DurationSeconds)
            {
                Finished = true;
                Succeeded = Percentage >= 50f;
            }
        }

        public void Contribute(float percentage)
        {
            if (!Cooking || Finished || !float.IsFinite(percentage))
                return;
            Percentage = Math.Clamp(Percentage + percentage, 0f, 100f);
            if (Percentage is >= 100f or <= 0f)
            {
                Finished = true;
                Succeeded = Percentage >= 100f;
            }
        }
    }
}
