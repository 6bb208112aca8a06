/*
 * Parses a character class record: editor id, display name and description, a packed list of
 * actor-value properties, and a DATA block from which only the bleedout default is kept. Fields
 * are handled in one pass, and unknown signatures are reported and skipped.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using Server76.Common;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.ESM.Signatures
{
	public class CLAS : TESForm
	{
		public string Name { get; set; }
		public string Description { get; set; }

		public List<PropertyStruct> Properties { get; set; }
		public ClasDataStruct Data { get; set; }

		public CLAS() : base()
		{
		}

		public CLAS(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
		{
		}

		public override void Load()
		{
			foreach (var subField in GetFields()) {
				switch (subField.Signature)
				{
					case "EDID":
						EditorId = subField.Reader.ReadNullTerminatedString(); break;
					case "FULL":
						Name = subField.ReadDisplayString(); break;
					case "DESC":
						Description = subField.ReadDisplayString(); break;
					case "PRPS":
						// Each PRPS field starts a new list, so only the last one is kept.
						// Properties stays null when the record has no PRPS.
						Properties = new List<PropertyStruct>();
						// Entries are 12 bytes each (uint32, float, uint32) and are read until the
						// field's end offset. A 36-byte field yields three properties.
						var end = subField.Reader.BaseStream.Position + subField.Length;
						while (subField.Reader.BaseStream.Position < end) {
							var prop = new PropertyStruct();
							prop.Actorvalue = subField.Reader.ReadUInt32();
							prop.Value = subField.Reader.ReadSingle();
							prop.Curvetable = subField.Reader.ReadUInt32();
							Properties.Add(prop);
						}
						break;
					case "DATA": //bleedout
						Data = new ClasDataStruct();
						// The first four bytes of DATA are skipped; the bleedout default is the
						// float after them. Data stays null without a DATA field.
						subField.Reader.ReadBytes(4);
						Data.Bleedoutdefault = subField.Reader.ReadSingle();
						break;
					default:
						ESMImporter.ReportMissingField(subField.Signature, Signature);
						subField.Reader.ReadBytes(subField.Length); break;
				}
				subField.Check();
			}
		}

		public class PropertyStruct
		{
			[Key]
			public uint FormID { get; set; }
			public uint Actorvalue { get; set; }
			public float Value { get; set; }
			public uint Curvetable { get; set; }
		}

		public class ClasDataStruct
		{
			[Key]
			public uint FormID { get; set; }
			public float Bleedoutdefault { get; set; }
		}
	}

}
