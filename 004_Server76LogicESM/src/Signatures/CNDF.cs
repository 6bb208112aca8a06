/*
 * Parses a record that holds only an editor id and a list of conditions. Any signature in
 * CTDA.Tags goes to CTDA.TryParseOneCondition with the loop index by reference, so one call can
 * consume a condition together with the fields that follow it.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using Server76.Common;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.ESM.SubSignatures;

using Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.ESM.Signatures
{
	public class CNDF : TESForm
	{
		public List<CTDA.ConditionsStruct> Conditions { get; set; } = new List<CTDA.ConditionsStruct>();
		public CNDF() : base()
		{
		}

		public CNDF(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
		{
		}

		public override void Load()
		{
			List<FieldData> fields = GetFields();
			for (int x = 0; x < fields.Count; x++)
			{
				FieldData subField = fields[x];
				switch (subField.Signature)
				{
					case "EDID":
						EditorId = subField.Reader.ReadNullTerminatedString();
						break;
					default:
						if (CTDA.Tags.Contains(subField.Signature))
						{
							// Failed parses add nothing, and successful ones keep their file
							// order.
							if (CTDA.TryParseOneCondition(fields, ref x, out CTDA.ConditionsStruct condition))
							{
								Conditions.Add(condition);
							}
						}
						else
						{
							// Signatures that are neither EDID nor condition tags are reported,
							// then their payload is read past.
							ESMImporter.ReportMissingField(subField.Signature, Signature);
							subField.Reader.ReadBytes(subField.Length); 
						}
						break;
				}
				subField.Check();
			}
		}
	}

}
