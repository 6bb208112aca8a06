/*
 * Resolves the event's form IDs from raw ESM records and holds the fixed tables and per-run state
 * that the event's logic reads and updates. FasnachtEsmData.Load scans the event QUST's aliases,
 * every QUST editor ID, and every scene parented to the event quest. It collects form IDs under
 * string keys, and callers read them back through Form or Position with a hardcoded fallback
 * value. The robot roster, prop lists and package tables are keyed by the same robot base forms,
 * so an entry added to one usually needs matching entries in the others. RandomHandyDialog sets up
 * the timer that plays a random master-of-ceremonies line to every connected peer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic.AI;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.World.Classes;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Quest;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using Server76.Logic.Common.FormIDRemapper;
using System.Numerics;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using static Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer
{
    public partial class E01F_Fasnacht : EventQuestBase, IFasnachtHost
    {
        // -------------------------------------------------------------------
        // Resolves this quest's aliases, markers and dialogue quests from the
        // raw ESM. A value that could not be resolved falls back to the
        // hardcoded form; a missing QUST record leaves all fallbacks in place.
        // -------------------------------------------------------------------
        private sealed class FasnachtEsmData
        {
            /// <summary>
            /// Every scene that Load keeps must have this form as its parent quest, and this is the
            /// QUST record that is read for aliases.
            /// </summary>
            private const uint QuestForm = 0x0049886E;
            private readonly WorldStateService world;
            /// <summary>
            /// Uses the default case-sensitive comparer, unlike aliasIds, so keys must match
            /// exactly, such as "BakerParadeStartMarker".
            /// </summary>
            private readonly Dictionary<string, uint> forms = new();
            /// <summary>
            /// Maps alias name to alias Id without regard to case; a repeated name keeps the Id of
            /// the last alias.
            /// </summary>
            private readonly Dictionary<string, int> aliasIds = new(StringComparer.OrdinalIgnoreCase);
            private readonly List<uint> dialogueQuests = new();

            private FasnachtEsmData(WorldStateService worldState) => world = worldState;

            /// <summary>
            /// With no world state, no ESM, or no QUST record, the returned instance has empty
            /// maps. Form and Position then return their fallbacks, AliasId returns -1 and
            /// DialogueQuests is empty.
            /// </summary>
            public static FasnachtEsmData Load(WorldStateService worldState)
            {
                FasnachtEsmData data = new(worldState);
                ESMService esm = worldState?.ESM;
                QUST quest = esm?.GetRawTyped<QUST>(QuestForm, "QUST");
                if (quest == null)
                {
                    Logging.Write(LogLevel.Warning,
                        "E01F_Fasnacht: QUST {0:X8} was not available from raw ESM; hardcoded fallbacks remain active.",
                        QuestForm);
                    return data;
                }

                // A forced reference is stored under the bare alias name and a unique actor under
                // name + "Base". The unique actor's first placed reference is stored under name +
                // "Reference", except that MasterCeremoniesRobot uses the key
                // "MasterCeremoniesReference".
                foreach (RefAlias alias in quest.RefAliases)
                {
                    if (!string.IsNullOrEmpty(alias.Name))
                        data.aliasIds[alias.Name] = (int)alias.Id;

                    if (alias.ForcedReference is { } forced && forced != 0)
                        data.Set(alias.Name, forced, "QUST alias forced ref");
                    if (alias.UniqueActor is { } uniqueActor && uniqueActor != 0)
                    {
                        data.Set(alias.Name + "Base", uniqueActor, "QUST alias unique actor");
                        TESObjectREFR uniqueActorRef = esm.GetRawReferencesByBase(uniqueActor).FirstOrDefault();
                        if (uniqueActorRef != null)
                            data.Set(alias.Name == "MasterCeremoniesRobot"
                                ? "MasterCeremoniesReference"
                                : alias.Name + "Reference",
                                uniqueActorRef.FormId,
                                "QUST alias unique actor placement");
                    }
                }

                // Every QUST in the ESM is checked, and any whose editor ID begins with the
                // dialogue prefix (in any letter case) is added in scan order.
                foreach (uint formId in esm.GetRawFormIdsByType("QUST"))
                {
                    string editorId = esm.GetRawNode(formId)?.EditorId;
                    if (editorId != null && editorId.StartsWith("Dialogue_E01F_Fasnacht", StringComparison.OrdinalIgnoreCase))
                        data.dialogueQuests.Add(formId);
                }

                // Alias Ids must be unique within the quest, because ToDictionary throws on a
                // repeated key.
                Dictionary<int, string> aliasNames = quest.RefAliases.ToDictionary(a => (int)a.Id, a => a.Name);
                int sceneCount = 0;
                foreach (uint sceneForm in esm.GetRawFormIdsByType("SCEN"))
                {
                    SCEN scene = esm.GetRawTyped<SCEN>(sceneForm, "SCEN");
                    if (scene == null || scene.Parentquest != QuestForm)
                        continue;
                    sceneCount++;
                    foreach (SceneAction action in scene.Actions)
                    {
                        // Only actions that carry packages are used; other actions leave the maps
                        // unchanged.
                        if (action.PackageActionPayload?.Packages == null)
                            continue;
                        // The actor's alias is needed only for the per-robot parade-start key.
                        // Packages from actions without a known alias can still fill the shared
                        // parade markers below.
                        string alias = aliasNames.TryGetValue(action.ActorId, out string a) ? a : null;
                        foreach (uint packageForm in action.PackageActionPayload.Packages)
                        {
                            PACK package = esm.GetRawTyped<PACK>(packageForm, "PACK");
                            // A null package or one with no Location input gives 0 and is skipped,
                            // so package is non-null from here on.
                            uint target = PackageLocationTarget(package);
                            if (target == 0)
                                continue;
                            if (!string.IsNullOrEmpty(alias) && (package.EditorId?.Contains("TravelToParadeStart") ?? false))
                            {
                                // Example: an action whose actor alias is "Butcher" running a
                                // TravelToParadeStart package stores its location target under
                                // "ButcherParadeStartMarker".
                                string key = alias == "MasterCeremoniesRobot" ? "MasterCeremoniesParadeStartMarker" : alias + "ParadeStartMarker";
                                data.Set(key, target, "SCEN " + scene.EditorId + " package " + package.EditorId);
                            }
                            // This is an else-if chain, so a package fills at most one of these
                            // keys. If several scenes supply the same key, the last one read wins,
                            // and Set logs the change.
                            if (package.EditorId?.Contains("TravelToParadeMarker1B") ?? false)
                                data.Set("ParadeMarker1B", target, "SCEN " + scene.EditorId + " package " + package.EditorId);
                            else if (package.EditorId?.Contains("TravelToParadeMarker3") ?? false)
                                data.Set("ParadeMarker3", target, "SCEN " + scene.EditorId + " package " + package.EditorId);
                            else if (package.EditorId?.Contains("TravelToParadeMarker5") ?? false)
                                data.Set("ParadeMarker5", target, "SCEN " + scene.EditorId + " package " + package.EditorId);
                            else if (package.EditorId?.Contains("MCTravelToBonfire") ?? false)
                                data.Set("MasterCeremoniesBonfireTravelMarker", target, "SCEN " + scene.EditorId + " package " + package.EditorId);
                        }
                    }
                }

                // Verify only logs. It does not replace any resolved value with the expected one.
                data.Verify(sceneCount);
                return data;
            }

            /// <summary>
            /// Returns -1 for a null or unknown name, and the lookup ignores letter case.
            /// </summary>
            public int AliasId(string aliasName) => aliasName != null && aliasIds.TryGetValue(aliasName, out int id) ? id : -1;
            public IReadOnlyList<uint> DialogueQuests => dialogueQuests;

            /// <summary>
            /// Builds the enum name "RACE_" plus the race form's ToHex text and parses it into
            /// RaceList. A missing NPC, a zero race, or a name with no matching member falls back
            /// to MisterHandyBase and logs a warning.
            /// </summary>
            public RaceList Race(uint baseForm)
            {
                uint? race = world?.ESM?.GetRawNpc(baseForm)?.Race;
                if (race is > 0 && Enum.TryParse("RACE_" + race.Value.ToHex(), out RaceList parsed))
                    return parsed;
                Logging.Write(LogLevel.Warning,
                    "E01F_Fasnacht: could not resolve race for NPC {0:X8} from ESM; using default.",
                    baseForm);
                return RaceList.MisterHandyBase;
            }
            /// <summary>
            /// Returns null when there is no ESM or no name.
            /// </summary>
            public string Name(uint baseForm) => world?.ESM?.GetRawName(baseForm);

            /// <summary>
            /// A stored 0 would count as missing, although Set never stores 0.
            /// </summary>
            public uint Form(string key, uint fallback) => forms.TryGetValue(key, out uint value) && value != 0 ? value : fallback;

            /// <summary>
            /// Reads the placement from the ESM record, not from the live object, so it gives the
            /// position as authored. The key is tried as REFR first and then as ACHR, which is
            /// assignable to the same variable. The fallback is returned when the key is
            /// unresolved, neither record exists, or the position has fewer than three components.
            /// </summary>
            public Vector3 Position(string key, Vector3 fallback)
            {
                uint form = Form(key, 0);
                if (form == 0)
                    return fallback;
                REFR reference = world?.ESM?.GetRawTyped<REFR>(form, "REFR");
                reference ??= world?.ESM?.GetRawTyped<ACHR>(form, "ACHR");
                if (reference == null || reference.Position is not { Length: >= 3 })
                    return fallback;
                return new Vector3(reference.Position[0], reference.Position[1], reference.Position[2]);
            }

            /// <summary>
            /// Blank keys and zero form IDs are ignored. Writing a different value to an existing
            /// key overwrites it with a warning, and writing the same value again does nothing
            /// visible.
            /// </summary>
            private void Set(string key, uint formId, string source)
            {
                if (string.IsNullOrWhiteSpace(key) || formId == 0)
                    return;
                if (forms.TryGetValue(key, out uint previous) && previous != formId)
                    Logging.Write(LogLevel.Warning,
                        "E01F_Fasnacht: ESM key {0} changed from {1:X8} to {2:X8} via {3}.",
                        key, previous, formId, source);
                forms[key] = formId;
            }

            /// <summary>
            /// Only the first input whose Type is exactly "Location" and whose Location is set
            /// counts; later inputs are not read.
            /// </summary>
            private static uint PackageLocationTarget(PACK package)
            {
                if (package?.DataInputValues == null)
                    return 0;
                foreach (DataInputValue input in package.DataInputValues)
                {
                    if (input.Type == "Location" && input.Location != null)
                        return input.Location.Target;
                }
                return 0;
            }

            /// <summary>
            /// Keys such as EventRootMarker, BakersPantry or Bonfire are filled only by the
            /// forced-reference branch of Load. They therefore resolve only when a quest alias
            /// carries exactly that name.
            /// </summary>
            private void Verify(int sceneCount)
            {
                Logging.Write(LogLevel.Debug,
                    "E01F_Fasnacht: raw ESM resolver loaded {0} parented SCEN records.",
                    sceneCount);
                var expected = new Dictionary<string, uint>
                {
                    ["EventRootMarker"] = 0x00498882,
                    ["MasterCeremoniesRobotBase"] = 0x00498883,
                    ["MasterCeremoniesReference"] = 0x00498886,
                    ["BakerStartMarker"] = 0x00498898,
                    ["BeekeeperStartMarker"] = 0x00498899,
                    ["CandlemakerStartMarker"] = 0x0049889A,
                    ["ButcherStartMarker"] = 0x0049889B,
                    ["LibrarianStartMarker"] = 0x0049889C,
                    ["MusicianStartMarker"] = 0x0049889D,
                    ["DecoratorStartMarker"] = 0x0049889E,
                    ["WoodsmanStartMarker"] = 0x0049889F,
                    ["BakerParadeStartMarker"] = 0x004988A4,
                    ["BeekeeperParadeStartMarker"] = 0x004988A5,
                    ["WoodsmanParadeStartMarker"] = 0x004988A6,
                    ["MusicianParadeStartMarker"] = 0x004988A7,
                    ["LibrarianParadeStartMarker"] = 0x004988A8,
                    ["ButcherParadeStartMarker"] = 0x004988A9,
                    ["DecoratorParadeStartMarker"] = 0x004988AA,
                    ["CandlemakerParadeStartMarker"] = 0x004988AB,
                    ["MasterCeremoniesParadeStartMarker"] = 0x0047B7C5,
                    ["ParadeMarker1B"] = 0x0047CEC4,
                    ["ParadeMarker3"] = 0x0047B7CE,
                    ["ParadeMarker5"] = 0x0047B7D0,
                    ["Bonfire"] = BonfireRef,
                    ["BakersPantry"] = 0x004988AF,
                    ["ButchersCooler"] = 0x0046FBAE,
                    ["CandlemakersBox"] = 0x00477AED,
                    ["Woodpile"] = 0x00477AEF
                };
                // Each expected key logs one line: a warning if it is unresolved, a warning if it
                // resolved to a different form, and a debug line if it matches.
                foreach (KeyValuePair<string, uint> item in expected)
                {
                    if (!forms.TryGetValue(item.Key, out uint resolved))
                        Logging.Write(LogLevel.Warning,
                            "E01F_Fasnacht: ESM did not resolve {0}; fallback {1:X8} will be used.",
                            item.Key, item.Value);
                    else if (resolved != item.Value)
                        Logging.Write(LogLevel.Warning,
                            "E01F_Fasnacht: ESM {0} resolved {1:X8}, expected old hardcoded {2:X8}.",
                            item.Key, resolved, item.Value);
                    else
                        Logging.Write(LogLevel.Debug,
                            "E01F_Fasnacht: ESM {0} matched old hardcoded {1:X8}.",
                            item.Key, resolved);
                }
            }
        }

        private readonly FormIndexLists.Quests FasnachtQuestIndex = Quests.Fasnacht;
        private uint findProtectronsTimer = 900;
        private uint talkToMoCTimer = 600;
        private uint eventTimer = 1800;

        /// <summary>
        /// Holds no entries when constructed; every Actor in it comes from code that adds to it.
        /// </summary>
        private readonly List<Actor> honeyBeasts = new();
        private readonly List<uint> instrumentsToMonitor = new() { 0x0031DAE1, 0x0031DAE4, 0x0031DAE5 };
        /// <summary>
        /// Per-robot run state kept in the roster. The boolean flags all start false and Progress
        /// starts at 0, with a byte range of 0 to 255.
        /// </summary>
        private sealed class Marcher
        {
            public uint BaseForm;
            public string Alias;
            public Actor Actor;
            public bool Started;
            public bool Finished;
            public bool Complete;
            public bool Discovered;
            public byte Progress;
        }

        /// <summary>
        /// The key and BaseForm are always the same value. The same eight keys index
        /// MarcherParadeStartPackages, and six of them index RobotProps.
        /// </summary>
        private readonly Dictionary<uint, Marcher> roster = new()
        {
            [0x00498888] = new() { BaseForm = 0x00498888, Alias = "Baker" },
            [0x00498891] = new() { BaseForm = 0x00498891, Alias = "Beekeeper" },
            [0x00498894] = new() { BaseForm = 0x00498894, Alias = "Butcher" },
            [0x00498892] = new() { BaseForm = 0x00498892, Alias = "Candlemaker" },
            [0x00498896] = new() { BaseForm = 0x00498896, Alias = "Decorator" },
            [0x00498893] = new() { BaseForm = 0x00498893, Alias = "Librarian" },
            [0x00498895] = new() { BaseForm = 0x00498895, Alias = "Musician" },
            [0x00498897] = new() { BaseForm = 0x00498897, Alias = "Woodsman" },
        };
        private readonly Dictionary<uint, uint> marcherAliasFills = new();
        private readonly List<Actor> selectedProtectrons = new();
        private readonly HashSet<uint> placedObjects = new();
        /// <summary>
        /// Starts at -1 before any parade phase is set. waveStartedForPhase uses the same -1 start,
        /// so the two begin equal.
        /// </summary>
        private int paradePhase = -1;
        private readonly List<Actor> waveSpawns = new();
        private int waveStartedForPhase = -1;
        /// <summary>
        /// Not readonly, so the whole list can be replaced, not just changed.
        /// </summary>
        private List<Actor> legPlayers = new();
        private static readonly uint[] ParadeLegPackages =
        {
            0x003F4C8A,
            0x003F4C89,
            0x003F4C8B
        };
        private static readonly Dictionary<uint, uint> MarcherParadeStartPackages = new()
        {
            [0x00498888] = 0x004988AD,
            [0x00498891] = 0x0046FBA0,
            [0x00498894] = 0x0046FBA2,
            [0x00498892] = 0x0046FBA4,
            [0x00498896] = 0x0046FBA6,
            [0x00498893] = 0x0046FBA8,
            [0x00498895] = 0x0046FBAA,
            [0x00498897] = 0x0046FBAC,
        };
        private readonly List<Action> marcherFormation = new();
        /// <summary>
        /// 22 forms that make up most of the Librarian robot's prop list in RobotProps.
        /// </summary>
        private static readonly uint[] SteinIds =
        {
            0x003EFBDA, 0x003EFBDB, 0x003EFBDD, 0x003EFBDE, 0x003EFBDF, 0x003EFBE0, 0x003EFBE1, 0x003EFBE4,
            0x003EFBE5, 0x003EFBE6, 0x003EFBE7, 0x003F4BD1, 0x003F4BD2, 0x003F4BD3, 0x003F4BD4, 0x003F4BD5,
            0x003F4BD6, 0x003F4BD7, 0x003F4BD8, 0x003F4BD9, 0x003F4BDA, 0x003F4BDB
        };
        /// <summary>
        /// Stage 100 is already in the set on construction, so it counts as entered before any
        /// stage change is recorded.
        /// </summary>
        private readonly HashSet<ushort> enteredStages = new() { 100 };
        private readonly HashSet<uint> enabledDecorMarkers = new();
        private readonly Dictionary<int, List<ScriptBase>> aliasScripts = new();
        /// <summary>
        /// Beekeeper and Musician have no entry, so a lookup for them finds no key. Some first
        /// entries match Verify's expected values: 0x004988AF is BakersPantry, 0x0046FBAE is
        /// ButchersCooler, 0x00477AED is CandlemakersBox and 0x00477AEF is Woodpile.
        /// </summary>
        private static readonly Dictionary<uint, uint[]> RobotProps = new()
        {
            [0x00498888] = new uint[] { 0x004988AF, 0x003EE38F, 0x003EE390, 0x003EE391, 0x003EE392, 0x003EE393, 0x003EE394, 0x003EE395, 0x003EE396, 0x003EE397, 0x003EE39A },
            [0x00498894] = new uint[] { 0x0046FBAE },
            [0x00498892] = new uint[] { 0x00477AED, 0x00477AFB, 0x00477AFC, 0x00477AFD, 0x00477AFE, 0x00477AFF, 0x00477B00, 0x00477B01, 0x00477B02, 0x00477B03, 0x0059EFE7 },
            [0x00498896] = new uint[] { 0x004787E3, 0x004787E4, 0x004787E6, 0x004787E0 },
            [0x00498893] = SteinIds.Prepend(0x003F050Eu).ToArray(),
            [0x00498897] = new uint[] { 0x00477AEF },
        };
        private static readonly uint[] AttackTriggerMarkers = { 0x0047B7D9, 0x0047CEC6, 0x0047CECD };
        /// <summary>
        /// Five entries with repeats: the first two are the same form, the next two are another,
        /// and the last is a third.
        /// </summary>
        private static readonly uint[] MarcherParadePackages = { 0x0047B7CB, 0x0047B7CB, 0x003FC1F4, 0x003FC1F4, 0x003FC1F3 };
        /// <summary>
        /// The same ten forms, in the same order, as the Baker's props after its first entry.
        /// </summary>
        private static readonly uint[] EggClusters = { 0x003EE38F, 0x003EE390, 0x003EE391, 0x003EE392, 0x003EE393, 0x003EE394, 0x003EE395, 0x003EE396, 0x003EE397, 0x003EE39A };

        public E01F_Fasnacht() { }

        /// <summary>
        /// Reads the position of the live object in ObjectManager, unlike FasnachtEsmData.Position,
        /// which reads the ESM placement.
        /// </summary>
        private Vector3 GetMarkerPosition(uint objectId) => worldState.ObjectManager[objectId].Position;

        private void RandomHandyDialog()
        {
            // The bark IDs are collected once, so the timer callback replays this fixed list and
            // never sees later changes.
            List<uint> dialogids = FasnachtBarks(Esm().AliasId("MasterCeremoniesRobot"), FasnachtForm("MasterCeremoniesRobotBase", 0x00498883))
                .Select(d => d.DialogID).ToList();
            // With no barks there is nothing to pick from, so no timer is created.
            if (dialogids.Count == 0) return;
            worldState.TimerService.CreateTimer(15, id =>
            {
                // One index is drawn per firing and reused for every peer, so all peers hear the
                // same line from the master of ceremonies.
                int index = MersenneRandom.Random(0, dialogids.Count);
                foreach (AccountSession peer in worldState.ActorManager.GetPeers())
                    worldState.DialogueManager.PlayDialog(dialogids[index], MasterCeremoniesReference(), peer.ActiveActor);
            }, true);
        }
    }

    /// <summary>
    /// Pairs a decoration box's form with the forms of its decorations. decorations stays null
    /// until it is assigned.
    /// </summary>
    internal class DecorationData
    {
        public uint owningDecorBox { get; set; }
        public List<uint> decorations { get; set; }
    }
}
