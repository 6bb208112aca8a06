/*
 * Reads a visual-effect record: its editor id and a DATA block holding an effect art id and, when
 * present, flags. For older form versions an extra 4-byte value after the art id is read and
 * dropped.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.Services.ServiceClasses;


namespace Server76.Logic.ESM.Signatures;

public class RFCT : ESMProcessor.TESForm
{
	public RcftEffectdataStruct Effectdata { get; set; }

	public RFCT()
	{
	}

	public RFCT(string signature, BinaryReader reader, long baseOffset)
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
				//sig:'DATA' group:'' size:8 flags:'IS_REQUIRED' value:''
				case "DATA":
					{
						Effectdata = new RcftEffectdataStruct();
						Effectdata.Effectart = field.Reader.ReadUInt32();
						// Versions 134 and below carry the extra uint; for example, version 131
						// skips it and version 135 does not.
						if (FormVersion <= 134)
						{
							field.Reader.ReadUInt32();
						}
						// When the reader's position equals the field length, no flags follow and
						// Flags stays 0.
						if (field.Reader.BaseStream.Position == field.Length)
						{
							break;
						}
						Effectdata.Flags = field.Reader.ReadUInt32();
						break;
					}
				default:
					// Reported, then consumed by length.
					ESMImporter.ReportMissingField(field.Signature, Signature);
					field.Reader.ReadBytes(field.Length);
					break;
			}
			field.Check();
		}
	}

	public class RcftEffectdataStruct
	{
		/// <summary>
		/// Unique FormID. Stored in the same way and independent from normal formdata records
		/// </summary>
		[Key]
		public uint FormID {get;set;}
		
		public uint Effectart { get; set; }

		public uint Flags { get; set; }
	}
}
