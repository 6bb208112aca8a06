/*
 * Holds a model's file name, texture, addon and material lists, and display attributes. These are
 * filled one subrecord at a time through Load, with the signature as the switch key, and Collect
 * accepts exactly the signatures in Tags. MODT is the only field with nested structure; the others
 * set a single value or are skipped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.ESM.SubSignatures
{
	[Serializable]
	public class MODL
	{
		public static string[] Tags = { "MODL",
			"MODT", // Modelinformation
			"MODC", // Colorremappingindex
			"MODS", // Materialswap
			"MODF",
			"ENLM",
			"XFLG", // Modelflags,
			"ENLT", "ENLS", // Color
			"AUUV",
			"MODD" };

		public bool Collect(FieldData field) => Array.IndexOf(Tags, field.Signature) >= 0;

		[Serializable]
		public class TextureStruct
		{
			[Key]
			public uint FormID { get; set; }
			public uint Filehash { get; set; }
			public string Extension { get; set; }
			public uint Folderhash { get; set; }
		}

		[Serializable]
		public class ModelinformationStruct
		{
			[Key]
			public uint FormID { get; set; }
			public uint Headercount { get; set; }
			public uint Texturecount { get; set; }
			public uint Addonscount { get; set; }
			public uint Texturesetcount { get; set; }
			public List<TextureStruct> Textures { get; set; }
			public List<uint> Addons { get; set; }
			public List<TextureStruct> Materials { get; set; }
			public uint Materialscount { get; internal set; }
		}

		public string Modelfilename { get; set; }
		public ModelinformationStruct Modelinformation { get; set; }

		public float Colorremappingindex { get; set; }

		public uint Materialswap { get; set; }

		public byte Modelflags { get; set; }

		public ColorStruct Color { get; set; }

		public float Enlightenscale { get; set; }

		public void Load(BinaryReader br, string field, TESForm parent)
		{
			long subRecordEnd = field.Length;
			switch (field)
			{
				case "MODL":
				{
					Modelfilename = br.ReadNullTerminatedString();
					break;
				}
				case "MODT":
				{
					// Headercount decides how many header words follow the three always read:
					// above 2 adds Texturesetcount, and above 3 adds Materialscount and later the
					// Materials list. With Headercount 3 the header is 16 bytes and Materials
					// stays null, while Textures and Addons are always set to lists, possibly
					// empty.
					Modelinformation = new ModelinformationStruct
					{
						Headercount = br.ReadUInt32(),
						Texturecount = br.ReadUInt32(),
						Addonscount = br.ReadUInt32()
					};					
                    if (Modelinformation.Headercount > 2)
                    {
						Modelinformation.Texturesetcount = br.ReadUInt32();
					}
					if (Modelinformation.Headercount > 3)
					{
						Modelinformation.Materialscount = br.ReadUInt32();
					}

					// Counts come straight from the data. A count larger than what is left makes
					// BinaryReader throw EndOfStreamException, leaving Modelinformation partly
					// filled, because it is assigned before the loops.
					Modelinformation.Textures = new List<TextureStruct>();
					for (int count = 0; count < Modelinformation.Texturecount; count++)
					{
						var texture = new TextureStruct
						{
							Filehash = br.ReadUInt32(),
							Extension = br.ReadPooledString(4),
							Folderhash = br.ReadUInt32()
						};
                        Modelinformation.Textures.Add(texture);
					}

					// Addons follow all textures and precede materials. The reader is sequential,
					// so reordering these loops would misalign every later read.
					Modelinformation.Addons = new List<uint>();
					for (int count = 0; count < Modelinformation.Addonscount; count++)
					{
						var addon = br.ReadUInt32();
						{
							Modelinformation.Addons.Add(addon);
						}
					}


					// Same test as the Materialscount read, so the list is only built when its
					// count was actually read.
					if (Modelinformation.Headercount > 3)
					{
						Modelinformation.Materials = new List<TextureStruct>();
						for (int count = 0; count < Modelinformation.Materialscount; count++)
						{
							var material = new TextureStruct
							{
								Filehash = br.ReadUInt32(),
								Extension = br.ReadPooledString(4),
								Folderhash = br.ReadUInt32()
							};
							Modelinformation.Materials.Add(material);
						}

					}
					break;
				}
				case "MODC":
				{
					Colorremappingindex = br.ReadSingle();
					break;
				}
				case "MODS":
				{
					Materialswap = br.ReadUInt32();
					break;
				}
				case "MODF":
				{
					br.ReadBytes((int)subRecordEnd);
					break;
				}
				case "ENLM":
				{
					br.ReadBytes((int)subRecordEnd);
					break;
				}
				case "XFLG":
				{
					// A single byte, unlike the other value fields.
					Modelflags = br.ReadByte();
					break;
				}
				case "ENLT":
				{
					// Four bytes in red, green, blue, alpha order, the same layout as DEST's ENLT.
					Color =
						new ColorStruct
						{
							Red = br.ReadByte(),
							Green = br.ReadByte(),
							Blue = br.ReadByte(),
							Alpha = br.ReadByte()
						};
					break;
				}
				case "ENLS":
				{
					Enlightenscale = br.ReadSingle();
					break;
				}
				case "AUUV":
				{
					br.ReadBytes((int)subRecordEnd);
					break;
				}
				case "MODD":
				{
					br.ReadBytes((int)subRecordEnd);
					break;
				}
				default:
				{
					br.ReadBytes((int)subRecordEnd);
					break;
				}


			}

		}
	}
}
