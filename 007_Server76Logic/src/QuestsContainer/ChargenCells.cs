/*
 * Holds static lookup tables for the five chargen cells and translates refs between the Primary
 * cell and its four copies. Map goes forward: it finds a cell's position in Cells and uses it to
 * index the row of copies for an original ref. Canonical goes backward through Reverse, a
 * dictionary built once from Equivalents when the type is initialized. Rooms lists each room's
 * refs and chair pose for every cell. Within a cell, the rooms of non-Primary cells come in a
 * different order from the Primary ones: Primary room 0's pipboy 3963443 maps to 5372870, which
 * belongs to the second room of cell 0x0051_EF57. Match rooms across cells through Map or
 * Canonical, not by array index.
 */
namespace Server76.Logic.QuestsContainer;

using System.Numerics;

/// <summary>
/// Chargen cell tables: the five chargen cells, the rooms placed in each of them, and the
/// per-cell copies of the Primary cell's refs.
/// </summary>
public static class ChargenCells {
	/// <summary>The default/Primary chargen cell; refs placed here are the originals the other cells copy.</summary>
	public const uint Primary = 0x0001_8BFE;

	/// <summary>True iff <paramref name="cellId"/> is one of the five chargen cells.</summary>
	public static bool IsChargenCell(uint cellId) => Array.IndexOf(Cells, cellId) >= 0;

	/// <summary>The per-cell equivalent of <paramref name="cg1Ref"/> in chargen cell <paramref name="cellId"/>, or <paramref name="cg1Ref"/> itself for the Primary cell / an unmapped ref.</summary>
	public static uint Map(uint cg1Ref, uint cellId) {
		// A cellId of 0 is treated like the Primary cell, so the ref comes back unchanged without
		// a table lookup. The Primary cell also needs this early return because it has no column
		// in an equivalence row.
		if (cellId == Primary || cellId == 0) return cg1Ref;
		// Array.IndexOf returns -1 when the cell is not a chargen cell, and the Primary cell
		// (index 0) has already returned. Only indexes 1 to 4 get past the slot > 0 check below.
		var slot = Array.IndexOf(Cells, cellId);            // >0 for a non-Primary chargen cell
		// Each row holds only the four non-Primary copies, so slot - 1 turns a Cells index into a
		// row column. For example, Map(641703, 0x0051_EF4F) finds slot 2 and returns row[1], which
		// is 3614018. A ref with no row, or a cell outside Cells, gives back cg1Ref unchanged.
		return slot > 0 && Equivalents.TryGetValue(cg1Ref, out var row) ? row[slot - 1] : cg1Ref;
	}

	/// <summary>Reverse of <see cref="Map"/>: any equivalent (original or a per-cell copy) → its original ref.</summary>
	public static uint Canonical(uint anyRef) => Reverse.TryGetValue(anyRef, out var cg1) ? cg1 : anyRef;
	/// <summary>
	/// Builds the copy-to-original table used by Canonical. It runs from Reverse's field
	/// initializer, and static field initializers run in source order. Equivalents is declared
	/// above Reverse, so it is already filled when this runs. If Reverse were moved above
	/// Equivalents, this method would iterate a null field and type initialization would throw.
	/// </summary>
	private static Dictionary<uint, uint> BuildReverse() {
		// Only refs found inside the rows become keys here; the originals themselves are not
		// added. Canonical still returns an original unchanged through its fallback when the
		// lookup misses.
		var rev = new Dictionary<uint, uint>();
		// Every row is walked. Each of its four copies is pointed back at that row's key, so a
		// copy from any non-Primary cell resolves to the same original.
		foreach (KeyValuePair<uint, uint[]> kv in Equivalents) {
			// The row's key is the Primary-cell original that every copy in the row maps back to.
			uint cg1 = kv.Key;
			// TryAdd keeps the first mapping stored for a ref and silently skips any later one
			// instead of throwing on a duplicate key. Rows can share copies: 5370064 and the rest
			// of its row appear under both 3715805 and 5440574. Such a copy resolves to only one
			// of those originals, the one whose row is enumerated first.
			foreach (uint r in kv.Value) rev.TryAdd(r, cg1);
		}
		// The finished table is assigned once to the static readonly Reverse field and is only
		// read afterwards, through Canonical.
		return rev;
	}

