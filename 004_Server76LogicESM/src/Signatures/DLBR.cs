/*
 * Reads a dialog branch record: the editor ID and four 32-bit values from QNAM, TNAM, DNAM and
 * SNAM. Other subrecords are reported and skipped.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Dialog Branch
/// </summary>
public class DLBR : TESForm
{
	public uint Quest { get; set; }

	public int Category { get; set; }

	public uint Flags { get; set; }

	public uint Startingtopic { get; set; }

	public DLBR() { }

	public DLBR(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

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
				case "QNAM":
					{
						Quest = field.Reader.ReadUInt32();
						break;
					}
				case "TNAM":
					{
						// TNAM is read as a signed 32-bit integer, while the other three values
						// are unsigned.
						Category = field.Reader.ReadInt32();
						break;
					}
				case "DNAM":
					{
						// Raw unsigned flags, stored without decoding.
						Flags = field.Reader.ReadUInt32();
						break;
					}
				case "SNAM":
					{
						// Unsigned 32-bit value from SNAM.
						Startingtopic = field.Reader.ReadUInt32();
						break;
					}
				default:
					{
						// Unknown subrecords are reported, then their bytes are consumed.
						ESMImporter.ReportMissingField(field.Signature, Signature);
						field.Reader.ReadBytes(field.Length);
						break;
					}
			}
			field.Check();
		}
	}
}
