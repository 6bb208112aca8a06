/*
 * Reads a dialog view record: the editor ID plus one unsigned 32-bit value each from QNAM and
 * BNAM. Other subrecords are reported and skipped.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Dialog View
/// </summary>
public class DLVW : TESForm
{
	public uint Quest { get; set; }

	public uint Branches { get; set; }

	public DLVW() { }

	public DLVW(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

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
				case "BNAM":
					{
						// BNAM is read as a single 32-bit value, so if BNAM repeats only the last
						// one is kept.
						Branches = field.Reader.ReadUInt32();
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
