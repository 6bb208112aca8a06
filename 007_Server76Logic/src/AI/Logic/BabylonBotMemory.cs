/*
 * Keeps three per-directory stores of bot experience: recent death sites with their causes,
 * attack-style profiles per opponent, and outfit form lists per bot. Each store is loaded from its
 * own JSON file when the instance is built, and is saved by writing a temporary file and moving it
 * over the real one. Open shares one instance per full path, and a single lock guards all three
 * stores. Deaths feed StormLead and Dangerous, and opponent observations and losses feed
 * RecallOpponent. Opponent saves are throttled unless forced.
 */
using System.Text.Json;

namespace Server76.Logic.AI.Logic;

/// <summary>Small persistent memory for bot combat.</summary>
internal sealed class BabylonBotMemory
{
    /// <summary>
    /// Keyed by full file path with case-insensitive comparison, so spellings that differ only in
    /// letter case share one instance.
    /// </summary>
    private static readonly Dictionary<string, BabylonBotMemory> stores = new(StringComparer.OrdinalIgnoreCase);
    private readonly string path;
    private readonly object gate = new();
    private List<Death> deaths = [];
    private List<OpponentExperience> opponents = [];
    /// <summary>
    /// Set whenever a profile changes, and cleared only after a successful write, so a failed or
    /// throttled save is retried on a later flush.
    /// </summary>
    private bool opponentsDirty;
    private DateTime nextOpponentSave;
    private Dictionary<string, uint[]> outfits = new(StringComparer.OrdinalIgnoreCase);

    private string OutfitsPath
    {
        get
        {
            // Path.ChangeExtension adds the dot, so ".../BabylonBotMemory.json" becomes
            // ".../BabylonBotMemory.apparel.json".
            return Path.ChangeExtension(path, "apparel.json");
        }
    }

    private void LoadOutfits()
    {
        try
        {
            if (!File.Exists(OutfitsPath))
            {
                return;
            }

            Dictionary<string, uint[]> saved = JsonSerializer.Deserialize<Dictionary<string, uint[]>>(File.ReadAllText(OutfitsPath)) ?? new Dictionary<string, uint[]>();
            // Drops entries with an empty name, an empty list, or any zero form. The dictionary is
            // rebuilt because the deserialized one does not compare keys case-insensitively.
            outfits = new Dictionary<string, uint[]>((from p in saved
                where !string.IsNullOrEmpty(p.Key) && p.Value is { Length: > 0 } && p.Value.All((uint f) => f != 0)
                select p), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            Common.Logging.Write(Common.LogLevel.Access, "NW bot outfit memory load failed: {0}", new object[] { ex.Message });
        }
    }

    internal uint[]? RecallOutfit(string bot)
    {
        if (string.IsNullOrEmpty(bot))
        {
            return null;
        }

        lock (gate)
        {
            // Returns a copy, so a caller that edits the array cannot change the stored outfit.
            return outfits.TryGetValue(bot, out uint[]? legacy) ? legacy.ToArray() : null;
        }
    }

    internal void RememberOutfit(string bot, IReadOnlyCollection<uint> forms)
    {
        if (string.IsNullOrEmpty(bot) || forms == null || forms.Count == 0)
        {
            return;
        }

        lock (gate)
        {
            // Stores a copy and then rewrites the whole dictionary. If the save fails, the new
            // outfit stays in memory but the file keeps its previous contents.
            outfits[bot] = forms.ToArray();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(OutfitsPath)!);
                File.WriteAllText(OutfitsPath + ".tmp", JsonSerializer.Serialize(outfits));
                File.Move(OutfitsPath + ".tmp", OutfitsPath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Common.Logging.Write(Common.LogLevel.Access, "NW bot outfit memory save failed: {0}", new object[] { ex.Message });
            }
        }
    }

