/*
 * Parses a climate record: editor id, a weather entry, sun and sun-glare texture paths, model data
 * and a six-byte timing block. Model subfields have no case of their own. The default branch sends
 * any signature found in MODL.Tags to the shared Modelgroup and reports the rest as missing.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.ESM.Signatures
{
	public class CLMT : TESForm
	{
		public WeathertypesStruct Weathertypes { get; set; }
		public string Suntexture { get; set; }
		public string Sunglaretexture { get; set; }
		public MODL Modelgroup { get; set; } = new MODL();
		public TimingStruct Timing { get; set; }

		public CLMT() : base()
		{
		}

		public CLMT(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
		{
		}

		public override void Load()
		{
			foreach (var subField in GetFields())
			{
				switch (subField.Signature)
				{
					case "EDID":
						EditorId = subField.Reader.ReadNullTerminatedString();
						break;
					case "WLST":
						// Reads one weather form id, chance and global, 12 bytes. Each WLST field
						// replaces the previous Weathertypes.
						Weathertypes = new WeathertypesStruct();
						Weathertypes.Weather = subField.Reader.ReadUInt32();
						Weathertypes.Chance = subField.Reader.ReadInt32();
						Weathertypes.Global = subField.Reader.ReadUInt32();
						break;
					case "FNAM":
						Suntexture = subField.Reader.ReadNullTerminatedString();
						break;
					case "GNAM":
						Sunglaretexture = subField.Reader.ReadNullTerminatedString();
						break;
					case "TNAM":
						// TNAM is read as six single bytes in this order: sunrise begin and end,
						// sunset begin and end, volatility, moon phase length.
						Timing = new TimingStruct();
						Timing.Sunrise = new SunriseStruct();
						Timing.Sunrise.Begin = subField.Reader.ReadByte();
						Timing.Sunrise.End = subField.Reader.ReadByte();
						Timing.Sunset = new SunriseStruct();
						Timing.Sunset.Begin = subField.Reader.ReadByte();
						Timing.Sunset.End = subField.Reader.ReadByte();
						Timing.Volatility = subField.Reader.ReadByte();
						Timing.Moonsphaselength = subField.Reader.ReadByte();
						break;
					default:
						//CLMT appears to have MODL as MODT or MODS as well..
						if (MODL.Tags.Contains(subField.Signature))
						{
							// Every model subfield goes into the same MODL instance, which is
							// passed the signature of each one and the owning record.
							Modelgroup.Load(subField.Reader, subField.Signature, this);
						}
						else
						{
							ESMImporter.ReportMissingField(subField.Signature, Signature);
							subField.Reader.ReadBytes(subField.Length);
						}
						break;
				}
				subField.Check();
			}
		}

		/// <summary>
		/// Holds a begin/end byte pair and is used for both sunrise and sunset.
		/// </summary>
		public class SunriseStruct
		{
			[Key]
			public uint FormID { get; set; }
			public byte Begin { get; set; }
			public byte End { get; set; }
		}

		public class TimingStruct
		{
			[Key]
			public uint FormID { get; set; }
			public SunriseStruct Sunrise { get; set; }
			public SunriseStruct Sunset { get; set; }
			public byte Volatility { get; set; }
			public byte Moonsphaselength { get; set; }
		}
	}

}
