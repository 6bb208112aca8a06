/*
 * Loads a VTYP record: editor id, display name, a one-byte flag value and a null-terminated voice
 * name string. Any other subrecord is reported and its bytes read off so the next field stays
 * aligned.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

public class VTYP : TESForm
{
	public VTYP()
	{
	}

	public VTYP(string signature, BinaryReader reader, long baseOffset)
		: base(signature, reader, baseOffset)
	{
	}

	public string Name { get; set; }
	public byte Flags { get; set; }
	public string Ttsvoicename { get; set; }

	public override void Load()
	{
		foreach (FieldData? field in GetFields())
		{
			switch (field.Signature)
			{
				case "EDID":
					EditorId = field.Reader.ReadNullTerminatedString();
					break;

				case "FULL":
					Name = field.ReadDisplayString();
					break;

				case "DNAM":
					// DNAM is read as a single byte into Flags.
					Flags = field.Reader.ReadByte();
					break;

				case "ENAM":
					Ttsvoicename = field.Reader.ReadNullTerminatedString();
					break;

				default:
					ESMImporter.ReportMissingField(field.Signature, Signature);

					field.Reader.ReadBytes(field.Length);
					break;
			}

			// Runs after each field, including unknown ones that were only skipped.
			field.Check();
		}
	}
}