	/// <summary>The five chargen cells.</summary>
	public static readonly uint[] Cells = [
		0x0001_8BFE, // Primary
		0x0051_EF57,
		0x0051_EF4F,
		0x0051_EF4E,
		0x0051_EF4D
	];

	/// <summary>
	/// One equivalence row per original ref: its copies in the non-Primary chargen cells, in
	/// <see cref="Cells"/> order. <see cref="Map"/>/<see cref="Canonical"/> are its forward/reverse lookups.
	/// </summary>
	private static readonly Dictionary<uint, uint[]> Equivalents = new() {
		[641703u] = [5369875u, 3614018u, 3621087u, 5242249u],
		[2573857u] = [3612789u, 3619858u, 5241020u, 5248089u],
		[2854354u] = [5369945u, 3614088u, 3621157u, 5242319u],
		[2854370u] = [5369946u, 3614089u, 3621158u, 5242320u],
		[2854371u] = [5369947u, 3614090u, 3621159u, 5242321u],
		[2854372u] = [5369948u, 3614091u, 3621160u, 5242322u],
		[2854373u] = [5369949u, 3614092u, 3621161u, 5242323u],
		[2854374u] = [5369950u, 3614093u, 3621162u, 5242324u],
		[3059321u] = [5369873u, 3614016u, 3621085u, 5242247u],
		[3075205u] = [3613012u, 3620081u, 5241243u, 5248312u],
		[3086019u] = [5369866u, 3614009u, 3621078u, 5242240u],
		[3392345u] = [3613488u, 3620557u, 5241719u, 5248788u],
		[3392346u] = [3613489u, 3620558u, 5241720u, 5248789u],
		[3392347u] = [3613490u, 3620559u, 5241721u, 5248790u],
		[3392348u] = [3613492u, 3620561u, 5241723u, 5248792u],
		[3392349u] = [3613491u, 3620560u, 5241722u, 5248791u],
		[3392350u] = [3613493u, 3620562u, 5241724u, 5248793u],
		[3392351u] = [3613494u, 3620563u, 5241725u, 5248794u],
		[3392676u] = [5369876u, 3614019u, 3621088u, 5242250u],
		[3437294u] = [3611552u, 3618621u, 5239783u, 5246852u],
		[3467708u] = [3611381u, 3618450u, 5239612u, 5246681u],
		[3487726u] = [3611268u, 3618337u, 5239499u, 5246568u],
		[3606081u] = [3611012u, 3618081u, 5239243u, 5246312u],
		[3606083u] = [3611016u, 3618085u, 5239247u, 5246316u],
		[3606084u] = [3611017u, 3618086u, 5239248u, 5246317u],
		[3606086u] = [3611018u, 3618087u, 5239249u, 5246318u],
		[3606088u] = [4522720u, 4522721u, 4522722u, 4522723u],
		[3606092u] = [3611008u, 3618077u, 5239239u, 5246308u],
		[3606093u] = [3611010u, 3618079u, 5239241u, 5246310u],
		[3606094u] = [3611009u, 3618078u, 5239240u, 5246309u],
		[3606095u] = [3611011u, 3618080u, 5239242u, 5246311u],
		[3606118u] = [3611014u, 3618083u, 5239245u, 5246314u],
		[3606121u] = [3611015u, 3618084u, 5239246u, 5246315u],
		[3606223u] = [3997816u, 3997826u, 3997836u, 3997846u],
		[3606224u] = [3997815u, 3997825u, 3997835u, 3997845u],
		[3606225u] = [3997812u, 3997822u, 3997832u, 3997842u],
		[3650326u] = [3610963u, 3618032u, 5239194u, 5246263u],
		[3715793u] = [3610954u, 3618023u, 5239185u, 5246254u],
		[3715795u] = [5369842u, 3613985u, 3621054u, 5242216u],
		[3715796u] = [3610957u, 3618026u, 5239188u, 5246257u],
		[3715797u] = [3610960u, 3618029u, 5239191u, 5246260u],
		[3715798u] = [5369843u, 3613986u, 3621055u, 5242217u],
		[3715799u] = [3610956u, 3618025u, 5239187u, 5246256u],
		[3715801u] = [5369844u, 3613987u, 3621056u, 5242218u],
		[3715802u] = [3610961u, 3618030u, 5239192u, 5246261u],
		[3715803u] = [3610953u, 3618022u, 5239184u, 5246253u],
		[3715804u] = [5369845u, 3613988u, 3621057u, 5242219u],
		[3715805u] = [5370064u, 3614207u, 3621276u, 5242438u],
		[3715806u] = [5369846u, 3613989u, 3621058u, 5242220u],
		[3715807u] = [5369847u, 3613990u, 3621059u, 5242221u],
		[3715808u] = [3610958u, 3618027u, 5239189u, 5246258u],
		[3715809u] = [3610959u, 3618028u, 5239190u, 5246259u],
		[3715810u] = [5369848u, 3613991u, 3621060u, 5242222u],
		[3715811u] = [5369850u, 3613993u, 3621062u, 5242224u],
		[3963442u] = [5369813u, 3613956u, 3621025u, 5242187u],
		[3963443u] = [5372870u, 3617013u, 5238175u, 5245244u],
		[3963444u] = [5372871u, 3617014u, 5238176u, 5245245u],
		[3963445u] = [5372872u, 3617015u, 5238177u, 5245246u],
		[3963447u] = [5369808u, 3613951u, 3621020u, 5242182u],
		[3963449u] = [5372873u, 3617016u, 5238178u, 5245247u],
		[3963450u] = [5372874u, 3617017u, 5238179u, 5245248u],
		[3963451u] = [5372875u, 3617018u, 5238180u, 5245249u],
		[3963453u] = [5369809u, 3613952u, 3621021u, 5242183u],
		[3963454u] = [5369814u, 3613957u, 3621026u, 5242188u],
		[3963457u] = [5369815u, 3613958u, 3621027u, 5242189u],
		[3963458u] = [5372876u, 3617019u, 5238181u, 5245250u],
		[3963460u] = [5369810u, 3613953u, 3621022u, 5242184u],
		[3963461u] = [5372877u, 3617020u, 5238182u, 5245251u],
		[3963462u] = [5372878u, 3617021u, 5238183u, 5245252u],
		[3963465u] = [5369816u, 3613959u, 3621028u, 5242190u],
		[3963466u] = [5372879u, 3617022u, 5238184u, 5245253u],
		[3963467u] = [5372880u, 3617023u, 5238185u, 5245254u],
		[3963468u] = [5372881u, 3617024u, 5238186u, 5245255u],
		[3963470u] = [5369811u, 3613954u, 3621023u, 5242185u],
		[3963473u] = [5369817u, 3613960u, 3621029u, 5242191u],
		[3963474u] = [5369812u, 3613955u, 3621024u, 5242186u],
		[3963476u] = [5372882u, 3617025u, 5238187u, 5245256u],
		[3963477u] = [5372883u, 3617026u, 5238188u, 5245257u],
		[3963478u] = [5372884u, 3617027u, 5238189u, 5245258u],
		[3976293u] = [5372865u, 3617008u, 5238170u, 5245239u],
		[3976294u] = [5372867u, 3617010u, 5238172u, 5245241u],
		[3976295u] = [5372866u, 3617009u, 5238171u, 5245240u],
		[3976296u] = [5369806u, 3613949u, 3621018u, 5242180u],
		[3976298u] = [5369807u, 3613950u, 3621019u, 5242181u],
		[4109250u] = [5369799u, 3613942u, 3621011u, 5242173u],
		[5199976u] = [3997813u, 3997823u, 3997833u, 3997843u],
		[5199977u] = [5370331u, 3614474u, 3621543u, 5242705u],
		[5199978u] = [3997814u, 3997824u, 3997834u, 3997844u],
		[5199979u] = [5370333u, 3614476u, 3621545u, 5242707u],
		[5280580u] = [3997817u, 3997827u, 3997837u, 3997847u],
		[5280581u] = [3997820u, 3997830u, 3997840u, 3997850u],
		[5280582u] = [5369752u, 3613895u, 3620964u, 5242126u],
		[5280583u] = [3997818u, 3997828u, 3997838u, 3997848u],
		[5280584u] = [3997821u, 3997831u, 3997841u, 3997851u],
		[5280585u] = [3997819u, 3997829u, 3997839u, 3997849u],
		[5280586u] = [5369756u, 3613899u, 3620968u, 5242130u],
		[5344269u] = [5369741u, 3613884u, 3620953u, 5242115u],
		[5440574u] = [5370064u, 3614207u, 3621276u, 5242438u],
		[5838508u] = [5838509u, 5838510u, 5838511u, 5838512u],
	};
	/// <summary>Per-cell copy (or original) → original ref; the first row holding a ref wins.</summary>
	private static readonly Dictionary<uint, uint> Reverse = BuildReverse();

