/*
 * Generates a deterministic set of launch-code puzzles each week for three silos and keeps
 * players' quests, inventories, spawned officers and silo boards in step with it. ComputeWeek
 * seeds one Random per silo from a persisted salt, a reroll counter and the week index, and
 * ComputeSilo draws a keyword, cipher alphabet, code word, eight digits and a page shuffle from
 * it. Init loads or creates the save and computes the week; Tick then runs every two seconds. On
 * each pass it rolls the week when the index changes, sends quest instances to newly loaded
 * players, restamps or deletes code items, keeps 24 officer slots filled and animates the boards.
 * The instance ids, printed-solution records and generation number live in SaveData, which
 * RollWeek resets together before it persists. TryPrintSolution hands out a solution page only
 * after the decryption window, once per player per generation, to a holder of all eight pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Services.ServiceClasses.SaveState;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using Quests = Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests;
using RaceList = Server76.Logic.Common.FormIDRemapper.FormIndexLists.RaceList;
using NPCs = Server76.Logic.Common.FormIDRemapper.FormIndexLists.NPCs;

namespace Server76.Logic.EventQuestsContainer
{
    /// <summary>
    /// "Nuke Codes": every week each of the three silos (Alpha / Bravo / Charlie) gets its own
    /// keyword, cipher alphabet, code word and eight-digit launch code. Eight code pages per silo
    /// are carried by spawned officers; holding all eight lets a player print the silo's solution.
    /// </summary>
    public class Nuke_Codes : QuestBase
    {
        /// <summary>
        /// Used by Active to find the running quest and as QuestFormID in the message boxes sent by
        /// ShowSiloMessage.
        /// </summary>
        public const uint FormId = 0x3DA647; // QUST
        /// <summary>
        /// Sizes every per-silo array here; SiloNames, CodePageBooks, SolutionBooks, SiloLocations
        /// and Boards must each hold this many entries.
        /// </summary>
        public const int SiloCount = 3;
        /// <summary>
        /// Serves both as the number of code pages per silo and as the launch-code length, so the
        /// code-word filter, Code, PageLetters and PageDigits all depend on it.
        /// </summary>
        public const int PageCount = 8;

        // ---- data -------------------------------------------------------------------------------

        private static readonly string[] SiloNames = { "Alpha", "Bravo", "Charlie" };

        /// <summary>[silo][page] code page book form ids.</summary>
        public static readonly uint[][] CodePageBooks =
        {
            new uint[] { 0x3DA648, 0x3DA649, 0x3DA64A, 0x3DA64B, 0x3DA64C, 0x3DA64D, 0x3DA64E, 0x3DA64F },
            new uint[] { 0x4DE233, 0x4DE234, 0x4DE235, 0x4DE236, 0x4DE237, 0x4DE238, 0x4DE239, 0x4DE23A },
            new uint[] { 0x4DE23B, 0x4DE23C, 0x4DE23D, 0x4DE23E, 0x4DE23F, 0x4DE240, 0x4DE241, 0x4DE242 },
        };
        /// <summary>Solution page book form id per silo.</summary>
        public static readonly uint[] SolutionBooks = { 0x3E036B, 0x523DA5, 0x523DA6 };

        /// <summary>Silo location form id per silo.</summary>
        private static readonly uint[] SiloLocations = { 0x921AE, 0x92213, 0x92214 };

        /// <summary>LetterA..LetterZ are consecutive form ids.</summary>
        private const uint LetterA = 0x3CD04A;
        /// <summary>
        /// LetterForm returns this for any character outside A-Z, such as the spaces that pad
        /// keyword slots.
        /// </summary>
        private const uint LetterBlank = 0x3E036D;
        /// <summary>
        /// Pairs by slot index with CodePageAliases: BuildAliases puts the glyph that page slot
        /// shows in this alias and the page book in the other one.
        /// </summary>
        private static readonly uint[] CodePageLetterAliases = { 0, 16, 17, 18, 19, 20, 21, 22 };

        /// <summary>Code page aliases, one per page slot.</summary>
        private static readonly uint[] CodePageAliases = { 8, 23, 24, 25, 26, 27, 28, 29 };

        /// <summary>
        /// Shown by CheckInventory whenever it deletes at least one expired code item from a
        /// player.
        /// </summary>
        private const uint ExpireMessage = 0x3DA742;
        /// <summary>
        /// Shown both while decryption is still in progress and when the player lacks some code
        /// pages.
        /// </summary>
        private const uint SolutionUnavailableMessage = 0x3E034E;
        /// <summary>
        /// Shown when the player's key is already in this silo's Printed list for the current
        /// generation.
        /// </summary>
        private const uint SolutionAlreadyPrintedMessage = 0x3E034D;

        /// <summary>
        /// Bound to the silo's location form in BuildAliases.
        /// </summary>
        private const uint MissileSiloAlias = 65;
        /// <summary>
        /// BuildAliases fills 26 consecutive aliases (75..100), one per cipher-alphabet position.
        /// </summary>
        private const uint CipherAlphabetAliasBase = 75; // ..+25
        /// <summary>
        /// BuildAliases fills KeywordSlots consecutive aliases (102..117) and pads past the
        /// keyword's end with the blank letter.
        /// </summary>
        private const uint KeywordAliasBase = 102;       // ..+15
        /// <summary>
        /// Serves both as the alias bound to the solution book and as the stamp alias written on a
        /// printed solution item.
        /// </summary>
        private const uint SolutionPagesAlias = 122;

        /// <summary>
        /// ComputeSilo picks one per silo per week; repeated letters such as the second E in
        /// ENCLAVE count once in the cipher alphabet but still show on the board.
        /// </summary>
        private static readonly string[] Keywords =
        {
            "ENCLAVE", "MODUS", "APPALACHIA", "SCORCHBEAST", "VAULTTEC", "WHITESPRING", "RESPONDERS",
            "BROTHERHOOD", "MOTHMAN", "FLATWOODS", "CHARLESTON", "MORGANTOWN", "WATOGA", "HARPERSFERRY",
            "GRAFTON", "FISSURE", "ATOMICS", "RADIATION", "OVERSEER", "SENTINEL", "LIBERTY", "PATRIOT",
            "EAGLE", "THUNDER", "PHOENIX", "SHEPHERD", "CROSSBOW", "AVALANCHE", "LANTERN", "RECLAMATION",
            "MONONGAH", "SUGARGROVE", "SPRUCEKNOB",
        };

        /// <summary>Locations never used as officer spawn points.</summary>
        private static readonly HashSet<uint> ExcludedLocations = new HashSet<uint>
        {
            0x921AE,
            0x92214,
            0x92213,
            0x129906,
            0x95004,
        };

        /// <summary>Code words: eight different letters A-Z each.</summary>
        private static readonly string[] CodeWords =
            new[]
            {
                "BLACKOUT", "FLAMINGO", "PATHOGEN", "VAULTING", "HOSPITAL", "JUNKYARD", "COWARDLY",
                "EMPATHIC", "FRACTION", "AUTHORED", "OUTBREAK", "DOMINATE", "HYDROGEN", "PLUTONIC",
                "CRUMPLED", "BUCKSHOT", "SPECTRUM", "PROVINCE", "COMPILED", "BIRTHDAY", "DISTANCE",
                "MONARCHY", "FIGHTERS", "STOCKADE", "UNLOCKED", "SHIPYARD", "DUCKLING", "BRACKETS",
                "CHAMPION", "DOGHOUSE",
            }.Where(w => w.Length == PageCount && w.Distinct().Count() == w.Length && w.All(c => c >= 'A' && c <= 'Z')).ToArray();

        /// <summary>Number of keyword letter aliases; shorter keywords leave the rest blank.</summary>
        private const int KeywordSlots = 16;

        // ---- boards -----------------------------------------------------------------------------

        /// <summary>Master, Inactive, Inprogress, Complete refrs for one silo.</summary>
        private sealed record Board(uint Master, uint Inactive, uint Inprogress, uint Complete);

        /// <summary>
        /// Indexed by silo. RefreshBoards follows the Master's linked-ref chain to find the card
        /// objects, and enables exactly one of the other three refs to match the decryption state.
        /// </summary>
        private static readonly Board[] Boards =
        {
            new(0x234304, 0x52BD7F, 0x52BD80, 0x52BD7E),
            new(0x04BC3F, 0x04A423, 0x04BC33, 0x04A422),
            new(0x044CE7, 0x043C21, 0x044CE8, 0x043C42),
        };

        public enum DecryptionState
        {
            /// <summary>
            /// GetDecryptionState returns this only for an out-of-range silo, and BoardText renders
            /// it as an empty string, which blanks every card.
            /// </summary>
            Inactive,
            /// <summary>
            /// The first DecryptionMinutes after the week starts, while the board reveals the
            /// keyword one letter at a time.
            /// </summary>
            Inprogress,
            /// <summary>
            /// The state from DecryptionMinutes after the week starts until the week ends; printing
            /// is allowed only in this state.
            /// </summary>
            Complete
        }

        /// <summary>
        /// The outcome of TryPrintSolution, which checks its conditions in the order decryption,
        /// already printed, then pages.
        /// </summary>
        public enum PrintResult
        {
            Printed,
            Unavailable,
            AlreadyPrinted,
            /// <summary>
            /// The player holds fewer than PageCount of this silo's code-page books.
            /// </summary>
            MissingPages
        }

        // ---- state ------------------------------------------------------------------------------

        public sealed class SiloCodes
        {
            /// <summary>
            /// The index into every per-silo table here, 0..SiloCount-1.
            /// </summary>
            public int Silo;
            public string SiloName;
            /// <summary>
            /// Sets the cipher alphabet and the board text; the board shows it whole, repeated
            /// letters included.
            /// </summary>
            public string Keyword;
            /// <summary>26 cipher glyphs; index = letter - 'A'.</summary>
            public string CipherAlphabet;
            /// <summary>
            /// Holds PageCount distinct letters A-Z. Position n of the word pairs with digit
            /// Code[n], so the word's letter order gives the code's digit order.
            /// </summary>
            public string Word;
            /// <summary>
            /// One digit 0-9 per code position, with repeats allowed; TryValidateLaunchCode
            /// compares entered digits against it in order.
            /// </summary>
            public int[] Code = new int[PageCount];
            /// <summary>
            /// Joins the digits with no separator, so {3,0,7,1,1,9,2,5} becomes "30711925".
            /// </summary>
            public string CodeString => string.Concat(Code);
            /// <summary>Per code-page slot: the cipher glyph that page shows and its digit.</summary>
            public char[] PageLetters = new char[PageCount];
            /// <summary>
            /// PageDigits[slot] is the digit at the same hidden word position as PageLetters[slot],
            /// and each one goes out as text variable id slot.
            /// </summary>
            public int[] PageDigits = new int[PageCount];
        }

        /// <summary>
        /// One week's codes for all silos, always built together by ComputeWeek.
        /// </summary>
        public sealed class WeekCodes
        {
            public int WeekIndex;
            /// <summary>
            /// Start of the decryption window used by GetDecryptionState and BoardText.
            /// </summary>
            public DateTime StartsUtc;
            /// <summary>
            /// Equals the next week's StartsUtc, so consecutive weeks meet with no gap.
            /// </summary>
            public DateTime EndsUtc;
            public SiloCodes[] Silos = new SiloCodes[SiloCount];
        }

        /// <summary>
        /// Week 0 starts at this UTC instant, and every later boundary is a whole number of weeks
        /// after it, so resets always fall on the same weekday and hour.
        /// </summary>
        private static readonly DateTime WeekAnchor = new(2024, 1, 2, 16, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Locations carrying this keyword are skipped when building officer spawn points.
        /// </summary>
        private const uint LocTypeSettlementKeyword = 0x22611;
        /// <summary>
        /// The only location reference type FindEdgeMarker accepts as a spawn marker.
        /// </summary>
        private const uint LocationEdgeMarkerRefType = 0x38C13;
        /// <summary>
        /// Serialized to NukeCodes.json. A nonzero Salt is what marks a file as valid, so a zero
        /// salt is never generated.
        /// </summary>
        private sealed class SaveData
        {
            /// <summary>
            /// Drawn once per save file, so different servers get different weeks while one server
            /// can recompute any week.
            /// </summary>
            public int Salt { get; set; }
            /// <summary>Offset folded into the week's seed; raised by each console reroll.</summary>
            public int Reroll { get; set; }
            /// <summary>Reset generation the printed set and instance ids belong to.</summary>
            public int Generation { get; set; }
            /// <summary>Per silo, the player keys that have printed its solution this generation.</summary>
            public Dictionary<int, List<uint>> Printed { get; set; } = new();
            /// <summary>Quest instance ids minted for the current <see cref="Generation"/>.</summary>
            public List<uint> GenerationInstanceIds { get; set; } = new();
        }

        /// <summary>Quest instance id per silo for the current generation; zero until allocated.</summary>
        private readonly uint[] instanceIds = new uint[SiloCount];

        /// <summary>
        /// The NPC base form spawned for every officer slot.
        /// </summary>
        private const uint LvlNukeCodeOfficerScorched = 0x3DA73A;

        /// <summary>
        /// Delay after an officer dies or its object disappears before the slot spawns again.
        /// </summary>
        private const float OfficerRespawnMinutes = 10f;
        /// <summary>
        /// Length of the decryption window measured from the week's start; it applies to all silos
        /// at once.
        /// </summary>
        private const float DecryptionMinutes = 30f;

        /// <summary>A candidate officer spawn point: location, its edge marker, cell and position.</summary>
        private sealed class SpawnPoint
        {
            /// <summary>
            /// The location form, used only in the spawn log line.
            /// </summary>
            public uint LocationForm;
            public uint MarkerRef;
            /// <summary>
            /// Exterior cell found from the marker's grid coordinates and passed as the spawn cell.
            /// </summary>
            public uint CellId;
            public Vector3 Position;
        }

        /// <summary>
        /// There is one slot per (silo, page) pair, 24 in all, and each carries one code-page book.
        /// </summary>
        private sealed class OfficerSlot
        {
            public int Silo;
            public int Slot;
            public Actor Actor;
            /// <summary>
            /// The earliest time MaintainOfficers may try to spawn this slot again.
            /// </summary>
            public DateTime RespawnAtUtc;
        }

        /// <summary>
        /// The most recently initialized instance, which lets the static GetCurrentWeekForDisplay
        /// use the in-memory save instead of rereading the file.
        /// </summary>
        private static Nuke_Codes Live;
        private SaveData save;
        private WeekCodes week;
        /// <summary>
        /// Built on the first spawn and then reused for the life of this instance.
        /// </summary>
        private List<SpawnPoint> candidatePool;

        // ---- code generation --------------------------------------------------------------------

        public static int WeekIndexOf(DateTime utcNow) => (int)Math.Floor((utcNow - WeekAnchor).TotalDays / 7);

        /// <summary>
        /// The inverse of WeekIndexOf, which floors, so WeekStart(2) is the anchor plus 14 days and
        /// times before the anchor fall in negative weeks.
        /// </summary>
        public static DateTime WeekStart(int weekIndex) => WeekAnchor.AddDays(7 * weekIndex);

        /// <summary>
        /// Deterministic per (salt, reroll, week): the same week always has the same codes.
        /// </summary>
        public static WeekCodes ComputeWeek(int salt, int reroll, int weekIndex)
        {
            // EndsUtc is computed as the next week's start, so every instant belongs to exactly
            // one week.
            var week = new WeekCodes
            {
                WeekIndex = weekIndex,
                StartsUtc = WeekStart(weekIndex),
                EndsUtc = WeekStart(weekIndex + 1)
            };

            for (int silo = 0; silo < SiloCount; silo++)
            {
                // The seed mixes salt, reroll, week index and silo, so changing any one of them
                // gives a different Random stream; the term silo * 7919 + 13 separates the three
                // silos within a week.
                int seed = salt;
                seed = seed * 486187739 + reroll;
                seed = seed * 486187739 + weekIndex;
                seed = seed * 486187739 + silo * 7919 + 13;
                // A seeded Random yields the same sequence for the same seed, which is what lets
                // the same week be recomputed after a restart or by GetCurrentWeekForDisplay.
                week.Silos[silo] = ComputeSilo(silo, new Random(seed));
            }

            return week;
        }

        /// <summary>
        /// Draws from rng in a fixed order: keyword, word, eight digits, then the shuffle.
        /// Reordering or adding draws would change the codes of every week for existing saves.
        /// </summary>
        private static SiloCodes ComputeSilo(int silo, Random rng)
        {
            var codes = new SiloCodes
            {
                Silo = silo,
                SiloName = SiloNames[silo],
                Keyword = Keywords[rng.Next(Keywords.Length)],
                Word = CodeWords[rng.Next(CodeWords.Length)],
            };

            // Derived from the keyword alone, with no random draw.
            codes.CipherAlphabet = BuildCipherAlphabet(codes.Keyword);

            // Each position gets an independent digit 0-9, so a code such as 44017744 is possible.
            for (int n = 0; n < PageCount; n++)
                codes.Code[n] = rng.Next(10);

            // Each page slot gets a shuffled position in the code word.
            int[] pages = Enumerable.Range(0, PageCount).ToArray();
            // A Fisher-Yates shuffle that leaves pages as a permutation mapping each page slot to
            // a hidden position in the word and code.
            for (int i = pages.Length - 1; i > 0; i--)
            {
                // The upper bound i + 1 lets an element stay in place, which every permutation
                // needs.
                int j = rng.Next(i + 1);
                (pages[i], pages[j]) = (pages[j], pages[i]);
            }

            // For example, with pages[0] = 5, slot 0's page shows the enciphered Word[5] and
            // carries Code[5]. Deciphering all eight letters and sorting them into word order puts
            // the digits in code order.
            for (int slot = 0; slot < PageCount; slot++)
            {
                int n = pages[slot];
                codes.PageLetters[slot] = Encrypt(codes.CipherAlphabet, codes.Word[n]);
                codes.PageDigits[slot] = codes.Code[n];
            }

            return codes;
        }

        /// <summary>Keyword letters in order (repeats dropped), then the rest of A-Z.</summary>
        public static string BuildCipherAlphabet(string keyword)
        {
            // The result is always 26 letters, each A-Z once: the keyword's first occurrences,
            // then the remaining letters. For example, MODUS gives MODUSABCEFGHIJKLNPQRTVWXYZ.
            var result = new List<char>();
            // A null keyword yields plain A-Z. Non-letters are dropped and lower case is folded to
            // upper case first.
            foreach (char c in (keyword ?? "").ToUpperInvariant().Concat("ABCDEFGHIJKLMNOPQRSTUVWXYZ"))
                if (c is >= 'A' and <= 'Z' && !result.Contains(c))
                    result.Add(c);
            return new string(result.ToArray());
        }

        /// <summary>
        /// Indexes the alphabet by the plain letter's offset from 'A', so plain must be A-Z; for
        /// example, 'C' with the MODUS alphabet gives 'D'.
        /// </summary>
        private static char Encrypt(string cipherAlphabet, char plain) => cipherAlphabet[plain - 'A'];

        /// <summary>
        /// Packs week and reroll into one number. For example, week 10 with reroll 3 gives 643;
        /// rerolls repeat every 64 within a week, because only the low six bits are kept.
        /// </summary>
        private static int GenerationOf(int weekIndex, int reroll) => weekIndex * 64 + (reroll & 63);

        private static string SavePath => Path.Combine(Settings.Instance.ServerDataPath, "World", "NukeCodes.json");

        /// <summary>
        /// An unreadable file, a file whose Salt is zero and a missing file all count as absent. It
        /// then returns null, or a fresh salt when createIfMissing is set; nothing is written here.
        /// </summary>
        private static SaveData LoadSave(bool createIfMissing)
        {
            try
            {
                if (File.Exists(SavePath))
                {
                    var saved = Json.Deserialize<SaveData>(File.ReadAllText(SavePath));
                    if (saved is { Salt: not 0 })
                    {
                        // JSON without these lists deserializes them as null, and later Clear and
                        // Add calls need real lists.
                        saved.Printed ??= new();
                        saved.GenerationInstanceIds ??= new();
                        return saved;
                    }
                }
            }
            catch (Exception e) { Logging.Write(LogLevel.Error, "Nuke_Codes: failed to read {0}: {1}", SavePath, e.Message); }

            // GetCurrentWeekForDisplay passes false so that merely viewing never creates a save.
            if (!createIfMissing)
                return null;

            // Next can return 0, which would mark the save as invalid on the next load, so it
            // redraws until the salt is nonzero.
            int salt = 0;
            while (salt == 0) salt = Random.Shared.Next(int.MinValue, int.MaxValue);
            return new SaveData { Salt = salt };
        }

        /// <summary>
        /// Failures are logged and swallowed, so the in-memory state keeps running even if the file
        /// is stale.
        /// </summary>
        private void Persist()
        {
            try
            {
                // Needed on the first write, when the World folder may not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
                var serialized = Json.Serialize(save);
                AtomicSaveFile.Write(SavePath, serialized, true);
            }
            catch (Exception e)
            {
                Logging.Write(LogLevel.Error, "Nuke_Codes: failed to save {0}: {1}", SavePath, e.Message);
            }
        }

        /// <summary>
        /// Returns null when no quest is live and no valid save exists; otherwise it recomputes the
        /// current week from the salt and reroll.
        /// </summary>
        public static WeekCodes GetCurrentWeekForDisplay()
        {
            var saved = Live?.save ?? LoadSave(false);

            return saved == null ? null : ComputeWeek(saved.Salt, saved.Reroll, WeekIndexOf(DateTime.UtcNow));
        }

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = Quests.Quest_Event_NukeCodes;
            base.Init(eventData);

            // Creates the salt on the first run; the Persist call below writes it so later runs
            // reproduce the same weeks.
            save = LoadSave(true);
            week = ComputeWeek(save.Salt, save.Reroll, WeekIndexOf(DateTime.UtcNow));

            // When the week or the reroll changed while the server was down, the printed records
            // and old instance ids are dropped, and CheckInventory then deletes items stamped with
            // those ids.
            int generation = GenerationOf(week.WeekIndex, save.Reroll);
            if (save.Generation != generation)
            {
                save.Generation = generation;
                save.Printed.Clear();
                save.GenerationInstanceIds.Clear();
            }

            Persist();
            // Set only after the save is loaded and persisted, so GetCurrentWeekForDisplay reads a
            // consistent save from this point on.
            Live = this;
            Logging.Write(LogLevel.Always, "Nuke_Codes: week {0} codes — {1}", week.WeekIndex,
                string.Join(", ", week.Silos.Select(s => $"{s.SiloName} {s.CodeString} (keyword {s.Keyword})")));
        }

        /// <summary>
        /// Starts at zero, so the first Tick does a full pass immediately.
        /// </summary>
        private float refreshTimer;

        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);
            // Accumulates frame deltas and runs the body once per two seconds of game time.
            refreshTimer -= deltaTime;
            if (refreshTimer > 0f)
                return;
            refreshTimer = 2f;

            try
            {
                // The week rollover is noticed here, within two seconds of the boundary while the
                // quest ticks.
                if (WeekIndexOf(DateTime.UtcNow) != week.WeekIndex)
                    RollWeek("weekly reset");

                // Only actors with a player session and an inventory that finished loading more
                // than three seconds ago are handled.
                var players = WorldState.ActorManager.GetPeers()
                    .Select(p => p?.ActiveActor)
                    .Where(a => a?.Session?.PlayerSession != null && a.Inventory != null
                        && a.LoadingCompleteSince != DateTime.MinValue
                        && (DateTime.UtcNow - a.LoadingCompleteSince).TotalSeconds > 3)
                    .ToList();

                // Players who left are dropped so that, if they return, they get the quest
                // instances sent again.
                syncedPlayers.RemoveWhere(a => !players.Contains(a));
                foreach (var player in players)
                {
                    // Add is true only the first time a player is seen, so quest instances go out
                    // once per player per set of codes.
                    if (syncedPlayers.Add(player))
                        SendInstances(player);
                    // Runs every pass, so a page picked up from an officer or a traded item is
                    // restamped or expired within two seconds.
                    CheckInventory(player);
                }

                // Officers are spawned and respawned only while at least one player qualifies.
                if (players.Count > 0)
                    MaintainOfficers();

                RefreshBoards();
                LC080_MSiloMapLightScript.RefreshAll(WorldState);
                EN07_FissureMarkerStateScript.RefreshAll(WorldState);
            }
            catch (Exception e)
            {
                // Errors are logged rather than thrown, so the next pass retries from the same
                // state.
                Logging.Write(LogLevel.Error, "Nuke_Codes: tick failed: {0}", e);
            }
        }

        /// <summary>
        /// Clears every piece of per-generation state. Saving after the clear keeps the file in
        /// step, and emptying syncedPlayers makes every online player receive the new instances on
        /// the next pass.
        /// </summary>
        private void RollWeek(string reason)
        {
            week = ComputeWeek(save.Salt, save.Reroll, WeekIndexOf(DateTime.UtcNow));
            save.Generation = GenerationOf(week.WeekIndex, save.Reroll);
            save.Printed.Clear();
            save.GenerationInstanceIds.Clear();
            // Zeroed ids make InstanceId mint fresh ones, so items stamped with older ids fail
            // CheckInventory.
            Array.Clear(instanceIds);
            Persist();
            // Removes living officers, whose pages belong to the old codes; MaintainOfficers then
            // rebuilds all slots.
            ClearOfficers();
            // Null board states and masters force RefreshBoards to reapply the enabled refs and
            // card animations.
            Array.Clear(boardState);
            Array.Clear(boardMaster);
            cardShows.Clear();
            syncedPlayers.Clear();
            Logging.Write(LogLevel.Always, "Nuke_Codes: {0} — week {1} codes {2}", reason, week.WeekIndex,
                string.Join(", ", week.Silos.Select(s => $"{s.SiloName} {s.CodeString} (keyword {s.Keyword}, word {s.Word})")));
        }

        /// <summary>
        /// Keeps the week index but changes the seed, giving new codes and a new generation
        /// straight away.
        /// </summary>
        public WeekCodes Reroll()
        {
            save.Reroll++;
            RollWeek("rerolled from console");
            return week;
        }

        public WeekCodes CurrentWeek => week;

        /// <summary>
        /// Falls back to 0 when there is no player session, so all such actors share one entry in
        /// Printed.
        /// </summary>
        private uint PlayerKey(Actor actor) => actor.Session?.PlayerSession?.Id ?? 0;

        // ---- player state -----------------------------------------------------------------------

        private void CheckInventory(Actor actor)
        {
            // Counts deleted items, so a player gets at most one expiry message per pass.
            int expired = 0;
            foreach (InventoryItemNetworkData item in actor.Inventory.GetAllItems())
            {
                // Only code-page and solution books for any silo are examined; all other items are
                // left alone.
                if (!TryClassifyItem(item.ItemFormID, out int silo, out uint alias))
                    continue;

                // An item survives if any of its stamps is a current instance id or one minted
                // earlier in this generation, which covers ids from before a restart.
                var stamps = item.QuestInstanceAndAliasID?.list;
                if (stamps != null && stamps.Count > 0
                    && stamps.Keys.Any(id => instanceIds.Contains(id) || save.GenerationInstanceIds.Contains(id)))
                {
                    // Rewrites the stamp to the current instance and the alias for that book.
                    Stamp(actor.Inventory, item, silo, alias);
                }
                else
                {
                    // Items with no stamp, or only stamps from an older generation, are deleted.
                    actor.Inventory.DeleteItem(item.SerializeID, true);
                    expired++;
                }
            }

            if (expired > 0)
            {
                WorldState.ShowHUDMessage(actor.Session, ExpireMessage);
                Logging.Write(LogLevel.Always, "Nuke_Codes: expired {0} launch-code item(s) from player {1:X8}", expired, actor.EntityId);
            }
        }

        /// <summary>
        /// For example, form 0x4DE235 is index 2 in Bravo's row, giving silo 1 and alias
        /// CodePageAliases[2] = 24. On failure silo is -1 and alias is 0.
        /// </summary>
        private static bool TryClassifyItem(uint form, out int silo, out uint alias)
        {
            for (silo = 0; silo < SiloCount; silo++)
            {
                int page = Array.IndexOf(CodePageBooks[silo], form);
                if (page >= 0)
                {
                    alias = CodePageAliases[page];
                    return true;
                }
                if (SolutionBooks[silo] == form)
                {
                    alias = SolutionPagesAlias;
                    return true;
                }
            }

            silo = -1;
            alias = 0;
            return false;
        }

        /// <summary>
        /// Mints an id on first use per silo and records it in the save at once; instanceIds is not
        /// reloaded on start, but the recorded list keeps older ids valid.
        /// </summary>
        private uint InstanceId(int silo)
        {
            if (instanceIds[silo] == 0)
            {
                instanceIds[silo] = QuestService.GetQuestInstanceId();
                save.GenerationInstanceIds.Add(instanceIds[silo]);
                Persist();
            }
            return instanceIds[silo];
        }

        /// <summary>
        /// Returns without sending an update when the item already carries exactly this instance
        /// and alias, which avoids an update on every pass.
        /// </summary>
        private void Stamp(ContainerInventoryState inventory, InventoryItemNetworkData item, int silo, uint alias)
        {
            if (inventory == null || item is null)
                return;

            uint instance = InstanceId(silo);
            var list = item.QuestInstanceAndAliasID?.list;
            if (list != null && list.Count == 1 && list.TryGetValue(instance, out uint current) && current == alias)
                return;

            // Replaces any other stamps, so an item belongs to a single silo instance.
            item.QuestInstanceAndAliasID = new QuestInstanceAndAliasIDList
            {
                list = new Dictionary<uint, uint> { [instance] = alias }
            };
            inventory.ItemUpdate(item, LargeDataInventoryUpdate.OperationTypes.Update);
        }

        /// <summary>
        /// Each silo is a separate instance of the same quest, with its own aliases and page
        /// digits.
        /// </summary>
        private void SendInstances(Actor actor)
        {
            for (int silo = 0; silo < SiloCount; silo++)
            {
                QuestService.InvokeQuest(actor, InstanceId(silo), Quests.Quest_Event_NukeCodes, 0,
                    QuestFlags.StartGameEnabled | QuestFlags.Active | QuestFlags.KeepInstance | QuestFlags.HasDialogueData,
                    0, 8, 1, 0, false, true, 65535, 255, 65535, BuildAliases(week.Silos[silo]), false, 0, false,
                    BuildTextVars(week.Silos[silo]), null, null, null, null, 0);
            }
        }

        /// <summary>
        /// Letters map to consecutive forms, so 'C' gives LetterA + 2; anything else gives the
        /// blank letter.
        /// </summary>
        private static uint LetterForm(char c)
        {
            if (c < 'A' || c > 'Z')
                return LetterBlank;
            return LetterA + c - 'A';
        }

        private static Alias FormAlias(uint aliasId, uint form) =>
            new Alias { AliasId = aliasId, FormID = form, EntityId = uint.MaxValue };

        /// <summary>
        /// Yields 60 aliases: the silo, 8 page glyphs, 8 page books, 26 cipher letters, 16 keyword
        /// letters and the solution book.
        /// </summary>
        private static List<Alias> BuildAliases(SiloCodes codes)
        {
            var aliases = new List<Alias> { FormAlias(MissileSiloAlias, SiloLocations[codes.Silo]) };
            for (int slot = 0; slot < PageCount; slot++)
            {
                aliases.Add(FormAlias(CodePageLetterAliases[slot], LetterForm(codes.PageLetters[slot])));
                aliases.Add(FormAlias(CodePageAliases[slot], CodePageBooks[codes.Silo][slot]));
            }
            for (int i = 0; i < 26; i++)
                aliases.Add(FormAlias(CipherAlphabetAliasBase + (uint)i, LetterForm(codes.CipherAlphabet[i])));
            for (int i = 0; i < KeywordSlots; i++)
                aliases.Add(FormAlias(KeywordAliasBase + (uint)i, LetterForm(i < codes.Keyword.Length ? codes.Keyword[i] : ' ')));
            aliases.Add(FormAlias(SolutionPagesAlias, SolutionBooks[codes.Silo]));
            return aliases;
        }

        /// <summary>
        /// Text variable id equals the page slot and its value is the digit printed on that page.
        /// </summary>
        private static List<TextVarVal> BuildTextVars(SiloCodes codes) =>
            Enumerable.Range(0, PageCount)
                .Select(slot => new TextVarVal { Id = (uint)slot, Value = codes.PageDigits[slot] })
                .ToList();

        /// <summary>
        /// Returns null when world is null, when no private quest with FormId is active, or when
        /// the active quest is not this type.
        /// </summary>
        public static Nuke_Codes Active(WorldStateService world)
        {
            QuestBase quest = null;
            if (world?.QuestManager.ActivePrivateQuests.TryGetValue(FormId, out quest) != true)
                return null;
            return quest as Nuke_Codes;
        }

        /// <summary>
        /// Returns the week's own Code array rather than a copy, or null for an out-of-range silo.
        /// </summary>
        public int[] GetCode(int silo)
        {
            if (silo < 0 || silo >= SiloCount)
                return null;
            return week.Silos[silo].Code;
        }

        /// <summary>
        /// Requires exactly PageCount entries matching in order; a null list or any other length
        /// returns false.
        /// </summary>
        public bool TryValidateLaunchCode(int silo, IReadOnlyList<int> entered)
        {
            int[] code = GetCode(silo);
            if (code == null || entered == null || entered.Count != code.Length)
                return false;
            for (int i = 0; i < code.Length; i++)
                if (entered[i] != code[i])
                    return false;
            return true;
        }

        /// <summary>
        /// For example, generation 643 gives 644; a nonnegative generation stays within 1..30000.
        /// </summary>
        public float HuntId => GenerationOf(week.WeekIndex, save.Reroll) % 30000 + 1;

        /// <summary>
        /// Depends only on time since the week started; the silo argument is only range-checked.
        /// For example, 20 minutes after the start gives Inprogress and 30 or more gives Complete.
        /// </summary>
        public DecryptionState GetDecryptionState(int silo)
        {
            if (silo < 0 || silo >= SiloCount)
                return DecryptionState.Inactive;
            if ((DateTime.UtcNow - week.StartsUtc).TotalMinutes >= DecryptionMinutes)
                return DecryptionState.Complete;
            return DecryptionState.Inprogress;
        }

        /// <summary>
        /// The pages are not removed; the print is recorded per player key, so the same player
        /// cannot print twice in one generation.
        /// </summary>
        public PrintResult TryPrintSolution(Actor actor, int silo, uint printerEntity)
        {
            if (actor?.Inventory == null || silo < 0 || silo >= SiloCount)
                return PrintResult.Unavailable;

            if (GetDecryptionState(silo) != DecryptionState.Complete)
            {
                ShowSiloMessage(actor, silo, SolutionUnavailableMessage);
                return PrintResult.Unavailable;
            }

            uint key = PlayerKey(actor);
            // printed stays null when no one has printed this silo yet; it is created below on the
            // first print.
            save.Printed.TryGetValue(silo, out var printed);
            if (printed != null && printed.Contains(key))
            {
                ShowSiloMessage(actor, silo, SolutionAlreadyPrintedMessage);
                return PrintResult.AlreadyPrinted;
            }

            // Counts the distinct page forms held, so all eight must be present and duplicates of
            // one page do not help.
            int held = CodePageBooks[silo].Count(page => actor.Inventory.HasItem(page));
            if (held < PageCount)
            {
                ShowSiloMessage(actor, silo, SolutionUnavailableMessage);
                Logging.Write(LogLevel.Always, "Nuke_Codes: player {0:X8} has {1}/8 silo {2} code pages", actor.EntityId, held, SiloNames[silo]);
                return PrintResult.MissingPages;
            }

            // The new solution item is stamped at once, or the next CheckInventory pass would
            // delete it as unstamped.
            uint serial = WorldState.Inventories.AddItem(actor, SolutionBooks[silo], 1, -2, false, ItemTransferReason.Script,
                false, false, null, false, true, true, false, false, false);
            Stamp(actor.Inventory, actor.Inventory.GetItem(serial), silo, SolutionPagesAlias);
            WorldState.StoryTellers?.NotifyItemPickedUp(actor, printerEntity, SolutionBooks[silo]);

            // The record is saved right away so a restart within the same generation still blocks
            // a second print.
            if (printed == null)
                save.Printed[silo] = printed = new List<uint>();
            printed.Add(key);
            Persist();

            Logging.Write(LogLevel.Always, "Nuke_Codes: printed silo {0} keyword page for player {1:X8}", SiloNames[silo], actor.EntityId);
            return PrintResult.Printed;
        }

        /// <summary>
        /// Calls InstanceId, which may mint and persist a new id when none exists yet for this
        /// silo.
        /// </summary>
        private void ShowSiloMessage(Actor actor, int silo, uint messageFormId)
        {
            if (actor?.Session == null)
                return;

            uint instance = InstanceId(silo);
            WorldState.QueueService.Queue(actor.Session, MessageTransformer.New<RequestDisplayMessageBoxOnClient>(msg =>
            {
                msg.QuestFormID = FormId;
                msg.QuestInstanceID = instance;
                msg.MessageFormID = messageFormId;
                // Every list is sent empty with a zero count, so the message form is shown without
                // substitutions or buttons.
                msg.TextTags = new List<uint>();
                msg.TextTagCount = 0;
                msg.MessageBoxButtons = new List<byte>();
                msg.MessageBoxCount = 0;
                msg.SubstituteArgs = new List<uint>();
                msg.SubstituteCount = 0;
                msg.ReplacementFormIDArgs = new List<uint>();
                msg.ReplacementFormCount = 0;
            }), null);
        }

        // ---- boards -----------------------------------------------------------------------------

        private readonly List<OfficerSlot> officers = new();
        /// <summary>
        /// Players who already received this generation's instances; cleared by RollWeek.
        /// </summary>
        private readonly HashSet<Actor> syncedPlayers = new();
        /// <summary>
        /// Null means unknown and forces RefreshBoards to rewrite the enabled refs on its next
        /// pass.
        /// </summary>
        private readonly DecryptionState?[] boardState = new DecryptionState?[SiloCount];
        /// <summary>The master refr last seen per silo; a new object resets its board state.</summary>
        private readonly TesObject[] boardMaster = new TesObject[SiloCount];
        /// <summary>Last glyph shown per card object.</summary>
        private readonly Dictionary<TesObject, char> cardShows = new(ReferenceEqualityComparer.Instance);
        /// <summary>The linked-ref chain rooted at each master, read off the ESM.</summary>
        private readonly Dictionary<uint, List<uint>> cardChains = new();

        /// <summary>
        /// Forgets both state and master, so the next RefreshBoards treats the board as new and
        /// reapplies the enabled refs.
        /// </summary>
        public void InvalidateBoard(int silo)
        {
            if (silo < 0 || silo >= SiloCount)
                return;
            boardState[silo] = null;
            boardMaster[silo] = null;
        }

        /// <summary>
        /// A board is processed only while its master object is loaded, and it reapplies the
        /// enabled refs and card animations only on change.
        /// </summary>
        private void RefreshBoards()
        {
            for (int silo = 0; silo < SiloCount; silo++)
            {
                Board board = Boards[silo];
                TesObject master = WorldState.ObjectManager[board.Master];
                if (master == null)
                {
                    boardMaster[silo] = null;
                    continue;
                }

                // A different master instance, for example after the cell reloads, means the
                // enabled flags must be sent again.
                if (!ReferenceEquals(master, boardMaster[silo]))
                {
                    boardMaster[silo] = master;
                    boardState[silo] = null;
                }

                // Exactly one of the three state refs ends up enabled, and it is toggled only when
                // the state changes.
                DecryptionState state = GetDecryptionState(silo);
                if (boardState[silo] != state)
                {
                    boardState[silo] = state;
                    WorldState.CellManager.SetWorldReferenceEnabled(board.Inactive, state == DecryptionState.Inactive);
                    WorldState.CellManager.SetWorldReferenceEnabled(board.Inprogress, state == DecryptionState.Inprogress);
                    WorldState.CellManager.SetWorldReferenceEnabled(board.Complete, state == DecryptionState.Complete);
                }

                List<uint> chain = CardChain(board.Master);
                string text = BoardText(silo, state);
                for (int i = 0; i < chain.Count; i++)
                {
                    TesObject card = WorldState.ObjectManager[chain[i]];
                    if (card == null)
                        continue;

                    // Cards past the end of the text show a space, which CardEvent turns into the
                    // blank animation.
                    char glyph = i < text.Length ? text[i] : ' ';
                    // Skips cards already showing this glyph, so each card animates only when its
                    // character changes.
                    if (cardShows.TryGetValue(card, out char shown) && shown == glyph)
                        continue;

                    cardShows[card] = glyph;
                    string anim = CardEvent(glyph);
                    float duration = 0f;
                    // The duration stays 0 if ESM is null or has no duration for that animation.
                    WorldState.ESM?.TryGetObjectAnimationDuration(card, anim, out duration);
                    QuestService.AnimateObject(card, anim, "SyncedAnimProgress", 0f, duration, false);
                }
            }

            if (cardShows.Count > 0)
            {
                // Drops cards whose entity id now maps to another object or to none, so a reloaded
                // card is animated again.
                foreach (var stale in cardShows.Keys.Where(c => !ReferenceEquals(WorldState.ObjectManager[c.EntityId], c)).ToList())
                    cardShows.Remove(stale);
            }
        }

        /// <summary>Keyword revealed letter by letter over the decryption window.</summary>
        private string BoardText(int silo, DecryptionState state)
        {
            // Keyword letters are shown as they are, repeats included.
            string keyword = week.Silos[silo].Keyword;
            switch (state)
            {
                case DecryptionState.Inprogress:
                    // For example, MODUS at 12 minutes gives 12 / 30 = 0.4 and a length of
                    // floor(0.4 * 5) = 2, so the board shows MO---.
                    double f02 = Math.Clamp((DateTime.UtcNow - week.StartsUtc).TotalMinutes / DecryptionMinutes, 0, 1);
                    int len = (int)Math.Floor(f02 * keyword.Length);
                    return keyword[..len] + new string('-', keyword.Length - len);
                case DecryptionState.Complete:
                    return keyword;
                default:
                    return "";
            }
        }

        /// <summary>The card animation event for a glyph.</summary>
        private static string CardEvent(char c) => c switch
        {
            >= 'A' and <= 'Z' => c + "01",
            '-' => "Dash01",
            '0' => "Zero01",
            '1' => "One01",
            '2' => "Two01",
            '3' => "Three01",
            '4' => "Four01",
            '5' => "Five01",
            '6' => "Six01",
            '7' => "Seven01",
            '8' => "Eight01",
            '9' => "Nine01",
            _ => "Blank01",
        };

        /// <summary>
        /// Follows linked reference 0 from the master for at most 40 steps and stops at a missing
        /// ref, a zero link or a repeat. The result is cached for the life of this instance.
        /// </summary>
        private List<uint> CardChain(uint master)
        {
            if (cardChains.TryGetValue(master, out var cached))
                return cached;

            var chain = new List<uint>();
            uint cur = master;
            for (int i = 0; i < 40; i++)
            {
                var refr = WorldState.DataService.Get<REFR>(cur);
                if (refr?.Linkedreferences == null || !refr.Linkedreferences.TryGetValue(0, out uint nxt) || nxt == 0 || chain.Contains(nxt))
                    break;
                chain.Add(nxt);
                cur = nxt;
            }
            cardChains[master] = chain;
            return chain;
        }

        // ---- officers ---------------------------------------------------------------------------

        private void MaintainOfficers()
        {
            // Slots are created lazily, and again after ClearOfficers; all of them start due.
            if (officers.Count == 0)
            {
                for (int silo = 0; silo < SiloCount; silo++)
                    for (int slot = 0; slot < PageCount; slot++)
                        officers.Add(new OfficerSlot { Silo = silo, Slot = slot, RespawnAtUtc = DateTime.MinValue });
            }

            DateTime now = DateTime.UtcNow;
            foreach (var officer in officers)
            {
                // A dead officer, or one whose entity id now maps to another object, frees its
                // slot and schedules a respawn OfficerRespawnMinutes later.
                if (officer.Actor != null)
                {
                    if (!officer.Actor.IsDead && ReferenceEquals(WorldState.ObjectManager[officer.Actor.EntityId], officer.Actor))
                        continue;
                    officer.Actor = null;
                    officer.RespawnAtUtc = now.AddMinutes(OfficerRespawnMinutes);
                }

                if (now < officer.RespawnAtUtc)
                    continue;

                SpawnOfficerFor(officer);
                // If spawning failed, the slot retries after a minute; if it succeeded, the death
                // check above sets the real respawn time later.
                officer.RespawnAtUtc = now.AddMinutes(1);
            }
        }

        private void SpawnOfficerFor(OfficerSlot officer)
        {
            // An empty pool means officers never spawn, and every slot keeps retrying once a
            // minute.
            candidatePool ??= BuildCandidatePool();
            if (candidatePool.Count == 0)
                return;

            var occupied = officers.Where(o => o.Actor != null).Select(o => o.Actor.Position).ToList();

            SpawnPoint point = null;
            // Makes up to 12 random picks, looking for a point more than 2000 units from every
            // current officer, then falls back to any random point.
            for (int attempt = 0; attempt < 12 && point == null; attempt++)
            {
                SpawnPoint pick = candidatePool[MersenneRandom.Random(0, candidatePool.Count)];
                if (occupied.All(p => Vector3.Distance(p, pick.Position) > 2000f))
                    point = pick;
            }
            point ??= candidatePool[MersenneRandom.Random(0, candidatePool.Count)];

            // Passes the marker's exterior cell as the spawn cell.
            Actor actor = SpawnOfficer(LvlNukeCodeOfficerScorched, point.Position, point.CellId);
            if (actor == null)
                return;

            // Each officer carries the page book for its own silo and slot, stamped with the
            // current instance so CheckInventory keeps it after loot.
            uint page = CodePageBooks[officer.Silo][officer.Slot];
            uint serial = WorldState.Inventories.AddItem(actor.EntityId, page, 1, -2, true, ItemTransferReason.Script,
                false, false, null, false, true, false, false, false, false);
            var inventory = WorldState.Inventories.GetInventory(actor.EntityId, false);
            Stamp(inventory, inventory?.GetItem(serial), officer.Silo, CodePageAliases[officer.Slot]);
            officer.Actor = actor;

            Logging.Write(LogLevel.Always, "Nuke_Codes: silo {0} officer for page {1} spawned at location {2} ({3:F0},{4:F0},{5:F0})",
                SiloNames[officer.Silo], officer.Slot, TypeHelpers.ToHex(point.LocationForm), point.Position.X, point.Position.Y, point.Position.Z);
        }

        /// <summary>
        /// Dead actors are left in place; the slot list is emptied so MaintainOfficers rebuilds all
        /// 24 slots.
        /// </summary>
        private void ClearOfficers()
        {
            foreach (var officer in officers)
            {
                if (officer.Actor != null && !officer.Actor.IsDead)
                    WorldState.ObjectManager.RemoveObject(officer.Actor.EntityId, officer.Actor.ResourceId, officer.Actor.ReferenceFormID, false);
            }
            officers.Clear();
        }

        /// <summary>
        /// Each tuple holds the silo, the page slot and the current position of a living officer.
        /// </summary>
        public IEnumerable<(int, int, Vector3)> OfficerPositions() =>
            officers.Where(o => o.Actor != null && !o.Actor.IsDead)
                .Select(o => (o.Silo, o.Slot, o.Actor.Position));

        /// <summary>
        /// Skips excluded and settlement locations, as well as locations without an edge marker, a
        /// three-part marker position or an exterior cell.
        /// </summary>
        private List<SpawnPoint> BuildCandidatePool()
        {
            var pool = new List<SpawnPoint>();
            foreach (LCTN location in WorldState.DataService.GetAll<LCTN>())
            {
                if (location is null || ExcludedLocations.Contains(location.FormID))
                    continue;
                if (location.Keywordslist?.Keywords?.Contains(LocTypeSettlementKeyword) ?? false)
                    continue;

                var marker = FindEdgeMarker(location);
                if (marker is null)
                    continue;

                var refr = WorldState.DataService.Get<REFR>(marker.Marker);
                if (refr?.Position == null || refr.Position.Length < 3)
                    continue;

                // The cell is looked up from the marker's grid coordinates; 0 means no cell, and
                // that location is skipped.
                uint cell = WorldState.DataService.GetExteriorCellId(WorldStateService.Appalachia, marker.Gridx, marker.Gridy);
                if (cell == 0)
                    continue;

                pool.Add(new SpawnPoint
                {
                    LocationForm = location.FormID,
                    MarkerRef = marker.Marker,
                    CellId = cell,
                    Position = TypeHelpers.ToVector3(refr.Position)
                });
            }

            Logging.Write(LogLevel.Always, "Nuke_Codes: built candidate pool of {0} officer spawn points", pool.Count);
            return pool;
        }

        /// <summary>
        /// Searches the three child lists in this order and returns the first edge marker with a
        /// nonzero marker ref.
        /// </summary>
        private static LCTN.ChilddefinitionStruct FindEdgeMarker(LCTN lctn)
        {
            foreach (var list in new[] { lctn.Locationcellstaticreferences, lctn.Actorcellstaticreferences, lctn.Referencecellstaticreferences })
            {
                if (list == null)
                    continue;
                foreach (var child in list)
                {
                    if (child.Locationreferencetype == LocationEdgeMarkerRefType && child.Marker != 0)
                        return child;
                }
            }
            return null;
        }

        private Actor SpawnOfficer(uint npcBaseForm, Vector3 position, uint locationId)
        {
            try
            {
                NPCBaseDataModel baseData = WorldState.DataService.GetNPCBaseData(npcBaseForm);
                if (baseData == null)
                    return null;

                // Enum names are built from hex form ids. A failed parse leaves the default value,
                // and a missing template falls back to the NPC itself.
                Enum.TryParse("RACE_" + TypeHelpers.ToHex(baseData.RaceID), out RaceList race);
                Enum.TryParse("NPC_" + TypeHelpers.ToHex(npcBaseForm), out NPCs npc);
                if (!Enum.TryParse("NPC_" + TypeHelpers.ToHex(baseData.DefaultTemplateID), out NPCs template))
                    template = npc;

                var definition = new NPCDefinition
                {
                    achrID = 0,
                    npcID = npcBaseForm,
                    npc = npc,
                    templateNPC = template,
                    race = race,
                    Name = string.IsNullOrEmpty(baseData.FullName) ? baseData.ShortName : baseData.FullName,
                    position = position,
                    spawnlocationCell = locationId
                };
                // Exceptions are caught below, so a failed spawn returns null and the slot simply
                // retries later.
                return WorldState.NPCDataHelper.BuildNPC(definition, false, false);
            }
            catch (Exception e)
            {
                Logging.Write(LogLevel.Error, "Nuke_Codes: failed to spawn officer {0}: {1}", TypeHelpers.ToHex(npcBaseForm), e.Message);
                return null;
            }
        }

        /// <summary>
        /// Does nothing; players receive the quest through SendInstances in Tick instead.
        /// </summary>
        public override void ActorJoinQuest(AccountSession session)
        {
        }

        /// <summary>
        /// Left empty, since no objectives are tracked per actor here.
        /// </summary>
        public override void QuestObjectives(QuestObjects objects, Actor actor)
        {
        }

        /// <summary>
        /// Left empty, since no stages are driven per actor here.
        /// </summary>
        public override void QuestStages(QuestObjects objects, Actor actor)
        {
        }

        public override Quests GetQuestIndex() => QuestIndex;

        public override uint GetQuestFormID() => QuestFormID;
    }
}
