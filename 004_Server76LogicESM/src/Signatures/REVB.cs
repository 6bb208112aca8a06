/*
 * Parses a reverb form record: EDID gives the editor id, ANAM a 32-bit reverb class, and DATA a
 * fixed block of reverb parameters read in sequence into RevbDataStruct. Unknown fields are
 * reported and skipped, and every field is passed to Check once its case has read it.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.Services.ServiceClasses;


namespace Server76.Logic.ESM.Signatures;

public class REVB : ESMProcessor.TESForm
{
	public RevbDataStruct Data { get; set; }

	public int Reverbclass { get; set; }

	public REVB()
	{
	}

	public REVB(string signature, BinaryReader reader, long baseOffset)
		: base(signature, reader, baseOffset)
	{
	}

	public override void Load()
	{
		foreach (ESMProcessor.FieldData field in GetFields())
		{
			switch (field.Signature)
			{
				//sig:'EDID' group:'' size:0 flags:'IS_REQUIRED' value:''
				case "EDID":
					{
						EditorId = field.Reader.ReadNullTerminatedString();
						break;
					}
				//sig:'DATA' group:'' size:13 flags:'IS_REQUIRED' value:''
				case "DATA":
					{
						Data = new RevbDataStruct();
						Data.Milliseconds = field.Reader.ReadUInt16();
						Data.Hertz = field.Reader.ReadUInt16();
						// Room filter, HF filter, reflections and amplitude are single bytes
						// reinterpreted as signed, so a stored 255 becomes -1.
						Data.Roomfilter = (sbyte)field.Reader.ReadByte();
						Data.Roomhffilter = (sbyte)field.Reader.ReadByte();
						Data.Reflections = (sbyte)field.Reader.ReadByte();
						Data.Reverbamp = (sbyte)field.Reader.ReadByte();
						// The byte is divided by 100 and cast back to sbyte, keeping only the
						// whole part: 250 gives 2.5, stored as 2.
						Data.Decayhfratio = (sbyte)(field.Reader.ReadByte() / 100f);
						// Two bytes here are read and discarded so the diffusion, density and
						// trailing bytes come from the right offsets.
						field.Reader.ReadByte();
						field.Reader.ReadByte();
						Data.Diffusionpercent = field.Reader.ReadByte();
						Data.Densitypercent = field.Reader.ReadByte();
						Data.Unknown = field.Reader.ReadByte();
						break;
					}
				//sig:'ANAM' group:'' size:4 flags:'' value:''
				case "ANAM":
					{
						Reverbclass = field.Reader.ReadInt32();
						break;
					}
				default:
					ESMImporter.ReportMissingField(field.Signature, Signature);
					field.Reader.ReadBytes(field.Length);
					break;
			}
			field.Check();
		}
	}

	public class RevbDataStruct
	{
		/// <summary>
		/// Unique FormID. Stored in the same way and independent from normal formdata records
		/// </summary>
		[Key]
		public uint FormID {get;set;}
	
		public ushort Milliseconds { get; set; }

		public ushort Hertz { get; set; }

		public sbyte Roomfilter { get; set; }

		public sbyte Roomhffilter { get; set; }

		public sbyte Reflections { get; set; }

		public sbyte Reverbamp { get; set; }

		public sbyte Decayhfratio { get; set; }

		public byte Diffusionpercent { get; set; }

		public byte Densitypercent { get; set; }

		public byte Unknown { get; set; }
	}
}
