/*
 * Runs a Danger Room station for each placed terminal. Menu selections on the recognised terminal
 * bases change a settings record keyed by the terminal reference id. Each accepted change bumps a
 * sequence number and attaches a text-replacement extra data entry; TryGetTextReplacement then
 * builds the display tokens from the same record. Encounter types and message lists are read once
 * from the main terminal's script, and wave records are indexed once by keyword; both loaders
 * share one lock. Starting a wave picks a wave record for the chosen encounter type, spawns a
 * first subwave at once, and a repeating timer tick then spawns more subwaves or ends the run.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Server76.Logic.World.Managers
{
    /*
     * Danger Room controller, driven entirely by its terminal stations.
     *
     * The main terminal's DangerRoomTerminalScript supplies the encounter types (sEncounterName,
     * EncounterTypeMessage, EncounterTypeKeyword) and the integer / actor-skew message lists.
     * The sub-terminals set encounter type, wave type, wave time, wave duration, difficulty,
     * actor skew and the boss options. Beginning a wave picks a WAVE record whose keyword list
     * carries the selected encounter type's keyword and spawns its encounter definitions around
     * the actor who started it.
     */
    public class DangerRoomManager
    {
        /// <summary>
        /// Terminal base form ids matched by IsDangerRoomTerminal and HandleTerminalSelection; they
        /// are compared exactly as given.
        /// </summary>
        private const uint MainTerminal = 0x002A1442;       // DangerRoomTerminalScript owner — start / debug display / stop
        private const uint SubWaveBoss = 0x002A8D3A;        // boss wave and lackeys on/off
        private const uint SubWaveType = 0x002A8D4B;        // wave type
        private const uint SubEncounterType = 0x002A8D4C;   // encounter type
        private const uint SubWaveDuration = 0x002A8D4D;    // wave duration
        private const uint SubWaveTime = 0x002A8D4E;        // wave time
        private const uint SubWaveDifficulty = 0x002A8D50;  // difficulty
        private const uint SubActorSkew = 0x004F9560;       // actor skew
        private const uint SubUseCodeVersion = 0x004DF5B0;  // code version
        private const uint LocEncMainCurrent = 0x0012D5B9;  // keyword of the "current selection" entry — replaced by a random type
        private const uint PlayerEnemyFaction = 0x00106C2F; // faction given to spawned actors

        private readonly WorldStateService world;
        /// <summary>
        /// Keyed by terminal reference id, not base id, so two placed copies of the same terminal
        /// keep separate settings. Entries are created on first touch through StateFor and nothing
        /// here removes them.
        /// </summary>
        private readonly ConcurrentDictionary<uint, DangerRoomState> states = new();

        /// <summary>
        /// Null until EnsureTerminalData runs; both double-checked tests read it, and it is
        /// assigned after intMessages and actorSkewMessages.
        /// </summary>
        private List<EncounterType> encounterTypes;          // EncounterTypes script property
        private List<uint> intMessages;                      // intMessages script property
        private List<uint> actorSkewMessages;                 // ActorSkewMessages script property
        /// <summary>
        /// Null until EnsureWaveTable runs. A wave carrying several keywords sits in several
        /// buckets.
        /// </summary>
        private Dictionary<uint, List<WAVE>> wavesByKeyword; // keyword → leveled waves that can spawn it
        /// <summary>
        /// One lock serialises both lazy loaders, so terminal data and the wave table are each
        /// built by a single thread.
        /// </summary>
        private readonly object initLock = new();

        public DangerRoomManager(WorldStateService worldState)
        {
            world = worldState;
        }

        // Dispatch predicate for GameController — terminal base forms whose menu items drive this station.
        public bool IsDangerRoomTerminal(uint terminalBaseId)
        {
            // Eight sub-terminal bases plus the main one are accepted. SubUseCodeVersion passes
            // this test, but HandleTerminalSelection has no case for it, so its selections change
            // nothing.
            return terminalBaseId switch
            {
                MainTerminal or SubWaveBoss or SubWaveType or SubEncounterType or SubWaveDuration or SubWaveTime
                    or SubWaveDifficulty or SubUseCodeVersion or SubActorSkew => true,
                _ => false,
            };
        }

        // Lazily pull the encounter types (script field order sEncounterName, EncounterTypeMessage,
        // EncounterTypeKeyword) and the integer / skew message lists off the main terminal's script.
        // Filled into locals and published once, encounterTypes last.
        private void EnsureTerminalData()
        {
            // Lock-free fast path once loaded. The second test inside the lock stops a thread that
            // waited on the lock from loading a second time.
            if (encounterTypes != null) return;
            lock (initLock)
            {
                if (encounterTypes != null) return;

                List<EncounterType> types = new();
                List<uint> ints = new();
                List<uint> skews = new();

                // If the TERM record, its adapter or the named script is missing, script is null
                // and the loop runs over an empty list. Empty lists are then published, and the
                // non-null encounterTypes stops any retry.
                TERM term = world.DataService.Get<TERM>(MainTerminal);
                VMAD.ScriptStruct script = term?.Virtualmachineadapter?.Scripts?
                    .FirstOrDefault(s => string.Equals(s.Scriptname, "DangerRoomTerminalScript", StringComparison.OrdinalIgnoreCase));

                foreach (VMAD.VmadPropertyStruct property in script?.Properties ?? new List<VMAD.VmadPropertyStruct>())
                {
                    switch (property.Propertyname)
                    {
                        case "EncounterTypes":
                            foreach (VMAD.ScriptpropertiesStruct element in property.Data?.ScriptArray ?? new List<VMAD.ScriptpropertiesStruct>())
                            {
                                // An element missing a field keeps a null Name or a zero id but is
                                // still added, so list positions match the encounter-type menu
                                // item ids used as indexes later.
                                EncounterType type = new();
                                foreach (VMAD.VmadPropertyStruct field in element.Properties ?? new List<VMAD.VmadPropertyStruct>())
                                {
                                    switch (field.Propertyname)
                                    {
                                        case "sEncounterName":
                                            type.Name = field.Data?.LenStringData;
                                            break;
                                        case "EncounterTypeMessage":
                                            type.MessageId = field.Data?.ObjectData?.FormID ?? 0u;
                                            break;
                                        case "EncounterTypeKeyword":
                                            type.KeywordId = field.Data?.ObjectData?.FormID ?? 0u;
                                            break;
                                    }
                                }
                                types.Add(type);
                            }
                            break;

                        case "intMessages":
                            ints.AddRange((property.Data?.ObjectDataArray ?? new List<VMAD.VmadDataStruct>()).Select(o => o.FormID));
                            break;

                        case "ActorSkewMessages":
                            skews.AddRange((property.Data?.ObjectDataArray ?? new List<VMAD.VmadDataStruct>()).Select(o => o.FormID));
                            break;
                    }
                }

                // Results go into locals first and are assigned only at the end, so the null
                // checks never see a half-filled list.
                intMessages = ints;
                actorSkewMessages = skews;
                encounterTypes = types;
                Logging.Write(LogLevel.DEVELOPER, "DangerRoom: terminal data loaded — {0} encounter types, {1} int msgs, {2} skew msgs",
                    types.Count, ints.Count, skews.Count);
            }
        }

        // Index leveled waves that have encounter definitions by the keywords they carry. Encounter
        // types whose keyword has no bucket cannot start a wave.
        private void EnsureWaveTable()
        {
            if (wavesByKeyword != null) return;
            lock (initLock)
            {
                if (wavesByKeyword != null) return;

                Dictionary<uint, List<WAVE>> table = new();
                // A null ESM yields no form ids, which leaves the table empty; every encounter
                // type then fails to start a wave.
                foreach (uint formId in world.ESM?.GetRawFormIdsByType("WAVE") ?? Array.Empty<uint>())
                {
                    WAVE wave = world.DataService.Get<WAVE>(formId);
                    // Skipping waves without definitions means BeginWave never picks a record that
                    // SpawnSubwave would return from without spawning.
                    if (wave?.Waveencounterdefinitions == null || wave.Waveencounterdefinitions.Count == 0) continue;
                    // A keyword listed twice on one wave adds that wave twice to its bucket, which
                    // doubles its chance in the random pick.
                    foreach (uint keyword in wave.Keywordslist?.Keywords ?? new List<uint>())
                    {
                        if (!table.TryGetValue(keyword, out List<WAVE> bucket))
                            table[keyword] = bucket = new List<WAVE>();
                        // TryGetValue hands back the existing list, so the add goes straight into
                        // the stored bucket.
                        bucket.Add(wave);
                    }
                }

                wavesByKeyword = table;
                Logging.Write(LogLevel.DEVELOPER, "DangerRoom: wave table built — {0} keyword buckets", table.Count);
            }
        }

        private DangerRoomState StateFor(uint terminalRefId)
        {
            // ConcurrentDictionary may run the factory on several racing threads, but only one
            // state instance is stored and returned to all of them.
            return states.GetOrAdd(terminalRefId, id => new DangerRoomState { TerminalRefId = id });
        }

        public IReadOnlyList<WAVE> WavesForKeyword(uint keyword)
        {
            EnsureWaveTable();
            // An unknown keyword gives an empty array, never null. A known one returns the table's
            // own bucket list, not a copy.
            return wavesByKeyword.TryGetValue(keyword, out List<WAVE> ws) ? ws : Array.Empty<WAVE>();
        }

        public uint OnTerminalEval(uint terminalRefId)
        {
            // Unlike a selection, evaluation creates the state if needed and re-attaches the extra
            // data without bumping Sequence. A fresh terminal therefore reports 1.
            EnsureTerminalData();
            DangerRoomState state = StateFor(terminalRefId);
            AttachTextReplacementExtraData(state);
            return state.Sequence;
        }

        // Resolve a DangerRoomTerminalScript variable (case-insensitive) to its current value.
        public float? ResolveScriptVariable(uint terminalRefId, string scriptName, string variableName)
        {
            // A null script name fails string.Equals, so it returns null just like a foreign
            // script.
            if (!string.Equals(scriptName, "DangerRoomTerminalScript", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrEmpty(variableName)) return null;

            EnsureTerminalData();
            DangerRoomState state = StateFor(terminalRefId);
            // Lower-invariant matching makes "WaveType" and "wavetype" resolve the same. Unknown
            // names fall to the default and return null.
            switch (variableName.ToLowerInvariant())
            {
                case "currentlyinuse": return state.CurrentlyInUse ? 1f : 0f;
                case "wavetype":       return state.WaveType;
                case "bosswave":       return state.BossWave ? 1f : 0f;
                case "bosswaveallowlackeys": return state.BossWaveAllowLackeys ? 1f : 0f;
                case "difficulty":     return state.Difficulty;
                case "waveduration":   return state.WaveDuration;
                case "wavetimeminutes": return state.WaveTimeMinutes;
                case "iactorskew":     return state.ActorSkew;
                case "showspawningdebugdisplay": return state.DebugVisualization ? 1f : 0f;
                // Reports the last valid index rather than the count, floored at zero: 7 loaded
                // types give 6, and 0 types give 0.
                case "totalencountertypestodisplay": return Math.Max(0, encounterTypes.Count - 1);
                case "currentencountertypepage": return 0f;
                default: return null;
            }
        }

        // Menu-item handler. Every accepted selection bumps Sequence and re-attaches the
        // text-replacement extra data so the terminal display follows the new settings.
        public void HandleTerminalSelection(AccountSession session, uint terminalRefId, uint terminalBaseId, ushort menuItemId)
        {
            if (!IsDangerRoomTerminal(terminalBaseId)) return;
            EnsureTerminalData();

            DangerRoomState state = StateFor(terminalRefId);
            bool changed = false;
            switch (terminalBaseId)
            {
                // Main terminal items: 1 starts a wave, 99 stops it and despawns its actors, 2
                // toggles the debug display. changed is set even when BeginWave returns early, so
                // Sequence still advances.
                case MainTerminal:
                    switch (menuItemId)
                    {
                        case 1:
                            BeginWave(session, state);
                            changed = true;
                            break;
                        case 99:
                            StopWave(state, true);
                            changed = true;
                            break;
                        case 2:
                            state.DebugVisualization = !state.DebugVisualization;
                            changed = true;
                            break;
                    }
                    break;

                case SubEncounterType:
                    // menuItemId is unsigned, so only the upper bound needs checking. Index 0 is
                    // accepted, and BeginWave replaces it with a random type.
                    if (menuItemId < encounterTypes.Count)
                    {
                        state.EncounterTypeIndex = menuItemId;
                        changed = true;
                    }
                    break;

                case SubWaveType:
                    // Values 0 to 3 match the four wave modes handled in WaveTick's switch.
                    if (menuItemId <= 3)
                    {
                        state.WaveType = menuItemId;
                        changed = true;
                    }
                    break;

                case SubWaveTime:
                    // Minutes; in wave type 1, item 5 gives a 300 s run.
                    if (menuItemId >= 1 && menuItemId <= 10)
                    {
                        state.WaveTimeMinutes = menuItemId;
                        changed = true;
                    }
                    break;

                case SubWaveDuration:
                    // Read as subwave cycles in wave type 2 and as an actor total in wave type 3.
                    if (menuItemId >= 1 && menuItemId <= 20)
                    {
                        state.WaveDuration = menuItemId;
                        changed = true;
                    }
                    break;

                case SubWaveDifficulty:
                    if (menuItemId >= 1 && menuItemId <= 5)
                    {
                        state.Difficulty = menuItemId;
                        changed = true;
                    }
                    break;

                case SubActorSkew:
                    // 0 is accepted and means a random skew when counts are computed in
                    // SpawnSubwave.
                    if (menuItemId <= 5)
                    {
                        state.ActorSkew = menuItemId;
                        changed = true;
                    }
                    break;

                case SubWaveBoss:
                    // Items other than 1 to 4 leave changed false, so nothing is re-sent.
                    switch (menuItemId)
                    {
                        case 1: state.BossWave = true; changed = true; break;
                        case 2: state.BossWave = false; changed = true; break;
                        case 3: state.BossWaveAllowLackeys = true; changed = true; break;
                        case 4: state.BossWaveAllowLackeys = false; changed = true; break;
                    }
                    break;
            }

            if (changed)
            {
                // The bump comes before the attach so the new entry carries the new Sequence,
                // which TryGetTextReplacement also reports.
                state.Sequence++;
                AttachTextReplacementExtraData(state);
                Logging.Write(LogLevel.DEVELOPER, "DangerRoom: terminal {0} item {1} on 0x{2:X8} -> type={3} waveType={4} time={5} duration={6} diff={7} skew={8} boss={9} lackeys={10} inUse={11} seq={12}",
                    TypeHelpers.ToHex(terminalRefId), menuItemId, terminalBaseId,
                    state.EncounterTypeIndex, state.WaveType, state.WaveTimeMinutes, state.WaveDuration,
                    state.Difficulty, state.ActorSkew, state.BossWave, state.BossWaveAllowLackeys, state.CurrentlyInUse, state.Sequence);
            }
        }

        // Translate the station state into text-replacement pairs keyed by hashed token names:
        // form tokens (current type, every TokenType slot, duration / time from intMessages,
        // actor skew) and float-valued tokens (difficulty, boss wave, lackeys, debug display).
        public bool TryGetTextReplacement(uint entityId, out List<Tuple<uint, uint>> textForms, out List<Tuple<uint, uint>> textValues, out uint sequence)
        {
            // Out values are set first because the method can return false. It never creates a
            // state, so a terminal that was never evaluated or selected returns false.
            textForms = null;
            textValues = null;
            sequence = 0;
            if (!states.TryGetValue(entityId, out DangerRoomState state)) return false;

            EnsureTerminalData();
            List<Tuple<uint, uint>> forms = new();
            List<Tuple<uint, uint>> values = new();

            // With no types, Max(0, -1) gives a 0..0 range; the Count check below keeps that index
            // from being used on an empty list.
            int typeIndex = Math.Clamp(state.EncounterTypeIndex, 0, Math.Max(0, encounterTypes.Count - 1));
            if (encounterTypes.Count > 0)
                forms.Add(Tuple.Create(TokenKey("TokenTypeCurrent"), encounterTypes[typeIndex].MessageId));

            // Produces TokenType0, TokenType1 and so on, one for each loaded type in list order.
            for (int slot = 0; slot < encounterTypes.Count; slot++)
                forms.Add(Tuple.Create(TokenKey($"TokenType{slot}"), encounterTypes[slot].MessageId));

            if (intMessages.Count > 0)
            {
                // The setting value is used directly as the list index: WaveDuration 3 picks
                // intMessages[3]. If the list holds only three entries, it is clamped to index 2.
                forms.Add(Tuple.Create(TokenKey("TokenDuration"), intMessages[Math.Clamp(state.WaveDuration, 0, intMessages.Count - 1)]));
                forms.Add(Tuple.Create(TokenKey("TokenTime"), intMessages[Math.Clamp(state.WaveTimeMinutes, 0, intMessages.Count - 1)]));
            }

            if (actorSkewMessages.Count > 0)
                forms.Add(Tuple.Create(TokenKey("TokenActorSkew"), actorSkewMessages[Math.Clamp(state.ActorSkew, 0, actorSkewMessages.Count - 1)]));

            // Numbers are sent as raw float bit patterns, so Difficulty 3 travels as the bits of
            // 3.0f, not the integer 3.
            values.Add(Tuple.Create(TokenKey("TokenDifficulty"), FloatBits(state.Difficulty)));
            values.Add(Tuple.Create(TokenKey("TokenBossWave"), FloatBits(state.BossWave ? 1 : 0)));
            values.Add(Tuple.Create(TokenKey("TokenBossWaveAllowLackeys"), FloatBits(state.BossWaveAllowLackeys ? 1 : 0)));
            values.Add(Tuple.Create(TokenKey("TokenDebugVisualization"), FloatBits(state.DebugVisualization ? 1 : 0)));

            textForms = forms;
            textValues = values;
            sequence = state.Sequence;
            return true;
        }

        private static readonly uint[] CrcTable = BuildCrcTable();

        // Reflected CRC-32 table (polynomial 0xEDB88320). TokenKey runs it with a zero initial
        // value and no final xor over the lower-cased token name.
        private static uint[] BuildCrcTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320U ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        /// <summary>
        /// Lower-casing makes the hash case-insensitive. The (byte) cast keeps only the low 8 bits
        /// of each char, so only single-byte names hash their full text.
        /// </summary>
        internal static uint TokenKey(string tokenName)
        {
            uint crc = 0;
            // Starting at zero with no final xor means an empty name hashes to 0.
            foreach (char ch in tokenName)
                crc = (crc >> 8) ^ CrcTable[(byte)(crc ^ (byte)char.ToLowerInvariant(ch))];
            return crc;
        }

        private static uint FloatBits(float value)
        {
            // Reinterprets the float's bits without numeric conversion, so 1f becomes its IEEE-754
            // pattern, not 1.
            return BitConverter.SingleToUInt32Bits(value);
        }

        private void AttachTextReplacementExtraData(DangerRoomState state)
        {
            // Attach a text-replacement extra data entry (type 0x97) carrying the current sequence.
            if (!world.ObjectManager.Contains(state.TerminalRefId)) return;
            // Contains is checked first because the indexer is only used on known ids. A missing
            // or null terminal object means nothing is attached, and the method returns quietly.
            TesObject terminal = world.ObjectManager[state.TerminalRefId];
            if (terminal == null) return;

            // The core extra data component is enabled on demand before it is updated, since
            // UpdateComponent needs it present.
            if (terminal.GetComponent<ExtraDataCoreSnapshotComponent>() == null)
                terminal.EnableComponent<ExtraDataCoreSnapshotComponent>();
            terminal.UpdateComponent<ExtraDataCoreSnapshotComponent>(item =>
            {
                // The entry stores only the sequence and entity id. The token values are built on
                // request by TryGetTextReplacement from the same state.
                item.AddExtraData(new ExtraDataTextDisplayData
                {
                    ExtraDataType = Server76.Logic.Data.Snapshots.Structs.ExtraData.TextReplacement,
                    StreamingDataSequenceNumber = state.Sequence,
                    EntityID = state.TerminalRefId,
                    ServerHandle = 0xFFFFFFFF
                });
            }, false, false, null);
        }

        // ------------------------------------------------------------------
        // Wave engine — picks a leveled wave whose keyword list carries the
        // encounter-type keyword, then spawns its encounter definitions in
        // spawn order at random points around the owning actor.
        // ------------------------------------------------------------------

        private class EncounterType
        {
            /// <summary>
            /// Name appears only in log text. MessageId feeds display tokens, and KeywordId picks
            /// the wave bucket in BeginWave.
            /// </summary>
            public string Name;
            public uint MessageId;
            public uint KeywordId;
        }

        private class DangerRoomState
        {
            public uint TerminalRefId;
            public int EncounterTypeIndex;
            public int WaveType = 2;        // 0 continuous, 1 duration, 2 cycles, 3 number of actors
            public bool BossWave;
            public bool BossWaveAllowLackeys;
            public int WaveTimeMinutes = 5; // 1..10 (×60 s wave timeout)
            public int WaveDuration = 3;    // 1..20 subwaves or actors
            public int Difficulty = 3;      // 1..5
            public int ActorSkew = 3;       // 0 random -2..+2, 1..5 adds skew-3
            public bool DebugVisualization;
            public bool CurrentlyInUse;
            /// <summary>
            /// Starts at 1 and only increases; every display refresh after a change carries the
            /// incremented value.
            /// </summary>
            public uint Sequence = 1;
            /// <summary>
            /// Non-null exactly while CurrentlyInUse is true. BeginWave sets both together and
            /// StopWave clears both together.
            /// </summary>
            public WaveRun ActiveWave;
        }

        private class WaveRun
        {
            public WAVE Wave;                 // the chosen wave record
            public Actor Owner;               // actor the wave spawns around
            /// <summary>
            /// Zero means no timer was created, and StopWave skips the delete in that case.
            /// </summary>
            public uint TimerId;              // repeating tick timer
            public int SubwavesSpawned;
            public int ActorsSpawned;
            /// <summary>
            /// Same units as world.Timestamp; WaveTick divides differences by 1000 to get seconds.
            /// </summary>
            public double StartedTimestamp;
            public double LastSubwaveTimestamp;
            public readonly List<uint> SpawnedActors = new(); // entity ids, despawned on stop
        }

        /// <summary>
        /// The radius is 400 plus a random offset below 400, measured from the owner's position.
        /// </summary>
        private const float SpawnRadiusMin = 400f;
        private const float SpawnRadiusMax = 800f;
        private const double SubwavePauseSeconds = 30.0; // pause before the next subwave while actors still live

        private const double WaveTickSeconds = 5.0; // interval of the repeating wave tick

        private void BeginWave(AccountSession session, DangerRoomState state)
        {
            // Does nothing if a run is already active or the session has no active actor; the
            // state is left unchanged.
            if (state.CurrentlyInUse || session?.ActiveActor == null) return;
            EnsureWaveTable();

            int index = state.EncounterTypeIndex;
            // Index 0, an out-of-range index or the current-selection entry is replaced by a
            // random index starting at 1. With 7 types, selection 0 draws from Random(1, 7); with
            // a single type, index 0 is used.
            if (index <= 0 || index >= encounterTypes.Count || encounterTypes[index].KeywordId == LocEncMainCurrent)
                index = encounterTypes.Count > 1 ? MersenneRandom.Random(1, encounterTypes.Count) : 0;
            // Catches an empty type list, where the fallback index is 0 and no entry exists.
            if (index >= encounterTypes.Count) return;

            uint keyword = encounterTypes[index].KeywordId;
            if (!wavesByKeyword.TryGetValue(keyword, out List<WAVE> candidates) || candidates.Count == 0)
            {
                // No wave record carries this keyword, so there is nothing to spawn.
                Logging.Write(LogLevel.INFO, "DangerRoom: no WAVE records carry keyword 0x{0:X8} ({1}); wave not started",
                    keyword, encounterTypes[index].Name);
                return;
            }

            // Keeps only waves whose name-based boss test matches the BossWave setting. If none
            // match, the next line draws from all candidates; for example, BossWave on with no
            // boss-named record picks any wave.
            List<WAVE> pool = candidates.Where(w => state.BossWave == IsBossWaveRecord(w)).ToList();
            WAVE wave = (pool.Count > 0 ? pool : candidates)[MersenneRandom.Random(0, pool.Count > 0 ? pool.Count : candidates.Count)];

            WaveRun run = new()
            {
                Wave = wave,
                Owner = session.ActiveActor,
                StartedTimestamp = world.Timestamp,
                LastSubwaveTimestamp = world.Timestamp
            };
            // The run is stored before the first subwave so the actors it spawns are tracked in
            // SpawnedActors.
            state.ActiveWave = run;
            state.CurrentlyInUse = true;

            Logging.Write(LogLevel.DEVELOPER, "DangerRoom: wave started on 0x{0:X8} — {1} ({2}), waveType={3} diff={4} skew={5} boss={6}",
                state.TerminalRefId, wave.EditorId, encounterTypes[index].Name, state.WaveType, state.Difficulty, state.ActorSkew, state.BossWave);

            // The first subwave spawns at once; the timer created after it ticks every
            // WaveTickSeconds and calls WaveTick with this state.
            SpawnSubwave(state, run);
            run.TimerId = world.TimerService.CreateTimer(WaveTickSeconds, _ => WaveTick(state), true, true, false);
        }

        private static bool IsBossWaveRecord(WAVE wave)
        {
            // Boss detection relies only on the record's editor id containing "Boss" in any case;
            // a null editor id counts as not a boss.
            return wave.EditorId != null && wave.EditorId.Contains("Boss", StringComparison.OrdinalIgnoreCase);
        }

        private void StopWave(DangerRoomState state, bool despawn)
        {
            // Flags are cleared before the null check, so stopping with no active run still resets
            // CurrentlyInUse.
            WaveRun run = state.ActiveWave;
            state.ActiveWave = null;
            state.CurrentlyInUse = false;
            if (run == null) return;

            // Deleting the timer stops further WaveTick calls for this run.
            if (run.TimerId != 0) world.TimerService.Delete(run.TimerId);
            // Only actors the actor manager still knows are despawned. The normal end in WaveTick
            // passes false and leaves the dead bodies alone.
            if (despawn)
            {
                foreach (uint entityId in run.SpawnedActors)
                    if (world.ActorManager.TryGetActor(entityId, out Actor actor)) world.DespawnActor(actor);
            }
            Logging.Write(LogLevel.DEVELOPER, "DangerRoom: wave stopped on 0x{0:X8} after {1} subwave(s), {2} actor(s){3}",
                state.TerminalRefId, run.SubwavesSpawned, run.ActorsSpawned, despawn ? " (despawned)" : "");
        }

        // Repeating tick: stop and despawn when the owner is gone; end the wave once its goal is
        // reached (time, cycles or actor count) and the room is cleared; otherwise keep spawning.
        private void WaveTick(DangerRoomState state)
        {
            WaveRun run = state.ActiveWave;
            // A tick that fires after StopWave has cleared the run does nothing.
            if (run == null) return;

            // Losing the owner ends the run with despawn. Sequence is bumped here because this
            // path does not go through HandleTerminalSelection.
            if (run.Owner == null || !world.ActorManager.HasActor(run.Owner.EntityId))
            {
                StopWave(state, true);
                state.Sequence++;
                AttachTextReplacementExtraData(state);
                return;
            }

            // The room counts as cleared when every tracked actor is gone or dead, and also when
            // none were tracked.
            bool roomCleared = true;
            foreach (uint entityId in run.SpawnedActors)
                if (world.ActorManager.TryGetActor(entityId, out Actor actor) && !actor.IsDead) { roomCleared = false; break; }

            double elapsed = (world.Timestamp - run.StartedTimestamp) / 1000d;
            // Examples: type 1 with 5 minutes keeps waving while elapsed is under 300 s; type 2
            // with duration 3 keeps waving until three subwaves, the first included, have spawned.
            bool waving = state.WaveType switch
            {
                0 => true,                                          // continuous
                1 => elapsed < state.WaveTimeMinutes * 60d,         // wave duration
                2 => run.SubwavesSpawned < state.WaveDuration,      // number of cycles
                3 => run.ActorsSpawned < state.WaveDuration,        // number of actors
                _ => false,
            };

            // Both conditions are needed, so a run past its goal waits for survivors to die.
            // Continuous mode never ends here, and an unknown wave type ends as soon as the room
            // is clear.
            if (!waving && roomCleared)
            {
                StopWave(state, false);
                state.Sequence++;
                AttachTextReplacementExtraData(state);
                return;
            }

            // While still waving, spawn the next subwave once the room is cleared or the pause
            // since the last subwave has elapsed.
            double sinceLast = (world.Timestamp - run.LastSubwaveTimestamp) / 1000d;
            // With actors still alive, a subwave at time t is followed by the first tick at or
            // after t + 30 s. Ticks come every 5 s, so that is 30 to 35 s later.
            if (waving && (roomCleared || sinceLast >= SubwavePauseSeconds))
                SpawnSubwave(state, run);
        }

        // One subwave: for spawn order (subwavesSpawned mod (max+1)), spawn the encounter entries
        // with that order (falling back to order 0), cycling through them up to the actor count.
        private void SpawnSubwave(DangerRoomState state, WaveRun run)
        {
            List<WAVE.WaveencounterdefinitionStruct> definitions = run.Wave.Waveencounterdefinitions;
            if (definitions == null || definitions.Count == 0) return;

            // Spawn orders cycle through 0..max. With orders {0,1,2}, subwaves 0, 1, 2, 3 use
            // orders 0, 1, 2, 0. With orders {0,2}, subwave 1 finds no order 1 and falls back to
            // order 0.
            uint maxOrder = definitions.Max(d => d.Spawnorder);
            uint order = (uint)(run.SubwavesSpawned % (maxOrder + 1));
            List<WAVE.WaveencounterdefinitionStruct> entries = definitions.Where(d => d.Spawnorder == order).ToList();
            if (entries.Count == 0) entries = definitions.Where(d => d.Spawnorder == 0).ToList();
            // A wave with no order-0 entries uses the entries of its lowest order instead.
            if (entries.Count == 0)
            {
                uint minOrder = definitions.Min(d => d.Spawnorder);
                entries = definitions.Where(d => d.Spawnorder == minOrder).ToList();
            }

            // Difficulty gives the base count; ActorSkew perturbs it (0 = random -2..+2,
            // 1..5 = skew-3), clamped 1..8. A boss wave on its first cycle spawns the selected
            // entries once each, plus up to two entries of a non-zero spawn order when
            // BossWaveAllowLackeys is set.
            int baseCount = Math.Clamp(state.Difficulty, 1, 5) + 1;
            int skew = state.ActorSkew == 0 ? MersenneRandom.Random(-2, 3) : state.ActorSkew - 3;
            int count = Math.Clamp(baseCount + skew, 1, 8);
            // On the first cycle of a boss-named record, the count equals the selected entries, so
            // each spawns once. Lackeys are the first two definitions in list order whose spawn
            // order is non-zero.
            if (state.BossWave && run.SubwavesSpawned == 0 && IsBossWaveRecord(run.Wave))
            {
                count = entries.Count;
                if (state.BossWaveAllowLackeys)
                {
                    List<WAVE.WaveencounterdefinitionStruct> lackeys = definitions.Where(d => d.Spawnorder != 0).Take(2).ToList();
                    entries.AddRange(lackeys);
                    count += lackeys.Count;
                }
            }
            // Duration 10 with 8 already spawned caps this subwave at 2. The floor of 1 only
            // applies when the total is already reached.
            if (state.WaveType == 3) // number of actors = remaining budget
                count = Math.Min(count, Math.Max(1, state.WaveDuration - run.ActorsSpawned));

            int spawned = 0;
            for (int index = 0; index < count; index++)
            {
                // The modulo repeats entries when count exceeds them: 3 entries with count 4 spawn
                // e0, e1, e2, e0.
                WAVE.WaveencounterdefinitionStruct entry = entries[index % entries.Count];
                // Failed spawns are not counted in ActorsSpawned, so in wave type 3 later subwaves
                // make up the total. SubwavesSpawned still advances on a subwave that spawned
                // nothing.
                if (SpawnWaveActor(state, run, entry.Spawnreference)) spawned++;
            }

            run.SubwavesSpawned++;
            run.ActorsSpawned += spawned;
            run.LastSubwaveTimestamp = world.Timestamp;
            Logging.Write(LogLevel.DEVELOPER, "DangerRoom: subwave {0} of {1} spawned {2}/{3} actor(s)",
                run.SubwavesSpawned, run.Wave.EditorId, spawned, count);
        }

        private bool SpawnWaveActor(DangerRoomState state, WaveRun run, uint baseFormId)
        {
            try
            {
                Actor owner = run.Owner;
                uint locationId;
                Vector3 ownerPosition;
                Vector3 ownerRotation;
                // A session owner gives location and rotation from its session. Otherwise the
                // actor's stored location and position are used with zero rotation.
                if (owner.Session != null)
                {
                    (locationId, ownerPosition, ownerRotation) = owner.Session.GetCurrentLocationInfo();
                }
                else
                {
                    locationId = owner.LocationId;
                    ownerPosition = owner.Position;
                    ownerRotation = Vector3.Zero;
                }

                // NPC_ base data first; otherwise the reference is rolled as a levelled list
                // for the owner's location.
                NPCBaseDataModel npcData = world.DataService.GetNPCBaseData(baseFormId)
                    ?? world.NPCDataHelper.ProcessLevelledNPC(world.ESM?.GetRawLvln(baseFormId), locationId);
                if (npcData == null)
                {
                    Logging.Write(LogLevel.INFO, "DangerRoom: WAVD ref 0x{0:X8} is not an NPC_/LVLN — skipped", baseFormId);
                    return false;
                }

                // The angle is a whole degree in radians. The offset is applied in X and Y only to
                // owner.Position, so Z matches the owner.
                float angle = (float)(MersenneRandom.Random(0, 360) * Math.PI / 180.0);
                float radius = SpawnRadiusMin + MersenneRandom.Random(0, (int)(SpawnRadiusMax - SpawnRadiusMin));
                Vector3 position = owner.Position + new Vector3(MathF.Cos(angle) * radius, MathF.Sin(angle) * radius, 0f);

                // The TryParse results for race and NPC are ignored; a name missing from the enum
                // leaves its default value in the definition.
                Enum.TryParse("RACE_" + TypeHelpers.ToHex(npcData.RaceID), out RaceList raceList);
                Enum.TryParse("NPC_" + TypeHelpers.ToHex(npcData.FormID), out NPCs npcForm);
                if (!Enum.TryParse("NPC_" + TypeHelpers.ToHex(npcData.DefaultTemplateID), out NPCs templateForm))
                    templateForm = npcForm; // templates are NPC_ forms too; unlisted → synthesize from own base

                NPCDefinition definition = new()
                {
                    achrID = 0,
                    npcID = npcData.FormID,
                    npc = npcForm,
                    templateNPC = templateForm,
                    race = raceList,
                    Name = string.IsNullOrEmpty(npcData.FullName) ? npcData.ShortName : npcData.FullName,
                    position = position,
                    rotation = ownerRotation,
                    spawnlocationCell = locationId
                };

                Actor newActor = world.NPCDataHelper.BuildNPC(definition, false, false);
                if (newActor == null) return false;

                // Spawned actors are aggressive and join the enemy faction.
                newActor.AI?.SetAggression(true);
                // The faction list is created if absent, and the enemy faction is added only once,
                // even if the actor already carries it.
                newActor.Factions ??= new List<Common.Faction>();
                if (!newActor.Factions.Any(f => f.FormID == PlayerEnemyFaction))
                    newActor.Factions.Add(new Common.Faction { FormID = PlayerEnemyFaction, Rank = 0 });

                // Only actors that were built are tracked, so the room-cleared test and the
                // despawn on stop see exactly these.
                run.SpawnedActors.Add(newActor.EntityId);
                return true;
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.INFO, "DangerRoom: spawn of 0x{0:X8} failed: {1}", baseFormId, ex.Message);
                return false;
            }
        }
    }
}
