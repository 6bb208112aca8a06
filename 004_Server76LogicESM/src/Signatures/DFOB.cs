/*
 * Reads a default object record: the editor ID plus one unsigned 32-bit value from DATA stored in
 * Object, with other subrecords reported and skipped.
 */
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.ESM.Signatures
{
	/// <summary>
	/// Default Object
	/// </summary>
	public class DFOB : TESForm
	{
		public uint Object { get; set; }

		public DFOB() { }

		public DFOB(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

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
					case "DATA":
						{
							// Four bytes read as unsigned; a repeated DATA keeps only the last
							// value.
							Object = field.Reader.ReadUInt32();
							break;
						}
					default:
						{
							// Reports the unknown signature and reads past its payload.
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
