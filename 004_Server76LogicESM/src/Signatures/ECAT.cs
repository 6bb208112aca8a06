/*
 * Reads an equip type record: the display name, keyword subrecords passed to a KSIZ helper, and a
 * null-terminated string from SNAM. Unknown subrecords are reported and skipped.
 */
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures
{
	/// <summary>
	/// Equip Type
	/// </summary>
	public class ECAT : TESForm
	{
		public string Name { get; set; }

		public string Swfclassname { get; set; }

		/// <summary>
		/// Created up front so both keyword subrecords can be passed to it without a null check.
		/// </summary>
		public KSIZ Keywordslist { get; set; } = new();

		public ECAT() { }

		public ECAT(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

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
					case "FULL":
						{
							Name = field.ReadDisplayString();
							break;
						}
					case "KSIZ":
						// KSIZ and KWDA both call the same Load with their own signature, which
						// lets the helper tell them apart.
						Keywordslist.Load(field.Reader, field.Signature, this);
						break;
					case "KWDA":
						Keywordslist.Load(field.Reader, field.Signature, this);
						break;
					case "SNAM":
						{
							// SNAM holds a plain null-terminated string, not a display string.
							Swfclassname = field.Reader.ReadNullTerminatedString();
							break;
						}
					default:
						{
							// Reports the unknown signature, then reads its bytes so the reader
							// moves past the payload.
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