	/// <summary>One chargen room: its cell and the refs placed in it.</summary>
	public sealed record Room(
		uint CellId,
		uint PipboyId,
		uint ChairId,
		Vector3 ChairPosition,
		Vector3 ChairRotation,
		uint CollisionMarkerId,
		uint DoorId,
		uint XMarkerId
	);

	/// <summary>
	/// The chargen rooms: six per chargen cell, in <see cref="Cells"/> order.
	/// </summary>
	public static readonly Room[] Rooms = [
		// Primary cell
		new(Primary, 3963443u, 3963447u, new Vector3(2230f, 1754f, 256f), new Vector3(0f, 0f, 321f), 3963445u, 3963444u, 3963442u),
		new(Primary, 3963449u, 3963453u, new Vector3(1037.9998f, 202.99902f, 256f), new Vector3(0f, 0f, 238f), 3963451u, 3963450u, 3963454u),
		new(Primary, 3963461u, 3963460u, new Vector3(1867f, 2033.9999f, 0f), new Vector3(0f, 0f, 328f), 3963458u, 3963462u, 3963457u),
		new(Primary, 3963466u, 3963470u, new Vector3(1038.0002f, 1226.999f, 0f), new Vector3(0f, 0f, 238f), 3963468u, 3963467u, 3963465u),
		new(Primary, 3963477u, 3963474u, new Vector3(1037.9998f, 202.99902f, 0f), new Vector3(0f, 0f, 238f), 3963476u, 3963478u, 3963473u),
		new(Primary, 3976295u, 3976296u, new Vector3(1038.0002f, 1226.999f, 256f), new Vector3(0f, 0f, 238f), 3976293u, 3976294u, 3976298u),
		// cell 0x0051_EF57
		new(0x0051_EF57, 5372866u, 5369806u, new Vector3(1038.0002f, 1226.999f, 256f), new Vector3(0f, 0f, 238f), 5372865u, 5372867u, 5369807u),
		new(0x0051_EF57, 5372870u, 5369808u, new Vector3(2230f, 1754f, 256f), new Vector3(0f, 0f, 321f), 5372872u, 5372871u, 5369813u),
		new(0x0051_EF57, 5372873u, 5369809u, new Vector3(1037.9998f, 202.99902f, 256f), new Vector3(0f, 0f, 238f), 5372875u, 5372874u, 5369814u),
		new(0x0051_EF57, 5372877u, 5369810u, new Vector3(1867f, 2033.9999f, 0f), new Vector3(0f, 0f, 328f), 5372876u, 5372878u, 5369815u),
		new(0x0051_EF57, 5372879u, 5369811u, new Vector3(1038.0002f, 1226.999f, 0f), new Vector3(0f, 0f, 238f), 5372881u, 5372880u, 5369816u),
		new(0x0051_EF57, 5372883u, 5369812u, new Vector3(1037.9998f, 202.99902f, 0f), new Vector3(0f, 0f, 238f), 5372882u, 5372884u, 5369817u),
		// cell 0x0051_EF4F
		new(0x0051_EF4F, 3617009u, 3613949u, new Vector3(1038.0002f, 1226.999f, 256f), new Vector3(0f, 0f, 238f), 3617008u, 3617010u, 3613950u),
		new(0x0051_EF4F, 3617013u, 3613951u, new Vector3(2230f, 1754f, 256f), new Vector3(0f, 0f, 321f), 3617015u, 3617014u, 3613956u),
		new(0x0051_EF4F, 3617016u, 3613952u, new Vector3(1037.9998f, 202.99902f, 256f), new Vector3(0f, 0f, 238f), 3617018u, 3617017u, 3613957u),
		new(0x0051_EF4F, 3617020u, 3613953u, new Vector3(1867f, 2033.9999f, 0f), new Vector3(0f, 0f, 328f), 3617019u, 3617021u, 3613958u),
		new(0x0051_EF4F, 3617022u, 3613954u, new Vector3(1038.0002f, 1226.999f, 0f), new Vector3(0f, 0f, 238f), 3617024u, 3617023u, 3613959u),
		new(0x0051_EF4F, 3617026u, 3613955u, new Vector3(1037.9998f, 202.99902f, 0f), new Vector3(0f, 0f, 238f), 3617025u, 3617027u, 3613960u),
		// cell 0x0051_EF4E
		new(0x0051_EF4E, 5238171u, 3621018u, new Vector3(1038.0002f, 1226.999f, 256f), new Vector3(0f, 0f, 238f), 5238170u, 5238172u, 3621019u),
		new(0x0051_EF4E, 5238175u, 3621020u, new Vector3(2230f, 1754f, 256f), new Vector3(0f, 0f, 321f), 5238177u, 5238176u, 3621025u),
		new(0x0051_EF4E, 5238178u, 3621021u, new Vector3(1037.9998f, 202.99902f, 256f), new Vector3(0f, 0f, 238f), 5238180u, 5238179u, 3621026u),
		new(0x0051_EF4E, 5238182u, 3621022u, new Vector3(1867f, 2033.9999f, 0f), new Vector3(0f, 0f, 328f), 5238181u, 5238183u, 3621027u),
		new(0x0051_EF4E, 5238184u, 3621023u, new Vector3(1038.0002f, 1226.999f, 0f), new Vector3(0f, 0f, 238f), 5238186u, 5238185u, 3621028u),
		new(0x0051_EF4E, 5238188u, 3621024u, new Vector3(1037.9998f, 202.99902f, 0f), new Vector3(0f, 0f, 238f), 5238187u, 5238189u, 3621029u),
		// cell 0x0051_EF4D
		new(0x0051_EF4D, 5245240u, 5242180u, new Vector3(1038.0002f, 1226.999f, 256f), new Vector3(0f, 0f, 238f), 5245239u, 5245241u, 5242181u),
		new(0x0051_EF4D, 5245244u, 5242182u, new Vector3(2230f, 1754f, 256f), new Vector3(0f, 0f, 321f), 5245246u, 5245245u, 5242187u),
		new(0x0051_EF4D, 5245247u, 5242183u, new Vector3(1037.9998f, 202.99902f, 256f), new Vector3(0f, 0f, 238f), 5245249u, 5245248u, 5242188u),
		new(0x0051_EF4D, 5245251u, 5242184u, new Vector3(1867f, 2033.9999f, 0f), new Vector3(0f, 0f, 328f), 5245250u, 5245252u, 5242189u),
		new(0x0051_EF4D, 5245253u, 5242185u, new Vector3(1038.0002f, 1226.999f, 0f), new Vector3(0f, 0f, 238f), 5245255u, 5245254u, 5242190u),
		new(0x0051_EF4D, 5245257u, 5242186u, new Vector3(1037.9998f, 202.99902f, 0f), new Vector3(0f, 0f, 238f), 5245256u, 5245258u, 5242191u),
	];
}
