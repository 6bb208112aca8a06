/*
 * Reads a dialog topic record by switching on each subrecord signature and storing the name,
 * priority, references and counts it holds. DATA packs three single-byte values, two of which are
 * widened into int properties. Unknown subrecords are reported and skipped.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Dialog Topic
/// </summary>
public class DIAL : TESForm
{
	public string Name { get; set; }

	public float Priority { get; set; }

	public uint Branch { get; set; }

	public uint Quest { get; set; }

	public uint Keyword { get; set; }

	/// <summary>
	/// Load never assigns this property, so it stays null after loading.
	/// </summary>
	public SoundDataStruct Data { get; set; }

	public int Subtypename { get; set; }

	public uint Infocount { get; set; }

	public byte Topicflags { get; set; }

	public int Category { get; set; }

	public int Subtype { get; set; }

	public DIAL() { }

	public DIAL(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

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
						// FULL is read through field.ReadDisplayString rather than as a plain
						// null-terminated string like EDID.
						Name = field.ReadDisplayString();
						break;
					}
				case "PNAM":
					{
						Priority = field.Reader.ReadSingle();
						break;
					}
				case "BNAM":
					{
						Branch = field.Reader.ReadUInt32();
						break;
					}
				case "QNAM":
					{
						Quest = field.Reader.ReadUInt32();
						break;
					}
				case "KNAM":
					{
						Keyword = field.Reader.ReadUInt32();
						break;
					}
				case "DATA":
					{
						// DATA is three single bytes in a row: flags, then category, then subtype.
						// Category and Subtype are widened from byte to int, so they range from 0
						// to 255.
						Topicflags = field.Reader.ReadByte();
						Category = field.Reader.ReadByte();
						Subtype = field.Reader.ReadByte();
						break;
					}
				case "SNAM":
					{
						// Read as a signed 32-bit integer, unlike the unsigned references above.
						Subtypename = field.Reader.ReadInt32();
						break;
					}
				case "TIFC":
					{
						// Unsigned 32-bit count from TIFC.
						Infocount = field.Reader.ReadUInt32();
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
