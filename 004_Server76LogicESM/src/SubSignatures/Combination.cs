/*
 * Reads one inventory entry from record subfields: COCT supplies the count, while CNTO is followed
 * by a nested field whose signature picks between an item/count pair and a COED extradata block.
 * The COED layout depends on the parent record's signature, so the caller must pass the owning
 * form. Fields with any other name return without reading.
 */
using System;
using System.IO;
using Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.ESM.SubSignatures;

/// <summary>
/// Inventory entry — COCT count plus a COED extradata block whose shape depends on the
/// parent record type (NPC_ adds a global variable, FACT a required rank).
/// </summary>
[Serializable]
public class COCTInventory
{
	public uint Count { get; set; }
	public CoctItemsStruct Items { get; set; } = new();
	public CoctExtradataStruct Extradata { get; private set; }

	public void Load(BinaryReader br, string field, TESForm parent)
	{
		if (field == "COCT")
		{
			// COCT carries only a 4-byte count, so returning here leaves the reader just past it.
			Count = br.ReadUInt32();
			return;
		}
		if (field != "CNTO")
			return;

		var nestedField = new RecordField(br);
		// The nested signature, not the outer field name, decides which layout is read next.
		switch (nestedField.Signature)
		{
			case "CNTO":
				Items.Item = new() { Item = br.ReadUInt32(), Count = br.ReadUInt32() };
				break;
			case "COED":
				Extradata = new()
				{
					Owner = br.ReadUInt32()
				};
				// Only NPC_ and FACT parents have a 4-byte value between Owner and Itemcondition.
				// For other parents neither property is set, and Itemcondition directly follows
				// Owner.
				if (parent.Signature == "NPC_")
					Extradata.Globalvariable = br.ReadUInt32();
				else if (parent.Signature == "FACT")
					Extradata.Requiredrank = br.ReadInt32();
				Extradata.Itemcondition = br.ReadSingle();
				Extradata.Curvetables = new() { Min = br.ReadUInt32(), Max = br.ReadUInt32() };
				break;
			default:
				br.ReadBytes(field.Length);
				break;
		}
	}

	[Serializable]
	public class CoctItemsStruct
	{
		[System.ComponentModel.DataAnnotations.Key]
		public uint FormID { get; set; }

		public CoctItemStruct Item { get; set; }
		public CoctExtradataStruct Extradata { get; set; }
	}

	[Serializable]
	public class CoctItemStruct
	{
		[System.ComponentModel.DataAnnotations.Key]
		public uint FormID { get; set; }

		public uint Item { get; set; }
		public uint Count { get; set; }
	}

	[Serializable]
	public class CoctExtradataStruct
	{
		[System.ComponentModel.DataAnnotations.Key]
		public uint FormID { get; set; }

		public uint Owner { get; set; }
		public uint Globalvariable { get; set; }
		public int Requiredrank { get; set; }
		public float Itemcondition { get; set; }
		public CurvetablesStruct Curvetables { get; set; }
	}
}
