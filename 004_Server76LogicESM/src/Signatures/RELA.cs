/*
 * Reads a relationship record: its editor id and a DATA block holding parent and child form ids, a
 * rank byte, a flags byte and an association type id. Other signatures are reported and skipped.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.Services.ServiceClasses;


namespace Server76.Logic.ESM.Signatures;

public class RELA : ESMProcessor.TESForm
{
	public RelaDataStruct Data { get; set; }

	public RELA()
	{
	}

	public RELA(string signature, BinaryReader reader, long baseOffset)
		: base(signature, reader, baseOffset)
	{
	}

	public override void Load()
	{
		foreach (ESMProcessor.FieldData field in GetFields())
		{
			switch (field.Signature)
			{
				//sig:'EDID' group:'' size:0 flags:'IS_REQUIRED' value:''
				case "EDID":
					{
						EditorId = field.Reader.ReadNullTerminatedString();
						break;
					}
				//sig:'DATA' group:'' size:12 flags:'IS_REQUIRED' value:''
				case "DATA":
					{
						Data = new RelaDataStruct();
						Data.Parent = field.Reader.ReadUInt32();
						Data.Child = field.Reader.ReadUInt32();
						Data.Rank = field.Reader.ReadByte();
						// Discards the two bytes between rank and flags so that Flags and
						// Associationtype come from the right offsets: 4+4+1+2+1+4 = 16 bytes
						// read.
						field.Reader.ReadBytes(2);
						Data.Flags = field.Reader.ReadByte();
						Data.Associationtype = field.Reader.ReadUInt32();
						break;
					}

				default:
					// Unknown signatures are reported, and their length is consumed so the loop
					// continues cleanly.
					ESMImporter.ReportMissingField(field.Signature, Signature);
					field.Reader.ReadBytes(field.Length);
					break;
			}
			field.Check();
		}
	}

	public class RelaDataStruct
	{
		/// <summary>
		/// Unique FormID. Stored in the same way and independent from normal formdata records
		/// </summary>
		[Key]
		public uint FormID {get;set;}
	
		public uint Parent { get; set; }

		public uint Child { get; set; }

		/// <summary>
		/// Stored as int but read from a single byte, so it ranges from 0 to 255.
		/// </summary>
		public int Rank { get; set; }

		public byte Flags { get; set; }

		public uint Associationtype { get; set; }
	}
}
