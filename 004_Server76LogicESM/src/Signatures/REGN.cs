/*
 * Parses a region form record by walking its fields in stored order, filling the map color,
 * worldspace, location and two nested lists. Fields that start an entry (RPLI for an area, RDAT
 * for a data entry) create a new object, add it to its list and remember it in a cursor field. The
 * fields that follow write into whichever entry that cursor points at, so field order in the
 * record decides which area or data entry each detail lands in. Unrecognized signatures are
 * reported and their bytes skipped so the next field still starts at the right place.
 */
using System;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.Services.ServiceClasses;
using System.Collections.Generic;
using System.IO;
using static Server76.Logic.ESM.SubSignatures.CTDA;


namespace Server76.Logic.ESM.Signatures;

public class REGN : ESMProcessor.TESForm
{
	/// <summary>
	/// Cursor to the area most recently opened by an RPLI field; RPLD point lists attach to it.
	/// </summary>
	private RegionareasStruct activeRegion;

	/// <summary>
	/// Cursor to the data entry most recently opened by an RDAT field; ICON, RDMO, RDSA, RDSN,
	/// RDMP, RDGS, RDWT, RDLM, RDWK and ANAM all write into it.
	/// </summary>
	private RegiondataentriesStruct activeRegionData;

	/// <summary>
	/// Filled from RCLR as four bytes in red, green, blue, alpha order.
	/// </summary>
	public ColorStruct Mapcolor { get; set; }

	public uint Worldspace { get; set; }

	public uint Location { get; set; }

	public byte Locationpriority { get; set; }

	public List<RegionareasStruct> Regionareas { get; set; } = new List<RegionareasStruct>();

	public List<RegiondataentriesStruct> Regiondataentries { get; set; } = new List<RegiondataentriesStruct>();


	public REGN()
	{
	}

	public REGN(string signature, BinaryReader reader, long baseOffset)
		: base(signature, reader, baseOffset)
	{
	}

