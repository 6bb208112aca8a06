using System;
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.World.Managers
{
    /// <summary>
    /// The per-world difficulty multipliers.
    /// </summary>
    public sealed class DifficultyProfile
    {
        public DifficultyLevel Level { get; init; } = DifficultyLevel.Normal;
        public float AiHealthMult { get; init; } = 1f;
        public float AiAimAccuracyMult { get; init; } = 1f;
        public float AiTargetingMult { get; init; } = 1f;
        public float AiDetectionSpeedMult { get; init; } = 1f;
        public float XpKillMult { get; init; } = 1f;
        public float XpQuestMult { get; init; } = 1f;
        public float ContainerLootMult { get; init; } = 1f;
        /// <summary>Only Insanity sets this – death deletes the character.</summary>
        public bool PermaDeath { get; init; }
    }

    /// <summary>
    /// Owns the active difficulty for one world. Difficulty is server-wide
    /// (Settings.Instance.Difficulty) and is applied to world types PvE and
    /// Story only – all other worlds run at Normal.
    /// </summary>
    public class DifficultyManager
    {
        /// <summary>
        /// GetProfile indexes this array by the enum's integer value, so entries must stay in
        /// DifficultyLevel order. Nightmare and Insanity differ only in PermaDeath.
        /// </summary>
        private static readonly DifficultyProfile[] Profiles =
        {
            new DifficultyProfile { Level = DifficultyLevel.Easy, AiHealthMult = 0.65f, AiAimAccuracyMult = 0.60f, AiTargetingMult = 0.75f, AiDetectionSpeedMult = 0.60f, XpKillMult = 1.25f, XpQuestMult = 1.25f, ContainerLootMult = 1.35f },
            new DifficultyProfile { Level = DifficultyLevel.Normal },
            new DifficultyProfile { Level = DifficultyLevel.Hard,      AiHealthMult = 1.50f, AiAimAccuracyMult = 1.40f, AiTargetingMult = 1.20f, AiDetectionSpeedMult = 1.35f, XpKillMult = 1.10f, XpQuestMult = 1.10f, ContainerLootMult = 0.85f },
            new DifficultyProfile { Level = DifficultyLevel.Nightmare, AiHealthMult = 2.25f, AiAimAccuracyMult = 1.90f, AiTargetingMult = 1.45f, AiDetectionSpeedMult = 1.75f, XpKillMult = 1.25f, XpQuestMult = 1.25f, ContainerLootMult = 0.70f },
            new DifficultyProfile { Level = DifficultyLevel.Insanity,  AiHealthMult = 2.25f, AiAimAccuracyMult = 1.90f, AiTargetingMult = 1.45f, AiDetectionSpeedMult = 1.75f, XpKillMult = 1.25f, XpQuestMult = 1.25f, ContainerLootMult = 0.70f, PermaDeath = true },
        };

        /// <summary>
        /// This depends on Normal being the second entry of Profiles.
        /// </summary>
        private static readonly DifficultyProfile NormalProfile = Profiles[1];

        // Perma death waits this long before disconnecting the player.
        private const double PermaDeathDisconnectSeconds = 10;

        private readonly WorldStateService world;

        public DifficultyLevel Level { get; private set; }
        public DifficultyProfile Profile { get; private set; }

        /// <summary>True when this world honours the configured difficulty (PvE / Story).</summary>
        public bool Applies { get; private set; }

        public static DifficultyProfile GetProfile(DifficultyLevel level)
        {
            int index = (int)level;
            // Out-of-range enum values fall back to Normal instead of throwing.
            return index >= 0 && index < Profiles.Length ? Profiles[index] : NormalProfile;
        }

        /// <summary>Whether a world type honours difficulty at all.</summary>
        public static bool AppliesTo(WorldTypes worldType)
        {
            return worldType == WorldTypes.PvE || worldType == WorldTypes.Story;
        }

        public DifficultyManager(WorldStateService worldStateService)
        {
            world = worldStateService;
            // With no Settings instance, the world starts at Normal.
            Apply(Settings.Instance?.Difficulty ?? DifficultyLevel.Normal);
        }

        /// <summary>(Re)build the active profile from the given level.</summary>
        public void Apply(DifficultyLevel level)
        {
            Level = level;
            // This is recomputed on every Apply from the world type, so re-applying follows the
            // current world type.
            Applies = AppliesTo(world.WorldType);
            // Level keeps the configured value even when it is not applied, so Level can differ
            // from Profile.Level.
            Profile = Applies ? GetProfile(level) : NormalProfile;

            if (Applies)
            {
                Logging.Write(LogLevel.Info,
                    "Difficulty: {0} (AI health x{1}, aim x{2}, targeting x{3}, detection x{4}, kill XP x{5}, quest XP x{6}, loot x{7}{8})",
                    Level, Profile.AiHealthMult, Profile.AiAimAccuracyMult, Profile.AiTargetingMult,
                    Profile.AiDetectionSpeedMult, Profile.XpKillMult, Profile.XpQuestMult, Profile.ContainerLootMult,
                    Profile.PermaDeath ? ", PERMADEATH" : string.Empty);
            }
            else
            {
                Logging.Write(LogLevel.Info, "Difficulty: {0} configured but not applied in {1} — running Normal.",
                    level, world.WorldType);
            }
        }

        /// <summary>
        /// These read the current Profile, so they reflect the latest Apply.
        /// </summary>
        public float AiHealthMult => Profile.AiHealthMult;
        public float AiAimAccuracyMult => Profile.AiAimAccuracyMult;
        public float AiTargetingMult => Profile.AiTargetingMult;
        public float AiDetectionSpeedMult => Profile.AiDetectionSpeedMult;
        public float ContainerLootMult => Profile.ContainerLootMult;
        public bool PermaDeath => Profile.PermaDeath;

        /// <summary>XP multiplier for a source – other sources get 1.</summary>
        public float XpMultFor(XPSource source)
        {
            switch (source)
            {
                case XPSource.Kill:
                    return Profile.XpKillMult;
                case XPSource.Quest:
                    return Profile.XpQuestMult;
                default:
                    // Sources other than Kill and Quest are never scaled by difficulty.
                    return 1f;
            }
        }

        /// <summary>
        /// Delete the character that just died (Insanity perma death) and
        /// disconnect the session after a delay.
        /// </summary>
        public void HandlePermaDeath(AccountSession session, string reason)
        {
            // Without a player or account there is nothing to delete, and no disconnect is
            // scheduled either.
            if (session?.PlayerSession == null || session.AccountInfo == null)
                return;

            uint accountId = session.AccountInfo.Id;
            uint characterId = session.PlayerSession.Id;

            Logging.Write(LogLevel.Info,
                "PERMADEATH: deleting character {0} (id {1}, account {2}) — died to '{3}'",
                session.PlayerSession.Name, characterId, accountId, reason);

            try
            {
                // A service that comes back null is skipped without an error. If the account
                // deletion throws, the save-state deletion does not run.
                ServiceHost.GetService<AccountService>(assertEnabled: true, assertInitialized: false)?
                    .DeletePlayer(accountId, characterId);
                ServiceHost.GetService<SaveStateService>(assertEnabled: true, assertInitialized: false)?
                    .DeletePlayer(accountId, characterId);
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Error, "PERMADEATH: failed deleting character {0}/{1} - {2}",
                    accountId, characterId, ex);
            }

            // The disconnect is scheduled even when deletion failed, so the player is always
            // dropped once the ids are known.
            world.TimerService.CreateTimer(PermaDeathDisconnectSeconds,
                (uint id) => session.Disconnect(false, "permadeath"));
        }

        /// <summary>
        /// Scale a spawn count by a multiplier, rounding the fractional part up
        /// with that probability; the result is at least 1. Non-positive counts
        /// or multipliers and a neutral multiplier come back unchanged.
        /// </summary>
        public static int ScaleCount(int count, float mult)
        {
            // The tolerance treats float noise around 1 as neutral, so such counts are returned
            // without a random roll.
            if (count <= 0 || mult <= 0f || Math.Abs(mult - 1f) < 0.0001f)
                return count;

            float scaled = count * mult;
            int floor = (int)Math.Floor(scaled);
            // This rounds up with a probability equal to the fraction, so the average matches the
            // scaled value. For example, 3 × 1.5 = 4.5 gives 4 or 5 with even odds.
            if (Server76.Common.MersenneRandom.RandomFloat() < scaled - floor)
                floor++;

            // A positive count never scales to zero. For example, 2 × 0.1 = 0.2 still yields at
            // least 1.
            return Math.Max(1, floor);
        }
    }
}
