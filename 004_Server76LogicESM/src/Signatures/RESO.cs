/*
 * Reads a resource record: its editor id plus three 4-byte values, with NAM1 going to Actorvalue,
 * NAM2 to Produce and NAM4 to Interval. A repeated signature overwrites the earlier value. Unknown
 * signatures are reported and skipped.
 */
using System.IO;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.Services.ServiceClasses;


namespace Server76.Logic.ESM.Signatures;

public class RESO : ESMProcessor.TESForm
{
	public uint Actorvalue { get; set; }

	public uint Produce { get; set; }

	public uint Interval { get; set; }

	public RESO()
	{
	}

	public RESO(string signature, BinaryReader reader, long baseOffset)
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
				//sig:'NAM1' group:'' size:4 flags:'IS_REQUIRED' value:''
				case "NAM1":
					{
						Actorvalue = field.Reader.ReadUInt32();
						break;
					}
				//sig:'NAM2' group:'' size:4 flags:'IS_REQUIRED' value:''
				case "NAM2":
					{
						Produce = field.Reader.ReadUInt32();
						break;
					}
				//sig:'NAM4' group:'' size:4 flags:'IS_REQUIRED' value:''
				case "NAM4":
					{
						Interval = field.Reader.ReadUInt32();
						break;
					}

				default:
					// Reported, then skipped by length so the next field is read from its own
					// start.
					ESMImporter.ReportMissingField(field.Signature, Signature);
					field.Reader.ReadBytes(field.Length);
					break;
			}
			field.Check();
		}
	}
}
