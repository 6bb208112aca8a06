/*
 * Holds the fixed ids, team limits and lookup tables for the Babylon mode, and builds its mutable
 * tables once, in the static constructor. The constructor turns one table of mod maps into two
 * parallel lists and a name-keyword lookup, then adds the two non-mod maps to that lookup. It also
 * lays out the storm circles from BabylonMatch.NukeMapRadius. Every member is static, so all code
 * that uses this type shares the same lists and circles.
 */
using System.Collections.Generic;

namespace Server76.Logic.World.Babylon
{
    public class BabylonConstants
    {
        /// <summary>
        /// These three list ids are internal, so only code in this assembly can see them, unlike
        /// the public ids below.
        /// </summary>
        internal const uint BriefcaseList = 5287901;
        internal const uint BobbleheadList = 4684092;
        internal const uint MagazineList = 4684091;
        public const uint BabylonLocation = 2850861u;
        public const uint BabylonID = 4267704610u;
        public const uint BabylonResource = 4294967295u;
        /// <summary>
        /// With 13 teams of at most 4 players each, these limits allow at most 52 team slots.
        /// </summary>
        public const int MaxTeams = 13;
        public const int MaxTeamSize = 4;
        /// <summary>
        /// Morgantown and Flatwoods are not in ModMapPool or ModMapNames; they appear only in
        /// MapNameKeywordEditorIds.
        /// </summary>
        public const uint Babylon_Morgantown = 5122542u;
        public const uint Babylon_Flatwoods = 5578464u;
        public const string MapModName = "NWMapExtension";
        /// <summary>
        /// Each id here appears once in the constructor's map table, and its row there fixes its
        /// position in ModMapPool, so adding a map needs both a constant and a row.
        /// </summary>
        public const uint Babylon_Whitespring = 16779264u;
        public const uint Babylon_Watoga = 16779266u;
        public const uint Babylon_Charleston = 16779267u;
        public const uint Babylon_HarpersFerry = 16779268u;
        public const uint Babylon_Grafton = 16779269u;
        public const uint Babylon_Welch = 16779270u;
        public const uint Babylon_PleasantValley = 16779271u;
        public const uint Babylon_FtDefiance = 16779272u;
        public const uint Babylon_PointPleasant = 16779280u;
        public const uint Babylon_AshHeap = 16779282u;
        /// <summary>
        /// Marking these readonly fixes only the reference, so the list contents can still change.
        /// ModMapPool and ModMapNames share one order, so index i in each names the same map.
        /// </summary>
        public static readonly System.Collections.Generic.List<uint> ModMapPool;
		public static readonly System.Collections.Generic.List<string> ModMapNames;
		/// <summary>
		/// The keys are map ids, and the values are EditorId strings built from the constant names,
		/// not from the display names.
		/// </summary>
		public static readonly System.Collections.Generic.Dictionary<uint, string> MapNameKeywordEditorIds;
		/// <summary>
		/// These lists are not readonly, so any code can replace them as well as add to them.
		/// </summary>
		public static System.Collections.Generic.List<uint> xmarkersflatwoods;
		public static System.Collections.Generic.List<uint> xmarkersmorgantown;
		public static System.Collections.Generic.List<uint> collisionmarkers;
		public static System.Collections.Generic.List<uint> magazines;
		public static System.Collections.Generic.List<uint> magazineAlchValues;
		public static System.Collections.Generic.List<uint> magazineMsgValues;
		public static System.Collections.Generic.List<uint> bobbleheads;
		public static System.Collections.Generic.List<uint> bobbleheadalchvalues;
		public static System.Collections.Generic.List<uint> bobbleheadmgefvalues;
		public static System.Collections.Generic.List<uint> bobbleheadspelvalues;
		public static System.Collections.Generic.List<uint> bobbleheadmagvalues;
		public static System.Collections.Generic.List<uint> bobbleheaddurationvalues;
		public static System.Collections.Generic.List<uint> bobbleheadmsgvalues;
	
		public static System.Collections.Generic.List<uint> Babylon_Greeting_Entry;
		public static System.Collections.Generic.List<uint> Babylon_Greeting_Entry2;
		public static System.Collections.Generic.List<uint> Babylon_Greeting_In_Storm;
		public static System.Collections.Generic.List<uint> Babylon_Greeting_Safe_From_Storm;
		public static System.Collections.Generic.List<uint> Babylon_Greeting_Final_10;
		public static System.Collections.Generic.List<uint> Babylon_Greeting_Final_2;
		public static System.Collections.Generic.List<uint> BabylonPlayer_Dead;
		public static System.Collections.Generic.List<uint> BabylonPlayer_Win;
		public static System.Collections.Generic.List<uint> Babylon_Round_Start;
		public static System.Collections.Generic.List<uint> Babylon_Vote;
		public static System.Collections.Generic.List<uint> Babylon_Time_To_Vote;
		public static System.Collections.Generic.List<uint> Babylon_Vote_Failed;
		public static System.Collections.Generic.List<uint> Babylon_Nuke;
		public static System.Collections.Generic.List<uint> Babylon_Briefcase;
		/// <summary>
		/// All circles share the centre Vector2.Zero and differ only in radius and CircleId.
		/// </summary>
		public static List<StormCircle> stormCircles { get; set; }

