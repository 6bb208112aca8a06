/*
 * Reads a scene-collection record: its editor id, a QNAM quest id and an ordered list of scene ids
 * from repeated SNAM fields. XNAM carries no data and is accepted without reading.
 */
using System.Collections.Generic;
using System.IO;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.Services.ServiceClasses;


namespace Server76.Logic.ESM.Signatures;

public class SCCO : ESMProcessor.TESForm
{
	public uint Quest { get; set; }

	/// <summary>
	/// Starts empty, so a record with no SNAM yields an empty list rather than null.
	/// </summary>
	public List<uint> Scenes { get; set; } = new ();

	public SCCO()
	{
	}

	public SCCO(string signature, BinaryReader reader, long baseOffset)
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
				//sig:'QNAM' group:'' size:4 flags:'IS_REQUIRED' value:''
				case "QNAM":
					{
						Quest = field.Reader.ReadUInt32();
						break;
					}
				//sig:'SNAM' group:'' size:4 flags:'MULTIPLE' value:''
				case "SNAM":
					{
						// Each SNAM appends one id, keeping file order; three SNAM fields give
						// three entries.
						Scenes.Add(field.Reader.ReadUInt32());
						break;
					}
				//sig:'XNAM' group:'' size:0 flags:'LAST_PARAMETER' value:''  sentinel marker no data
				case "XNAM":
					{
						break;
					}

				default:
					// Reported, then skipped by length.
					ESMImporter.ReportMissingField(field.Signature, Signature);
					field.Reader.ReadBytes(field.Length);
					break;
			}
			field.Check();
		}
	}
}
