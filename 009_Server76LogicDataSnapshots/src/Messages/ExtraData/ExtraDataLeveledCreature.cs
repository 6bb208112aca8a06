/*
 * Holds fifteen NPC form-index values for a leveled-creature extra-data record and moves them to
 * and from a BitStream. The reading constructor takes them in a fixed order, and WriteBytes writes
 * them in the same order, so the two must stay matched for a round trip to work. A static list of
 * property handles, built once by whichever constructor runs first, drives ToString, which prints
 * each property's name next to its value's description.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Structs;
using System.Runtime.InteropServices;
using System.Text;
using static Server76.Logic.Common.FormIDRemapper.FormIndexLists.BitStreamExtensions;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Data.Snapshots.Messages.ExtraData;

public class ExtraDataLeveledCreature : ExtraDataBase
{
	public FormIndexLists.NPCs
		BaseCreature { get; set; }

	public FormIndexLists.NPCs
		TraitsCreature { get; set; }

	public FormIndexLists.NPCs
		StatsCreature { get; set; }

	public FormIndexLists.NPCs
		FactionCreature { get; set; }

	public FormIndexLists.NPCs
		SpellListCreature { get; set; }

	public FormIndexLists.NPCs
		AIDataCreature { get; set; }

	public FormIndexLists.NPCs
		AIPackageCreature { get; set; }

	public FormIndexLists.NPCs
		AnimationCreature { get; set; }

	public FormIndexLists.NPCs
		BaseDataCreature { get; set; }

	public FormIndexLists.NPCs
		InventoryCreature { get; set; }

	public FormIndexLists.NPCs
		ScriptCreature { get; set; }

	public FormIndexLists.NPCs
		DefPackListCreature { get; set; }

	public FormIndexLists.NPCs
		AttackDataCreature { get; set; }

	public FormIndexLists.NPCs
		KeywordsCreature { get; set; }

	public FormIndexLists.NPCs
		ObjectTemplateCreature { get; set; }

	/// <summary>
	/// Reads the fields in exactly the order WriteBytes writes them, so moving a line on either
	/// side shifts every later value. The record type comes from the caller and is passed to the
	/// base class.
	/// </summary>
	public ExtraDataLeveledCreature(BitStream reader, Logic.Data.Snapshots.Structs.ExtraData Type) : base(Type)
	{
		BaseCreature = reader.ReadNPC();
		TraitsCreature = reader.ReadNPC();
		StatsCreature = reader.ReadNPC();
		FactionCreature = reader.ReadNPC();
		SpellListCreature = reader.ReadNPC();
		AIDataCreature = reader.ReadNPC();
		AIPackageCreature = reader.ReadNPC();
		AnimationCreature = reader.ReadNPC();
		BaseDataCreature = reader.ReadNPC();
		InventoryCreature = reader.ReadNPC();
		ScriptCreature = reader.ReadNPC();
		DefPackListCreature = reader.ReadNPC();
		AttackDataCreature = reader.ReadNPC();
		KeywordsCreature = reader.ReadNPC();
		ObjectTemplateCreature = reader.ReadNPC();
		// Because outputProps is static, the lookup is built once and later instances reuse it.
		if (outputProps == null)
		{
			CreateLookup();
		}
	}

	/// <summary>
	/// Builds a record in code rather than from a stream, so every property keeps its default enum
	/// value until it is set.
	/// </summary>
	public ExtraDataLeveledCreature()
	{
		base.ExtraDataType = Logic.Data.Snapshots.Structs.ExtraData.Extra_Leveledcreature;
		if (outputProps == null)
		{
			CreateLookup();
		}
	}

	/// <summary>
	/// The order here must mirror the reading constructor, one NPC value per property.
	/// </summary>
	public override void WriteBytes(BitStream writer)
	{
		writer.WriteNPC(BaseCreature);
		writer.WriteNPC(TraitsCreature);
		writer.WriteNPC(StatsCreature);
		writer.WriteNPC(FactionCreature);
		writer.WriteNPC(SpellListCreature);
		writer.WriteNPC(AIDataCreature);
		writer.WriteNPC(AIPackageCreature);
		writer.WriteNPC(AnimationCreature);
		writer.WriteNPC(BaseDataCreature);
		writer.WriteNPC(InventoryCreature);
		writer.WriteNPC(ScriptCreature);
		writer.WriteNPC(DefPackListCreature);
		writer.WriteNPC(AttackDataCreature);
		writer.WriteNPC(KeywordsCreature);
		writer.WriteNPC(ObjectTemplateCreature);
	}

	/// <summary>
	/// Depends on outputProps already being filled, which both constructors ensure. It writes one
	/// line per property, such as "BaseCreature: " followed by that value's GetDescription text.
	/// </summary>
	public override string ToString()
	{
		StringBuilder value = new StringBuilder();
		foreach (System.Reflection.PropertyInfo outputProp in outputProps)
		{
			// This cast holds because each of the fifteen properties in the lookup is of type
			// FormIndexLists.NPCs.
			FormIndexLists.NPCs nPCs = (FormIndexLists.NPCs)outputProp.GetValue(this, null);
			value.AppendLine($"{outputProp.Name}: {nPCs.GetDescription()}");
		}
		return value.ToString();
	}

	private void CreateLookup()
	{
		Type type = GetType();
		// This count must equal the number of span slots filled below. SetCount sizes the list so
		// that indexes 0 to 14 can be written through the span.
		int propertyCount = 15;
		List<System.Reflection.PropertyInfo> list = new List<System.Reflection.PropertyInfo>(propertyCount);
		CollectionsMarshal.SetCount(list, propertyCount);
		Span<System.Reflection.PropertyInfo> span = CollectionsMarshal.AsSpan(list);
		span[0] = type.GetProperty("BaseCreature");
		span[1] = type.GetProperty("TraitsCreature");
		span[2] = type.GetProperty("StatsCreature");
		span[3] = type.GetProperty("FactionCreature");
		span[4] = type.GetProperty("SpellListCreature");
		span[5] = type.GetProperty("AIDataCreature");
		span[6] = type.GetProperty("AIPackageCreature");
		span[7] = type.GetProperty("AnimationCreature");
		span[8] = type.GetProperty("BaseDataCreature");
		span[9] = type.GetProperty("InventoryCreature");
		span[10] = type.GetProperty("ScriptCreature");
		span[11] = type.GetProperty("DefPackListCreature");
		span[12] = type.GetProperty("AttackDataCreature");
		span[13] = type.GetProperty("KeywordsCreature");
		span[14] = type.GetProperty("ObjectTemplateCreature");
		outputProps = list;
	}

	/// <summary>
	/// Shared by all instances and filled once by CreateLookup.
	/// </summary>
	private static List<System.Reflection.PropertyInfo> outputProps { get; set; }
}
