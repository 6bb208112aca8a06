/*
 * Parses a record holding an editor id, a display name, a 32-bit flags value and a list of
 * conditions. It walks the field list by index because CTDA.TryParseOneCondition receives that
 * index by reference and may consume the fields following a CTDA.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Xml.Serialization;
using Server76.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.ESM.Signatures
{
	public class CLFM : TESForm
	{
		public string Name { get; set; }
		public uint Flags { get; set; }
		public List<CTDA.ConditionsStruct> Conditions { get; set; } = new List<CTDA.ConditionsStruct>();
		public CLFM() : base()
		{
		}

		public CLFM(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
		{
		}

		public override void Load()
		{
			List<FieldData> fields = GetFields();
			for (int x = 0; x < fields.Count; x++) {
				FieldData subField = fields[x];
				switch (subField.Signature)
				{
					case "EDID":
						EditorId = subField.Reader.ReadNullTerminatedString();
						break;
					case "FULL":
						Name = subField.ReadDisplayString();
						break;
					case "FNAM":
						Flags = subField.Reader.ReadUInt32();
						break;
					case "CTDA":
						// A condition that fails to parse is dropped. Parsed ones keep their file
						// order in Conditions.
						if (CTDA.TryParseOneCondition(fields, ref x, out CTDA.ConditionsStruct condition))
						{
							Conditions.Add(condition);
						}
						break;
					default:
						ESMImporter.ReportMissingField(subField.Signature, Signature);
						// Unrecognized fields are reported together with this record's signature,
						// then their payload is read past.
						subField.Reader.ReadBytes(subField.Length); break;
				}
				subField.Check();
			}
		}
	}

}
