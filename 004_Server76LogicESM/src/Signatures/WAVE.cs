/*
 * Reads a WAVE record: editor id, keyword tags handed to the shared keyword loader, and a WAVD
 * field unpacked into a list of fixed-size encounter entries. Unknown tags are reported and their
 * bytes skipped.
 */
using System.ComponentModel.DataAnnotations;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

public class WAVE : TESForm
{
	public WAVE()
	{
	}

	public WAVE(string signature, BinaryReader reader, long baseOffset)
		: base(signature, reader, baseOffset)
	{
	}

	public List<WaveencounterdefinitionStruct> Waveencounterdefinitions { get; set; }
	public SubSignatures.KSIZ Keywordslist { get; set; } = new();

	public override void Load()
	{
		foreach (FieldData field in GetFields())
		{
			switch (field.Signature)
			{
				case "EDID":
					EditorId = field.Reader.ReadNullTerminatedString();
					break;

				case "KSIZ":
				case "KWDA":
					Keywordslist.Load(field.Reader, field.Signature, this);
					break;

				case "WAVD":
					// A new list is made for each WAVD field, so a later WAVD replaces earlier
					// entries; the list stays null if no WAVD appears.
					Waveencounterdefinitions = [];

					// The end offset is fixed before reading, and each pass reads three uints, 12
					// bytes; for example, Length 36 gives three entries.
					long wAVDEnd = field.Reader.BaseStream.Position + field.Length;

					while (field.Reader.BaseStream.Position < wAVDEnd)
					{
						WaveencounterdefinitionStruct waveencounterdefinitions = new()
						{
							Spawnorder = field.Reader.ReadUInt32(), Spawnreference = field.Reader.ReadUInt32(), Unknown = field.Reader.ReadUInt32()
						};

						Waveencounterdefinitions.Add(waveencounterdefinitions);
					}

					break;

				default:
					ESMImporter.ReportMissingField(field.Signature, Signature);

					field.Reader.ReadBytes(field.Length);
					break;
			}

			field.Check();
		}
	}

	/// <summary>
	/// One 12-byte WAVD entry read in field order; its Key-marked FormID is not filled by Load.
	/// </summary>
	public class WaveencounterdefinitionStruct
	{
		[Key]
		public uint FormID { get; set; }

		public uint Spawnorder { get; set; }

		public uint Spawnreference { get; set; }

		public uint Unknown { get; set; }
	}
}