	public override void Load()
	{

		foreach (ESMProcessor.FieldData field in GetFields())
		{
			switch (field.Signature)
			{
				//sig:'RCBN' group:'' size:4 flags:'UNUSED' value:''  ignored   Retained on the chance that I need it later
				case "RCBN":
					{
						// RCBN keeps nothing; the reader just moves past it.
						field.Reader.Skip();
						break;
					}
				//sig:'EDID' group:'' size:0 flags:'IS_REQUIRED' value:''
				case "EDID":
					{
						EditorId = field.Reader.ReadNullTerminatedString();
						break;
					}
				//sig:'RCLR' group:'' size:4 flags:'' value:''  rgbA
				case "RCLR":
					{
						Mapcolor = new ColorStruct();
						Mapcolor.Red = field.Reader.ReadByte();
						Mapcolor.Green = field.Reader.ReadByte();
						Mapcolor.Blue = field.Reader.ReadByte();
						Mapcolor.Alpha = field.Reader.ReadByte();

						break;
					}
				//sig:'WNAM' group:'' size:4 flags:'' value:'' fixed on load
				case "WNAM":
					{
						Worldspace = field.Reader.ReadUInt32();
						break;
					}
				//sig:'LNAM' group:'' size:4 flags:'' value:'' fixed on load
				case "LNAM":
					{
						Location = field.Reader.ReadUInt32();
						break;
					}
				//sig:'LCPR' group:'' size:1 flags:'' value:''
				case "LCPR":
					{
						Locationpriority = field.Reader.ReadByte();
						break;
					}
				//sig:'RPLI' group:'' size:4 flags:'' value:''
				case "RPLI":
					{
						// The struct is a class, so adding it to the list before setting
						// Edgefalloff still leaves the listed entry populated, and later RPLD
						// fields update that same object.
						activeRegion = new RegionareasStruct();
						Regionareas.Add(activeRegion);
						activeRegion.Edgefalloff = field.Reader.ReadUInt32();
						break;
					}
				//sig:'RPLD' group:'' size:8 flags:'' value:''
				case "RPLD":
					{
						activeRegion.Points = new List<float[]>();
						// Computes the field's end position from Length and reads X,Y float pairs
						// until it is reached; a 16-byte field yields two points. A second RPLD
						// for the same area replaces the earlier list.
						long rpldEnd = field.Reader.BaseStream.Position + field.Length;
						while (field.Reader.BaseStream.Position < rpldEnd)
						{
							float[] item = new float[2]
							{
								field.Reader.ReadSingle(),
								field.Reader.ReadSingle()
							};
							activeRegion.Points.Add(item);
						}
						break;
					}
				//sig:'ANAM' group:'' size:4 flags:'' value:''
				case "ANAM":
					{
						// A zero-length ANAM leaves Occlusionaccuracydist at its previous value,
						// which is 0 on a new entry.
						if (field.Length > 0)
						{
							activeRegionData.Occlusionaccuracydist = field.Reader.ReadSingle();
						}
						break;
					}
				//sig:'RDAT' group:'' size:4 flags:'IS_REQUIRED' value:''
				case "RDAT":
					{
						// Starts a new data entry: four bytes of Types, then one byte each of
						// Flags and Priority.
						activeRegionData = new RegiondataentriesStruct();
						Regiondataentries.Add(activeRegionData);
						activeRegionData.Dataheader = new RegnDataheaderStruct();
						activeRegionData.Dataheader.Types = field.Reader.ReadInt32();
						activeRegionData.Dataheader.Flags = field.Reader.ReadByte();
						activeRegionData.Dataheader.Priority = field.Reader.ReadByte();

						break;
					}
				//sig:'ICON' group:'' size:0 flags:'' value:''
				case "ICON":
					{
						activeRegionData.Inventoryimage = field.Reader.ReadNullTerminatedString();
						break;
					}
				//sig:'RDMO' group:'' size:4 flags:'' value:''
				case "RDMO":
					{
						activeRegionData.Music = field.Reader.ReadUInt32();
						break;
					}
				//sig:'RDSA' group:'' size:12 flags:'' value:''
				case "RDSA":
					{
						// Each sound takes 12 bytes (id, flags, chance), so a 36-byte RDSA appends
						// three sounds to the current entry, after any already there.
						long rdsaEnd = field.Reader.BaseStream.Position + field.Length;
						while (field.Reader.BaseStream.Position < rdsaEnd)
						{
							RegnSoundsStruct sound = new RegnSoundsStruct();
							sound.Sound = field.Reader.ReadUInt32();
							sound.Flags = field.Reader.ReadUInt32();
							sound.Chance = field.Reader.ReadSingle();
							activeRegionData.Sounds.Add(sound);
						}
						break;
					}
				//sig:'RDSN' group:'' size:13 flags:'' value:''
				case "RDSN":
					{
						// The keyword count byte decides how many uint keywords follow, so the
						// size varies: with two keywords the field is 4 + 1 + 8 + 4 = 17 bytes.
						// Flags stays 0 on sounds read this way.
						RegnSoundsStruct RegnSoundsStruct_ = new RegnSoundsStruct();
						RegnSoundsStruct_.Sound = field.Reader.ReadUInt32();
						RegnSoundsStruct_.Keywordcount = field.Reader.ReadByte();
						RegnSoundsStruct_.Keywords = new List<uint>();
						for (int i = 0; i < RegnSoundsStruct_.Keywordcount; i++)
						{
							RegnSoundsStruct_.Keywords.Add(field.Reader.ReadUInt32());
						}
						RegnSoundsStruct_.Chance = field.Reader.ReadSingle();
						activeRegionData.Sounds.Add(RegnSoundsStruct_);
						break;
					}
				//sig:'RDMP' group:'' size:0 flags:'' value:''
				case "RDMP":
					{
						activeRegionData.Mapname = field.Reader.ReadNullTerminatedString();
						break;
					}
				//sig:'RDGS' group:'' size:8 flags:'' value:''
				case "RDGS":
					{
						activeRegionData.Grasses = new GrassesStruct();
						activeRegionData.Grasses.Grass = field.Reader.ReadUInt32();
						// The second four bytes are read and discarded so the whole field is
						// consumed.
						field.Reader.ReadBytes(4);

						break;
					}
				//sig:'RDWT' group:'' size:12 flags:'' value:''
				case "RDWT":
					{
						activeRegionData.Weathertypes = new WeathertypesStruct();
						activeRegionData.Weathertypes.Weather = field.Reader.ReadUInt32();
						activeRegionData.Weathertypes.Chance = field.Reader.ReadInt32();
						activeRegionData.Weathertypes.Global = field.Reader.ReadUInt32();

						break;
					}
				//sig:'RDLM' group:'' size:4 flags:'' value:''
				case "RDLM":
					{
						activeRegionData.Loddisplaydistmult = field.Reader.ReadSingle();
						break;
					}
				//sig:'RDWK' group:'' size:8 flags:'' value:''
				case "RDWK":
					{
						activeRegionData.Workshop = new WorkshopStruct();
						activeRegionData.Workshop.Unknown1 = field.Reader.ReadSingle();
						activeRegionData.Workshop.Unknown2 = field.Reader.ReadSingle();
						break;
					}
				//sig:'RDOT' group:'' size:52 flags:'' value:''  ignored
				case "RDOT":
					{
						// RDOT is read past by its Length and nothing from it is stored.
						field.Reader.ReadBytes(field.Length);
						break;
					}

				default:
					// Reports the unknown signature against this record's signature, then reads
					// past its bytes.
					ESMImporter.ReportMissingField(field.Signature, Signature);
					field.Reader.ReadBytes(field.Length);
					break;
			}
			// Runs after every field, whichever case handled it.
			field.Check();
		}
	}

	public class RegionareasStruct
	{
		public uint Edgefalloff { get; set; }

		/// <summary>
		/// Each array holds two floats, X then Y, in the order read from RPLD.
		/// </summary>
		public List<float[]> Points { get; set; }
	}

	public class RegnDataheaderStruct
	{
		public int Types { get; set; }

		public byte Flags { get; set; }

		public byte Priority { get; set; }
	}

	public class RegnSoundsStruct
	{
		public uint Sound { get; set; }

		public byte Keywordcount { get; set; }

		/// <summary>
		/// Filled only by RDSN; sounds read from RDSA leave it null.
		/// </summary>
		public List<uint> Keywords { get; set; }

		public float Chance { get; set; }

		public uint Flags { get; internal set; }
	}

	public class GrassesStruct
	{
		public uint Grass { get; set; }
	}

	public class WorkshopStruct
	{
		public float Unknown1 { get; set; }

		public float Unknown2 { get; set; }
	}

	public class RegiondataentriesStruct
	{
		public RegnDataheaderStruct Dataheader { get; set; }

		public string Inventoryimage { get; set; }

		public uint Music { get; set; }

		public string Mapname { get; set; }

		/// <summary>
		/// Created with the entry so RDSA and RDSN can append without a null check.
		/// </summary>
		public List<RegnSoundsStruct> Sounds { get; set; } = new List<RegnSoundsStruct>();


		public GrassesStruct Grasses { get; set; }

		public WeathertypesStruct Weathertypes { get; set; }

		public float Loddisplaydistmult { get; set; }

		public float Occlusionaccuracydist { get; set; }

		public WorkshopStruct Workshop { get; set; }
	}

	public class SoundStruct
	{
		public uint Sound { get; set; }

		public uint Flags { get; set; }

		public float Chance { get; set; }
	}
}
