/*
 * Reads the plant rows from the master quest's script property into a static map keyed by
 * location. It also builds a static map from each constant location to marker IDs per subsystem,
 * by scanning that location's record for each subsystem keyword. Init sets the quest identity,
 * runs the base initialisation, builds both maps and marks the quest running. Each builder runs at
 * most once per process, guarded by its own static flag. Every public accessor calls its builder
 * first, so lookups work even before Init, and all instances share the same maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services;
using DataSvc = Server76.Logic.Services.ServiceClasses.WorldStateService;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// SEQ_PowerPlantMaster. Parses the PowerPlantData VMAD plant rows and resolves the
    /// subsystem support collections for each known plant location.
    /// </summary>
    public class PowerPlantMaster : EventQuestBase
    {
        /// <summary>The 3 Power Plant locations.</summary>
        public static readonly uint[] KnownLocations = new uint[] { 0x91F07, 0x955B5, 0x41FC };

        /// <summary>Subsystem keyword (location reference type) per support collection.</summary>
        public static readonly Dictionary<string, uint> SubsystemKeywords = new Dictionary<string, uint>
        {
            ["Reactor"] = 0x2DC260,          // KY_PP_SubsystemType_Reactor
            ["Generator"] = 0x2DC261,        // KY_PP_SubsystemType_Generator
            ["CoolingTower01"] = 0x382717,   // KY_PP_SubsystemType_CoolingTower01
            ["CoolingTower02"] = 0x2DC26C,   // KY_PP_SubsystemType_CoolingTower02
            ["General"] = 0x382716           // KY_PP_SubsystemType_General
        };

        public override void Init()
        {
            questIndex = (FormIDRemapper.FormIndexLists.Quests)673; // SEQ_PowerPlantMaster
            questFormID = MasterQuestForm;
            base.Init();
            // Plant data and support collections do not depend on each other, because the support
            // collections iterate KnownLocations rather than the parsed plant rows.
            BuildPlantData();
            BuildSupportCollections();
            IsRunning = true;
            // Once built, the support collection count always equals the length of KnownLocations,
            // since every constant location gets an entry even when nothing matches.
            Logging.Write(LogLevel.DebugWarn,
                "PowerPlantMaster: {0} plant data record(s), support collections for {1} location(s).",
                plantData.Count, supportCollections.Count);
        }

        private const uint MasterQuestForm = 0x003E7F12;

        // ---------------- Plant data ----------------

        public readonly struct PlantData
        {
            public readonly uint Location;
            public readonly uint EventRootExterior;
            public readonly uint EventRootInterior;
            public readonly uint ShortNameLocation;
            public readonly uint TitleNameLocation;
            public readonly uint TitleMessageBar;

            public PlantData(uint location, uint ext, uint interior, uint shortName, uint titleName, uint titleBar)
            {
                Location = location;
                EventRootExterior = ext;
                EventRootInterior = interior;
                ShortNameLocation = shortName;
                TitleNameLocation = titleName;
                TitleMessageBar = titleBar;
            }
        }

        /// <summary>
        /// Keyed by the row's location form ID; if two rows share a location, the later row
        /// overwrites the earlier one.
        /// </summary>
        private static readonly Dictionary<uint, PlantData> plantData = new Dictionary<uint, PlantData>();
        /// <summary>
        /// The flag is set before parsing, so a failed or empty parse is never retried; plantData
        /// then stays empty and PlantLocations falls back to the constants.
        /// </summary>
        private static bool plantDataBuilt;

        /// <summary>Parse PowerPlantData[] rows into lookup maps (once).</summary>
        public static void BuildPlantData()
        {
            if (plantDataBuilt) return;
            plantDataBuilt = true;

            // The service may come back null; the null-conditional chain then yields no property
            // and ends in the not-found branch.
            var world = ServiceHost.GetService<DataSvc>(required: true, throwOnServiceIsNull: false);
            // The raw ESM record is tried first, and the data service is queried only when that
            // lookup gives null.
            var qust = world?.ESM?.GetRawTyped<Server76.Logic.ESM.Signatures.QUST>(MasterQuestForm, "QUST")
                       ?? world?.DataService?.Get<Server76.Logic.ESM.Signatures.QUST>(MasterQuestForm);
            var vmad = qust?.Virtualmachineadapter;
            var script = vmad?.Scripts?.FirstOrDefault(s => string.Equals(
                s.Scriptname, "powerplantmasterquestscript", StringComparison.OrdinalIgnoreCase));
            var prop = script?.Properties?.FirstOrDefault(p => string.Equals(
                p.Propertyname, "PowerPlantData", StringComparison.OrdinalIgnoreCase));
            // Reached when any link is missing: the service, the quest, its VMAD, the script, the
            // property or its array.
            if (prop?.Data?.ScriptArray == null)
            {
                Logging.Write(LogLevel.DebugWarn, "PowerPlantMaster: PowerPlantData VMAD not found; PlantData empty.");
                return;
            }

            foreach (var row in prop.Data.ScriptArray)
            {
                // Gives the form ID of the named object property in this row, or 0 when the
                // property is absent or has no object data.
                uint Field(string name) =>
                    row.Properties?.FirstOrDefault(p => string.Equals(p.Propertyname, name, StringComparison.OrdinalIgnoreCase))
                        ?.Data?.ObjectData?.FormID ?? 0;
                var loc = Field("PowerPlantLocation");
                // Rows without a location are dropped, but a kept row may still carry 0 in any of
                // its other fields.
                if (loc == 0) continue;
                plantData[loc] = new PlantData(
                    loc,
                    Field("PowerPlantEventRootExterior"),
                    Field("PowerPlantEventRootInterior"),
                    Field("PowerPlantLocationShortName"),
                    Field("PowerPlantLocationTitleName"),
                    Field("PowerPlantTitleMessageBar"));
            }
        }

        public static bool TryGetPlantData(uint location, out PlantData data)
        {
            BuildPlantData();
            // Returns false for an unknown location or after a failed parse, with data left at its
            // default of all zero fields.
            return plantData.TryGetValue(location, out data);
        }

        /// <summary>The plant locations, from PowerPlantData when it parsed, else
        /// the known constants.</summary>
        public static IReadOnlyList<uint> PlantLocations
        {
            get
            {
                BuildPlantData();
                // When rows parsed, a new array is built on each call, in the dictionary's
                // enumeration order.
                return plantData.Count > 0 ? plantData.Keys.ToArray() : KnownLocations;
            }
        }

        // ---------------- Support collections ----------------

        /// <summary>locationFormId → (subsystem name → marker worldIds).</summary>
        private static readonly Dictionary<uint, Dictionary<string, List<uint>>> supportCollections
            = new Dictionary<uint, Dictionary<string, List<uint>>>();

        private static bool built;

        /// <summary>Build the support collections per known location (once).</summary>
        public static void BuildSupportCollections()
        {
            if (built) return;
            built = true;
            var world = ServiceHost.GetService<DataSvc>(required: true, throwOnServiceIsNull: false);
            // Only the constant locations are covered, even if the parsed plant rows name other
            // locations.
            foreach (var location in KnownLocations)
            {
                var byType = new Dictionary<string, List<uint>>();
                foreach (var kv in SubsystemKeywords)
                {
                    // Every subsystem gets a list, even an empty one, so each key in
                    // SubsystemKeywords exists for each constant location.
                    byType[kv.Key] = ResolveLocationMarkersByType(world, location, kv.Value);
                }
                supportCollections[location] = byType;
            }
        }

        /// <summary>The marker worldIds of a subsystem at a location.</summary>
        public static IReadOnlyList<uint> GetSupportRefs(uint locationFormId, string subsystem)
        {
            BuildSupportCollections();
            // The subsystem lookup uses the default, case-sensitive string comparer. An unknown
            // location or subsystem name yields an empty array instead of null.
            return supportCollections.TryGetValue(locationFormId, out var byType)
                && byType.TryGetValue(subsystem, out var refs)
                    ? refs
                    : Array.Empty<uint>();
        }

        /// <summary>Walk the LCTN cell-static references for the first instance of a locref type.</summary>
        public static uint ResolveLocationMarker(DataSvc world, uint locationForm, uint refType)
        {
            var refs = ResolveLocationMarkersByType(world, locationForm, refType);
            // Returns 0 when nothing matches; otherwise returns the first match in the scan order
            // used below.
            return refs.Count > 0 ? refs[0] : 0;
        }

        /// <summary>All LCTN worldids whose Locationreferencetype == refType — the support
        /// collection (e.g. every KY_PP_SubsystemType_Generator instance).</summary>
        public static List<uint> ResolveLocationMarkers(DataSvc world, uint locationForm, uint refType)
            => ResolveLocationMarkersByType(world, locationForm, refType);

        /// <summary>
        /// Never returns null, and returns an empty list when the location record is missing.
        /// Matching markers are not deduplicated, so a marker found in two lists appears twice.
        /// </summary>
        private static List<uint> ResolveLocationMarkersByType(DataSvc world, uint locationForm, uint refType)
        {
            var found = new List<uint>();
            var lctn = world?.ESM?.GetRawTyped<ESM.Signatures.LCTN>(locationForm, "LCTN")
                       ?? world?.DataService?.Get<ESM.Signatures.LCTN>(locationForm);
            if (lctn == null) return found;
            // Lists are scanned in order: location, actor, then reference. For example, two
            // matches in the location list and one in the reference list give three IDs in that
            // order.
            foreach (var list in new[] { lctn.Locationcellstaticreferences, lctn.Actorcellstaticreferences, lctn.Referencecellstaticreferences })
            {
                if (list == null) continue;
                foreach (var c in list)
                {
                    // Entries whose marker is 0 are skipped even when the type matches.
                    if (c.Locationreferencetype == refType && c.Marker != 0) found.Add(c.Marker);
                }
            }
            return found;
        }
    }
}
