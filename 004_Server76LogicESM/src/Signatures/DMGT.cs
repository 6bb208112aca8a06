/*
 * Reads a damage type record: the display name from FULL and a value from DNAM. The width of the
 * DNAM value is taken from the field's length. Unknown subrecords are reported and skipped.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Damage Type
/// </summary>
public class DMGT : TESForm
{
	public string Name { get; set; }

	public ulong Actorvalue { get; set; }

	public DMGT() { }

	public DMGT(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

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
						// Uses the display-string reader, unlike EDID.
						Name = field.ReadDisplayString();
						break;
					}
				case "DNAM":
					{
						// The field length is passed to ReadULong, so DNAM is not read as a fixed
						// 4- or 8-byte value here, and the result is stored as ulong either way.
						Actorvalue = field.Reader.ReadULong(field.Length);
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
