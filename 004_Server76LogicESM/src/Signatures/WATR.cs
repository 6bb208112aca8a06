/*
 * Populates a WATR record from its subrecords. It reads a name and a flag byte, uint values for
 * material, sound, the two spells and imagespace, two three-float velocity vectors and four noise
 * texture paths. DNAM is read in full and discarded. Unknown tags are reported and skipped so
 * later fields stay aligned.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

public class WATR : TESForm
{
	public WATR()
	{
	}

	public WATR(string signature, BinaryReader reader, long baseOffset)
		: base(signature, reader, baseOffset)
	{
	}

	public string Name { get; set; }
	public byte Flags { get; set; }
	public uint Material { get; set; }
	public uint Opensound { get; set; }
	public uint Consumespell { get; set; }
	public uint Contactspell { get; set; }
	public uint Imagespace { get; set; }
	/// <summary>
	/// Both velocity arrays and the texture strings stay null when their subrecord is absent from
	/// the record.
	/// </summary>
	public float[] Linearvelocity { get; set; }
	public float[] Angularvelocity { get; set; }
	public string Layeronenoisetexture { get; set; }
	public string Layertwonoisetexture { get; set; }
	public string Layerthreenoisetexture { get; set; }
	public string Flownormalsnoisetexture { get; set; }

	public override void Load()
	{
		foreach (FieldData field in GetFields())
		{
			switch (field.Signature)
			{
				case "EDID":
					EditorId = field.Reader.ReadNullTerminatedString();
					break;

				case "FULL":
					Name = field.ReadDisplayString();
					break;

				case "FNAM":
					Flags = field.Reader.ReadByte();
					break;

				case "TNAM":
					Material = field.Reader.ReadUInt32();
					break;

				case "SNAM":
					Opensound = field.Reader.ReadUInt32();
					break;

				case "XNAM":
					Consumespell = field.Reader.ReadUInt32();
					break;

				case "YNAM":
					Contactspell = field.Reader.ReadUInt32();
					break;

				case "INAM":
					Imagespace = field.Reader.ReadUInt32();
					break;

				case "DNAM":
					// The whole DNAM payload is consumed but nothing is kept, so no property
					// reflects it.
					field.Reader.ReadBytes(field.Length);
					break;

				case "NAM0":
					// Three consecutive floats, 12 bytes, form the vector; a new array replaces
					// any earlier value if NAM0 repeats.
					Linearvelocity =
					[
						field.Reader.ReadSingle(),
						field.Reader.ReadSingle(),
						field.Reader.ReadSingle()
					];
					break;

				case "NAM1":
					// Same layout as NAM0: three floats read in order into a fresh array.
					Angularvelocity =
					[
						field.Reader.ReadSingle(),
						field.Reader.ReadSingle(),
						field.Reader.ReadSingle()
					];
					break;

				case "NAM2":
					// NAM2 to NAM5 each hold one null-terminated texture path, stored unchanged.
					Layeronenoisetexture = field.Reader.ReadNullTerminatedString();
					break;

				case "NAM3":
					Layertwonoisetexture = field.Reader.ReadNullTerminatedString();
					break;

				case "NAM4":
					Layerthreenoisetexture = field.Reader.ReadNullTerminatedString();
					break;

				case "NAM5":
					Flownormalsnoisetexture = field.Reader.ReadNullTerminatedString();
					break;

				default:
					ESMImporter.ReportMissingField(field.Signature, Signature);

					field.Reader.ReadBytes(field.Length);
					break;
			}

			// Called once per field after its branch has run, whichever branch that was.
			field.Check();
		}
	}
}
