/*
 * Reads a default object manager record whose DNAM subrecord is a packed array of pairs. Each pair
 * is a signed use value and an unsigned object ID, and all pairs are collected into Objects. Other
 * subrecords are reported and skipped.
 */
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.ESM.Signatures
{
	/// <summary>
	/// Default Object Manager
	/// </summary>
	public class DOBJ : TESForm
	{
		/// <summary>
		/// Stays null when no DNAM is present; each DNAM replaces the whole list.
		/// </summary>
		public List<ObjectStruct> Objects { get; set; }

		/// <summary>
		/// One 8-byte DNAM entry: a 4-byte Use followed by a 4-byte Objectid. FormID is not read
		/// from the file.
		/// </summary>
		public class ObjectStruct
		{
			[Key]
			public uint FormID { get; set; }

			public int Use { get; set; }

			public uint Objectid { get; set; }
		}

		public DOBJ() { }

		public DOBJ(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

		public override void Load()
		{
			foreach (var field in GetFields())
			{
				switch (field.Signature)
				{
					case "EDID":
						{
							EditorId = field.Reader.ReadNullTerminatedString();
							break;
						}
					case "DNAM":
						{
							Objects = new List<ObjectStruct>();
							// The end offset is fixed before the loop so the loop stops at the end
							// of this field's payload, for example a 24-byte DNAM gives three
							// entries.
							var endOffsetOfField = field.Reader.BaseStream.Position + field.Length;
							while (field.Reader.BaseStream.Position < endOffsetOfField)
							{
								var Object = new ObjectStruct();
								// Use is read before Objectid; this order matches the byte layout
								// of each pair.
								Object.Use = field.Reader.ReadInt32();
								Object.Objectid = field.Reader.ReadUInt32();
								Objects.Add(Object);
							}
							break;
						}
					default:
						{
							ESMImporter.ReportMissingField(field.Signature, Signature);
							field.Reader.ReadBytes(field.Length);
							break;
						}
				}
				field.Check();
			}
		}
	}
}
