/*
 * Parses an object-mod template entry: OBTE gives a count, OBTF marks it editor-only, FULL gives a
 * number, and OBTS gives one packed record. That record holds levels, keywords, an include list
 * and a property list, read strictly in that order. Collect accepts the signatures in Tags; STOP,
 * and any signature the switch does not handle, reads no data. Each OBTS replaces the previous
 * Objectmodtemplateitem.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.ESM.SubSignatures
{
	[Serializable]
	public class OBTE
	{
		[Serializable]
		public class IncludeStruct
		{
			[Key]
			public uint FormID { get; set; }
			public uint Mod { get; set; }
			public sbyte Attachpointindex { get; set; }
			public bool Optional { get; set; }
			public bool Dontuseall { get; set; }
		}

		[Serializable]
		public class ObtePropertyStruct
		{
			[Key]
			public uint FormID { get; set; }
			public int Valuetype { get; set; } //NUM - Value Type: 0-Form ID/Int 1-Float 2-Bool 3-Enum 4-FormID 5-LevItem 6-Armor Addon 7-Keyword	
			public string Functiontype { get; set; }
			public int Property { get; set; }
			public double Value { get; set; } //0-Int 1-Float 2-Bool 3-Enum?
			public int Value1 { get; set; } //5-LevItem
			public double Value2 { get; set; } //NUM - Function Value2 Only used in some function types (RAMP, ADDSUB, MULADD, SET) Check the Function Field to see if its valid
			public float Step { get; set; }
			public uint Curvetable { get; set; }
		}

		[Serializable]
		public class ObjectmodtemplateitemStruct
		{
			[Key]
			public uint FormID { get; set; }
			public uint Includecount { get; set; }
			public uint Propertycount { get; set; }
			public byte Levelmin { get; set; }
			public byte Levelmax { get; set; }
			public short Addonindex { get; set; } //ADDN - Only used when attaching to an object that supports armor attachments
			public bool Default { get; set; }
			public byte Keywordcount { get; set; }
			public List<uint> Keywords { get; set; }
			public sbyte Minlevelforranks { get; set; } //NUM - The min level this object mod needs to be at to be counted as a rank when the player is leveling up this item
			public sbyte Altlevelspertier { get; set; } //NUM - Sets the number of levels at which it becomes a new tier of a legendary effect. 0 or below 0 = do not count at all. 255 = just count it as 2 ranks instead
			public List<IncludeStruct> Includes { get; set; }
			public List<ObtePropertyStruct> Properties { get; set; }
		}

		public static string[] Tags = { "OBTE", "OBTF", "FULL", "OBTS", "STOP" };

		public bool Collect(FieldData field) => Array.IndexOf(Tags, field.Signature) >= 0;

		public uint Count { get; set; }
		public string Name { get; set; }
		public ObjectmodtemplateitemStruct Objectmodtemplateitem { get; set; }
		public bool Editoronly { get; set; }

		public void Load(BinaryReader br, string field, TESForm parent)
		{
			switch (field)
			{
				case "OBTE":
				{
					Count = br.ReadUInt32();
					break;
				}
				case "OBTF":
				{
					// No data is read from this field; its presence alone sets the flag.
					Editoronly = true;
					break;
				}
				case "FULL":
				{
					// The four bytes are stored as decimal text, so 42 becomes "42"; no string
					// lookup happens here.
					Name = br.ReadUInt32().ToString();
					break;
				}
				case "OBTS":
				{
					// The header before the lists is 16 bytes: two counts, Levelmin, a skipped
					// byte, Levelmax, a skipped byte, a 16-bit Addonindex, Default and
					// Keywordcount. With two keywords, the two signed bytes after them end 26
					// bytes in.
					Objectmodtemplateitem = new ObjectmodtemplateitemStruct
					{
						Includecount = br.ReadUInt32(),
						Propertycount = br.ReadUInt32(),
						Levelmin = br.ReadByte(),
					};
					br.ReadBytes(1);
					Objectmodtemplateitem.Levelmax = br.ReadByte();
					br.ReadBytes(1);
					Objectmodtemplateitem.Addonindex = br.ReadInt16();
					// Any nonzero byte counts as true.
					Objectmodtemplateitem.Default = br.ReadByte() > 0;
					Objectmodtemplateitem.Keywordcount = br.ReadByte();

					Objectmodtemplateitem.Keywords = new List<uint>();
					for (int j = 0; j < Objectmodtemplateitem.Keywordcount; j++)
					{
						uint keyword = br.ReadUInt32();
						Objectmodtemplateitem.Keywords.Add(keyword);
					}

					Objectmodtemplateitem.Minlevelforranks = br.ReadSByte();
					Objectmodtemplateitem.Altlevelspertier = br.ReadSByte();

					// Includes
					Objectmodtemplateitem.Includes = new List<IncludeStruct>();
					// Each include is 7 bytes: a 4-byte Mod, a signed attach index and two boolean
					// bytes.
					for (int i = 0; i < Objectmodtemplateitem.Includecount; i++)
					{
						var include = new IncludeStruct
						{
							Mod = br.ReadUInt32(),
							Attachpointindex = br.ReadSByte(),
							Optional = br.ReadByte() > 0,
							Dontuseall = br.ReadByte() > 0
						};
						Objectmodtemplateitem.Includes.Add(include);
					}

					// Properties
					Objectmodtemplateitem.Properties = new List<ObtePropertyStruct>();
					for (int i2 = 0; i2 < Objectmodtemplateitem.Propertycount; i2++)
					{
						// Every property starts with a 12-byte head: value type, 3 skipped,
						// function byte, 3 skipped, 16-bit Property, 2 skipped. The value fields
						// read after it depend on Valuetype.
						var property = new ObtePropertyStruct
						{
							Valuetype = br.ReadByte()
						};
						br.ReadBytes(3);
						// The function byte is named per value type, so byte 1 is "MUL+ADD" for
						// types 0, 1, 6 and 7, "AND" for type 2 and "REM" for type 4. Bytes above
						// 2 leave Functiontype null. Any other type, such as 3 or 5, stores the
						// byte as decimal text, e.g. "1".
						switch (property.Valuetype)
						{
							case 0: // Form ID / Int
							case 1: // Float / Double
							case 6: // Armor Addon
							case 7: // Keyword
							{
								switch (br.ReadByte())
								{
									case 0: //Set
										property.Functiontype = "SET";
										break;
									case 1:
										property.Functiontype = "MUL+ADD";
										break;
									case 2:
										property.Functiontype = "ADD";
										break;
								}
								break;
							}
							case 2: // Bool
							{
								switch (br.ReadByte())
								{
									case 0: //Set
										property.Functiontype = "SET";
										break;
									case 1:
										property.Functiontype = "AND";
										break;
									case 2:
										property.Functiontype = "OR";
										break;
								}
								break;
							}
							case 4: // FormID
							{
								switch (br.ReadByte())
								{
									case 0: //Set
										property.Functiontype = "SET";
										break;
									case 1:
										property.Functiontype = "REM";
										break;
									case 2:
										property.Functiontype = "ADD";
										break;
								}
								break;
							}
							default:
							{
								property.Functiontype = br.ReadByte().ToString();
								break;
							}
						}

						br.ReadBytes(3); // 3 Junk Bytes
						property.Property = br.ReadInt16();
						br.ReadBytes(2); // 2 Junk Bytes

						// Two reads follow, each selected by Valuetype. For a float property (type
						// 1), Value and Value2 are both 4-byte floats, so with Step the property
						// takes 24 bytes, or 28 when Curvetable is also read. The boolean reads,
						// for type 2's Value2 and type 3's Value, collapse any nonzero integer to
						// 1.
						if (property.Valuetype == 2)
						{
							property.Value = br.ReadInt32();
						}
						else if (property.Valuetype == 1)
						{
							property.Value = br.ReadSingle();
						}
						else if (property.Valuetype == 3)
						{
							property.Value = br.ReadUInt32() != 0 ? 1 : 0;
						}
						else if (property.Valuetype == 4)
						{
							property.Value = br.ReadUInt32();
						}
						else if (property.Valuetype == 5)
						{
							property.Value1 = br.ReadInt32();
						}

						if (property.Valuetype == 0)
						{
							property.Value2 = br.ReadUInt32();
						}
						else if (property.Valuetype == 1)
						{
							property.Value2 = br.ReadSingle();
						}
						else if (property.Valuetype == 2)
						{
							property.Value2 = br.ReadUInt32() != 0 ? 1 : 0;
						}
						else if (property.Valuetype == 4)
						{
							property.Value2 = br.ReadUInt32();
						}
						else if (property.Valuetype == 6)
						{
							property.Value2 = br.ReadSingle();
						}

						if (parent.FormVersion >= 0)
						{
							property.Step = br.ReadSingle();
						}

						// Curvetable is read only when FormVersion is exactly 192; at any other
						// version it stays 0 and no bytes are read for it.
						if (parent.FormVersion == 192)
						{
							property.Curvetable = br.ReadUInt32();
						}

						Objectmodtemplateitem.Properties.Add(property);
					}
					break;
				}
				case "STOP":
					break;
			}
		}
	}
}
