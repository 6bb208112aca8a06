/*
 * Reads an impact record's sub-fields into typed properties. Load walks the fields returned by
 * GetFields, picks a case by each field's four-letter signature, and reads that field's payload in
 * a fixed order. Single-value fields overwrite any earlier copy. Model-group fields all go to the
 * one Modelgroup object, and unrecognised fields are reported and their bytes consumed. The DODT
 * layout is chosen by FormVersion, so that value must be set before Load runs.
 */
namespace Server76.Logic.ESM.Signatures
{

	using System.ComponentModel.DataAnnotations;
	using System.Drawing;
	using System.IO;
	using Server76.Common;
	using Server76.Logic.ESM;
	using Server76.Logic.ESM.ESMProcessor;
	using Server76.Logic.ESM.SubSignatures;
	using Server76.Logic.Services.ServiceClasses;

	public class IPCT : TESForm
	{

		///<summary>IPCT.DATA-Sub-Signature</summary>
		public IpctDataStruct Data
		{
			get; set;
		}

		///<summary>IPCT.DODT-Sub-Signature</summary>
		public IpctDecaldataStruct Decaldata
		{
			get; set;
		}

		///<summary>IPCT.DNAM-Sub-Signature</summary>
		public uint Textureset
		{
			get; set;
		}

		///<summary>IPCT.ENAM-Sub-Signature</summary>
		public uint Secondarytextureset
		{
			get; set;
		}

		///<summary>IPCT.SNAM-Sub-Signature</summary>
		public uint Soundone
		{
			get; set;
		}

		///<summary>IPCT.NAM1-Sub-Signature</summary>
		public uint Soundtwo
		{
			get; set;
		}

		///<summary>IPCT.NAM3-Sub-Signature</summary>
		public uint Footstepexplosion
		{
			get; set;
		}

		///<summary>IPCT.NAM2-Sub-Signature</summary>
		public uint Hazard
		{
			get; set;
		}

		///<summary>IPCT.NAM4-Sub-Signature</summary>
		public uint Soundthree
		{
			get; set;
		}

		///<summary>IPCT.FNAM-Sub-Signature</summary>
		public float Footstepparticlemaxdist
		{
			get; set;
		}

		///<summary>IPCT.MODL-Sub-Signature</summary>
		public MODL Modelgroup { get; set; } = new MODL();

