/*
 * Reads a curve table record, taking the editor ID and two null-terminated path strings from their
 * subrecords, and reports and skips any other subrecord.
 */
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures
{
	/// <summary>
	/// Curve table
	/// </summary>
	public class CURV : TESForm
	{
		public string Curvefilepath { get; set; }

		public string Jsonfilepath { get; set; }

		public CURV() { }

		public CURV(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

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
					case "CRVE":
						{
							// The CRVE payload is one null-terminated string.
							Curvefilepath = field.Reader.ReadNullTerminatedString();
							break;
						}
					case "JASF":
						{
							// The JASF payload is read the same way into the second path.
							Jsonfilepath = field.Reader.ReadNullTerminatedString();
							break;
						}
					default:
						{
							// Reports the unknown signature, then consumes its bytes so the next
							// subrecord starts cleanly.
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