		/// <summary>
		/// The mod maps are the ones this class names, in the order the launcher's map setting
		/// counts them (setting n picks ModMapPool[n - 1]). No form lists ship with the code: the
		/// placement, pickup and voice-line lists start empty. A map's name keyword is found by the
		/// EditorId "&lt;map constant's name&gt;_MapName". The storm starts at the whole map
		/// (BabylonMatch.NukeMapRadius) and halves five times, a minute still and a minute
		/// closing each.
		/// </summary>
		static BabylonConstants()
		{
			// Each map's id, display name and constant name sit in one row, so the lists built
			// from this table stay in the same order.
			var maps = new (uint Id, string Name, string Constant)[]
			{
				(Babylon_Whitespring, "Whitespring", nameof(Babylon_Whitespring)),
				(Babylon_Watoga, "Watoga", nameof(Babylon_Watoga)),
				(Babylon_Charleston, "Charleston", nameof(Babylon_Charleston)),
				(Babylon_HarpersFerry, "Harpers Ferry", nameof(Babylon_HarpersFerry)),
				(Babylon_Grafton, "Grafton", nameof(Babylon_Grafton)),
				(Babylon_Welch, "Welch", nameof(Babylon_Welch)),
				(Babylon_PleasantValley, "Pleasant Valley", nameof(Babylon_PleasantValley)),
				(Babylon_FtDefiance, "Fort Defiance", nameof(Babylon_FtDefiance)),
				(Babylon_PointPleasant, "Point Pleasant", nameof(Babylon_PointPleasant)),
				(Babylon_AshHeap, "Ash Heap", nameof(Babylon_AshHeap)),
			};
			ModMapPool = maps.Select(m => m.Id).ToList();
			ModMapNames = maps.Select(m => m.Name).ToList();
			// ToDictionary throws on a duplicate Id, so every id in the table must be distinct.
			// For Babylon_Watoga, the value is "Babylon_Watoga_MapName".
			MapNameKeywordEditorIds = maps.ToDictionary(m => m.Id, m => m.Constant + "_MapName");
			// The indexer adds a key or overwrites an existing one, so these two lines cannot
			// throw even if an id is already a key.
			MapNameKeywordEditorIds[Babylon_Morgantown] = nameof(Babylon_Morgantown) + "_MapName";
			MapNameKeywordEditorIds[Babylon_Flatwoods] = nameof(Babylon_Flatwoods) + "_MapName";

			// Each collection expression creates a new empty List<uint>, so no two fields share
			// one list.
			xmarkersflatwoods = []; xmarkersmorgantown = []; collisionmarkers = [];
			magazines = []; magazineAlchValues = []; magazineMsgValues = [];
			bobbleheads = []; bobbleheadalchvalues = []; bobbleheadmgefvalues = []; bobbleheadspelvalues = [];
			bobbleheadmagvalues = []; bobbleheaddurationvalues = []; bobbleheadmsgvalues = [];
			Babylon_Greeting_Entry = []; Babylon_Greeting_Entry2 = []; Babylon_Greeting_In_Storm = [];
			Babylon_Greeting_Safe_From_Storm = []; Babylon_Greeting_Final_10 = []; Babylon_Greeting_Final_2 = [];
			BabylonPlayer_Dead = []; BabylonPlayer_Win = []; Babylon_Round_Start = []; Babylon_Vote = [];
			Babylon_Time_To_Vote = []; Babylon_Vote_Failed = []; Babylon_Nuke = []; Babylon_Briefcase = [];

			stormCircles = [];
			// The radii are fixed from the value NukeMapRadius has when this type is first used.
			float radius = BabylonMatch.NukeMapRadius;
			// The radius halves after each circle is added, so with R as NukeMapRadius, circle 1
			// gets R, circle 2 gets R/2 and circle 6 gets R/32.
			for (int id = 1; id <= 6; id++, radius /= 2f)
				stormCircles.Add(new StormCircle(System.Numerics.Vector2.Zero, radius) { CircleId = id, SafeTime = 60000, ConstrictTime = 60000 });
		}

	}
}