		public IPCT() : base()
		{
		}
		public IPCT(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
		{
		}

		public override void Load()
		{
			// Each iteration handles one sub-field and then calls Check on that same field,
			// whichever case ran.
			foreach (FieldData Field in GetFields())
			{
				switch (Field.Signature)
				{
					case "EDID":
						EditorId = Field.Reader.ReadNullTerminatedString();
						break;

					case "DATA":
						// DATA is read as float, int, float, float, int, byte: 4+4+4+4+4+1 = 21
						// bytes. A new object is made each time, so a repeated DATA replaces the
						// earlier one. Impactresult is not read here.
						Data = new();
						Data.Effectduration = (float)Field.Reader.ReadSingle();
						Data.Effectorientation = Field.Reader.ReadInt32();
						Data.Anglethreshold = (float)Field.Reader.ReadSingle();
						Data.Placementradius = (float)Field.Reader.ReadSingle();
						Data.Soundlevel = Field.Reader.ReadInt32();
						Data.Flags = Field.Reader.ReadByte();
						break;

					case "DODT":
						// Two layouts share one signature. From FormVersion 136 on: six floats, a
						// flags byte, one skipped byte, a passes byte and one more skipped byte,
						// 24+4 = 28 bytes. Shininess, Alphathreshold and Color are then left at
						// their defaults (0, 0, null). For example, FormVersion 135 takes the else
						// branch.
						if (FormVersion >= 136)
						{
							Decaldata = new();
							Decaldata.Minwidth = (float)Field.Reader.ReadSingle();
							Decaldata.Maxwidth = (float)Field.Reader.ReadSingle();
							Decaldata.Minheight = (float)Field.Reader.ReadSingle();
							Decaldata.Maxheight = (float)Field.Reader.ReadSingle();
							Decaldata.Depth = (float)Field.Reader.ReadSingle();
							Decaldata.Parallaxscale = (float)Field.Reader.ReadSingle();
							Decaldata.Flags = Field.Reader.ReadByte();
							// This skipped byte sits between Flags and Parallaxpasses. Reading it
							// keeps the passes byte at its place in the layout.
							Field.Reader.ReadBytes(1);
							Decaldata.Parallaxpasses = Field.Reader.ReadByte();
							Field.Reader.ReadBytes(1);
						}
						else
						{
							// Older layout: seven floats, then passes before flags (the reverse of
							// the newer branch), a 16-bit threshold and four colour bytes,
							// 28+1+1+2+4 = 36 bytes.
							Decaldata = new();
							Decaldata.Minwidth = (float)Field.Reader.ReadSingle();
							Decaldata.Maxwidth = (float)Field.Reader.ReadSingle();
							Decaldata.Minheight = (float)Field.Reader.ReadSingle();
							Decaldata.Maxheight = (float)Field.Reader.ReadSingle();
							Decaldata.Depth = (float)Field.Reader.ReadSingle();
							Decaldata.Shininess = (float)Field.Reader.ReadSingle();
							Decaldata.Parallaxscale = (float)Field.Reader.ReadSingle();
							Decaldata.Parallaxpasses = Field.Reader.ReadByte();
							Decaldata.Flags = Field.Reader.ReadByte();
							Decaldata.Alphathreshold = Field.Reader.ReadUInt16();
							// Color is a fresh ColorStruct, filled byte by byte in red, green,
							// blue, alpha order.
							Decaldata.Color = new ColorStruct();
							Decaldata.Color.Red = Field.Reader.ReadByte();
							Decaldata.Color.Green = Field.Reader.ReadByte();
							Decaldata.Color.Blue = Field.Reader.ReadByte();
							Decaldata.Color.Alpha = Field.Reader.ReadByte();
						}

						break;

					case "DNAM":
						// DNAM through NAM4 each hold one 32-bit form id. A repeat of the same
						// signature overwrites the earlier value.
						Textureset = Field.Reader.ReadUInt32();
						break;

					case "ENAM":
						Secondarytextureset = Field.Reader.ReadUInt32();
						break;

					case "SNAM":
						Soundone = Field.Reader.ReadUInt32();
						break;

					case "NAM1":
						Soundtwo = Field.Reader.ReadUInt32();
						break;

					case "NAM3":
						Footstepexplosion = Field.Reader.ReadUInt32();
						break;

					case "NAM2":
						Hazard = Field.Reader.ReadUInt32();
						break;

					case "NAM4":
						Soundthree = Field.Reader.ReadUInt32();
						break;

					case "FNAM":
						Footstepparticlemaxdist = (float)Field.Reader.ReadSingle();
						break;

					default:
						// Model-group signatures go to Modelgroup, which exists from construction,
						// so every such field reaches the same object. The record itself is passed
						// along as this.
						if (MODL.Tags.Contains(Field.Signature))
						{
							Modelgroup.Load(Field.Reader, Field.Signature, this);
						}
						else
						{
							// For an unknown signature, the field is reported together with this
							// record's signature. Its Length bytes are then read, so the reader
							// ends past the field's payload.
							ESMImporter.ReportMissingField(Field.Signature, Signature);
							Field.Reader.ReadBytes(Field.Length);
						}
						break;

				}
				Field.Check();
			}
		}
		/// <summary>
		/// Holds the DATA payload. FormID carries the data-annotations Key attribute and is not
		/// filled by Load.
		/// </summary>
		public class IpctDataStruct
		{

			[Key]
			public uint FormID
			{
				get; set;
			}
			public float Effectduration
			{
				get; set;
			}

			public int Effectorientation
			{
				get; set;
			}

			public float Anglethreshold
			{
				get; set;
			}

			public float Placementradius
			{
				get; set;
			}

			public int Soundlevel
			{
				get; set;
			}

			public byte Flags
			{
				get; set;
			}

			public int Impactresult
			{
				get; set;
			}
		}
		public class DecaldataStruct
		{

			[Key]
			public uint FormID
			{
				get; set;
			}
			public float Minwidth
			{
				get; set;
			}

			public float Maxwidth
			{
				get; set;
			}

			public float Minheight
			{
				get; set;
			}

			public float Maxheight
			{
				get; set;
			}

			public float Depth
			{
				get; set;
			}

			public float Shininess
			{
				get; set;
			}

			public float Parallaxscale
			{
				get; set;
			}

			public byte Parallaxpasses
			{
				get; set;
			}

			public byte Flags
			{
				get; set;
			}

			public ushort Alphathreshold
			{
				get; set;
			}

			public ColorStruct Color
			{
				get; set;
			}
		}
		/// <summary>
		/// Holds DODT in either layout. Shininess, Alphathreshold and Color have internal setters
		/// and are filled only by the older-layout branch of Load.
		/// </summary>
		public class IpctDecaldataStruct
		{

			[Key]
			public uint FormID
			{
				get; set;
			}
			public float Minwidth
			{
				get; set;
			}

			public float Maxwidth
			{
				get; set;
			}

			public float Minheight
			{
				get; set;
			}

			public float Maxheight
			{
				get; set;
			}

			public float Depth
			{
				get; set;
			}

			public float Parallaxscale
			{
				get; set;
			}

			public byte Flags
			{
				get; set;
			}

			public byte Parallaxpasses
			{
				get; set;
			}

			public float Shininess
			{
				get; internal set;
			}

			public ushort Alphathreshold
			{
				get; internal set;
			}

			public ColorStruct Color
			{
				get; internal set;
			}
		}

	}
}