    internal BabylonBotMemory(string path)
    {
        this.path = path;
        try
        {
            if (File.Exists(path))
            {
                // Skips null records and non-finite coordinates, then keeps only the last 1024 in
                // file order, which matches the cap applied by Remember.
                deaths = (from d in JsonSerializer.Deserialize<List<Death>>(File.ReadAllText(path)) ?? []
                          where d != null && float.IsFinite(d.X) && float.IsFinite(d.Y) && float.IsFinite(d.Z)
                          select d).TakeLast<Death>(1024).ToList();
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            Common.Logging.Write(Common.LogLevel.Access, "NW bot memory load failed: {0}", new object[] { ex.Message });
        }
        // The three stores load independently, so a corrupt opponents file still leaves deaths and
        // outfits usable.
        LoadOpponents();
        LoadOutfits();
    }

    internal static BabylonBotMemory Open(string directory)
    {
        // Normalizing to a full path lets relative and absolute spellings of the same directory
        // reach the same cached instance.
        string path = Path.GetFullPath(Path.Combine(directory, "BabylonBotMemory.json"));
        lock (stores)
        {
            if (!stores.TryGetValue(path, out BabylonBotMemory? value))
            {
                stores[path] = value = new BabylonBotMemory(path);
            }
            return value;
        }
    }

    internal void Remember(string bot, uint location, System.Numerics.Vector3 position, string cause)
    {
        // Rejecting NaN or infinite coordinates keeps every stored point usable in the distance
        // checks made by Dangerous.
        if (!float.IsFinite(position.X) || !float.IsFinite(position.Y) || !float.IsFinite(position.Z))
        {
            return;
        }

        lock (gate)
        {
            deaths.Add(new Death(bot, location, position.X, position.Y, position.Z, cause));
            // Bot names match exactly here. Each bot keeps at most 32 deaths, and its earliest
            // entry is removed first, so a 33rd death evicts that bot's oldest one.
            while (deaths.Count((Death d) => d.Bot == bot) > 32)
            {
                deaths.RemoveAt(deaths.FindIndex((Death d) => d.Bot == bot));
            }
            // After the per-bot trim, the shared list is cut from the front so at most 1024 deaths
            // remain across all bots.
            if (deaths.Count > 1024)
            {
                deaths.RemoveRange(0, deaths.Count - 1024);
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The whole list is rewritten on every death, unlike opponent profiles, which are
                // throttled.
                File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(deaths));
                File.Move(path + ".tmp", path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Common.Logging.Write(Common.LogLevel.Access, "NW bot memory save failed: {0}", new object[] { ex.Message });
            }
        }
    }

    internal float StormLead(string bot)
    {
        lock (gate)
        {
            // Adds 15 for each storm death, capped at 90. For example, 4 storm deaths give 60, and
            // 6 or more give 90.
            return MathF.Min(90, deaths.Count((Death d) => d.Bot == bot && d.Cause == "storm") * 15f);
        }
    }

    internal bool Dangerous(string bot, uint location, System.Numerics.Vector3 position, string cause)
    {
        lock (gate)
        {
            // Needs the same bot, location and cause, and a stored point within 768 units. Squared
            // distances are compared so no square root is taken.
            return deaths.Any((Death d) => d.Bot == bot && d.Location == location && d.Cause == cause
                && System.Numerics.Vector3.DistanceSquared(position, new System.Numerics.Vector3(d.X, d.Y, d.Z)) < 768 * 768);
        }
    }

    private string OpponentsPath
    {
        get
        {
            return Path.ChangeExtension(path, "opponents.json");
        }
    }

    private void LoadOpponents()
    {
        try
        {
            if (File.Exists(OpponentsPath))
            {
                // Keeps profiles with exactly six finite, non-negative weights and non-negative
                // counts. Ordering by LastSeen makes TakeLast keep the 2048 most recently seen.
                opponents = (from p in JsonSerializer.Deserialize<List<OpponentExperience>>(File.ReadAllText(OpponentsPath)) ?? []
                             where p != null && !string.IsNullOrEmpty(p.Bot) && !string.IsNullOrEmpty(p.Opponent)
                                && p.Styles is { Length: 6 } && p.Styles.All((float s) => float.IsFinite(s) && s >= 0)
                                && p.Samples >= 0 && p.Losses >= 0
                             orderby p.LastSeen
                             select p).TakeLast<OpponentExperience>(2048).ToList();
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            Common.Logging.Write(Common.LogLevel.Access, "NW opponent memory load failed: {0}", new object[] { ex.Message });
        }
    }

    internal void ObserveOpponent(string bot, string opponent, AIBabylon.AttackStyle style)
    {
        // The style must index one of the six weight slots.
        if (string.IsNullOrEmpty(bot) || string.IsNullOrEmpty(opponent) || (int)style < 0 || (int)style > 5)
        {
            return;
        }

        lock (gate)
        {
            OpponentExperience? profile = opponents.FirstOrDefault((OpponentExperience p) => p.Bot == bot && p.Opponent == opponent);
            if (profile == null)
            {
                profile = new OpponentExperience
                {
                    Bot = bot,
                    Opponent = opponent,
                    Styles = new float[6]
                };
                opponents.Add(profile);
            }

            // Decays every weight by 0.85 before adding 1 to the observed style, so recent
            // behaviour dominates. Two hits on one style give 0.85+1 = 1.85, and no weight can
            // exceed about 6.67.
            for (int i = 0; i < profile.Styles.Length; i++)
            {
                profile.Styles[i] *= 0.85f;
            }
            profile.Styles[(int)style]++;
            profile.Samples = Math.Min(10000, profile.Samples + 1);
            profile.LastSeen = DateTime.UtcNow;

            // Only the most recently seen opponents are kept for each bot.
            while (opponents.Count((OpponentExperience p) => p.Bot == bot) > 64)
            {
                opponents.Remove(opponents.Where((OpponentExperience p) => p.Bot == bot).MinBy((OpponentExperience p) => p.LastSeen)!);
            }
            // Each call adds at most one profile, so removing one of the least recently seen keeps
            // the total at 2048.
            if (opponents.Count > 2048)
            {
                opponents.Remove(opponents.MinBy((OpponentExperience p) => p.LastSeen)!);
            }
            opponentsDirty = true;
            // Unforced, so this may be skipped by the 30-second throttle. The dirty flag then
            // keeps the change pending.
            FlushOpponents();
        }
    }

    internal OpponentLesson? RecallOpponent(string bot, string opponent)
    {
        lock (gate)
        {
            OpponentExperience? profile = opponents.FirstOrDefault((OpponentExperience p) => p.Bot == bot && p.Opponent == opponent);
            // A profile whose weights are all zero has no style to report, so it is treated as
            // unknown.
            if (profile == null || profile.Styles.Sum() <= 0)
            {
                return null;
            }
            // On ties, IndexOf picks the lowest index. Confidence is the winner's share, so
            // weights {0,1.85,0,1,0,0} give style 1 at 1.85/2.85 ≈ 0.65.
            int best = Array.IndexOf(profile.Styles, profile.Styles.Max());
            return new OpponentLesson((AIBabylon.AttackStyle)best, profile.Styles[best] / profile.Styles.Sum(), profile.Samples, profile.Losses);
        }
    }

    // Lifetime defeat evidence, separate from the rolling style window above.
    internal void RecordOpponentLoss(string bot, string opponent)
    {
        lock (gate)
        {
            OpponentExperience? profile = opponents.FirstOrDefault((OpponentExperience p) => p.Bot == bot && p.Opponent == opponent);
            if (profile == null)
            {
                return;
            }
            // Counts only for an existing profile, and the forced flush saves at once regardless
            // of the throttle.
            profile.Losses = Math.Min(10000, profile.Losses + 1);
            opponentsDirty = true;
            FlushOpponents(force: true);
        }
    }

    internal void FlushOpponents(bool force = false)
    {
        lock (gate)
        {
            // Skips the save when nothing changed, or when the call is unforced and the throttle
            // time has not yet arrived.
            if (!opponentsDirty || !force && DateTime.UtcNow < nextOpponentSave)
            {
                return;
            }
            // Advanced before the write, so a failed unforced save also waits 30 seconds before
            // the next unforced attempt.
            nextOpponentSave = DateTime.UtcNow.AddSeconds(30);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(OpponentsPath)!);
                File.WriteAllText(OpponentsPath + ".tmp", JsonSerializer.Serialize(opponents));
                File.Move(OpponentsPath + ".tmp", OpponentsPath, overwrite: true);
                opponentsDirty = false;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Common.Logging.Write(Common.LogLevel.Access, "NW opponent memory save failed: {0}", new object[] { ex.Message });
            }
        }
    }

    internal sealed class OpponentExperience
    {
        public string Bot { get; set; } = "";
        public string Opponent { get; set; } = "";
        /// <summary>
        /// Indexed by the attack style's integer value, 0 through 5.
        /// </summary>
        public float[] Styles { get; set; } = new float[6];
        public int Samples { get; set; }
        public int Losses { get; set; }
        public DateTime LastSeen { get; set; }
    }

    internal readonly record struct OpponentLesson(AIBabylon.AttackStyle Style, float Confidence, int Samples, int Losses)
    {
        /// <summary>
        /// Needs at least 3 samples and a 0.55 share. The 0.65 example above with only 2 samples is
        /// not reliable.
        /// </summary>
        internal bool Reliable => Samples >= 3 && Confidence >= 0.55f;
    }

    /// <summary>
    /// Cause is compared exactly, and StormLead counts only "storm".
    /// </summary>
    internal sealed record Death(string Bot, uint Location, float X, float Y, float Z, string Cause);
}
