/*
 * Reads a destruction block, made of a DEST header followed by condition, health-global,
 * resistance, stage and model fields, one field per Load call. Collect decides which fields the
 * block claims, and takes a CTDA only when OwnsCondition finds a DEST tag behind it. CIS1/CIS2 are
 * not in Tags; they are consumed only through the CTDA case, which advances the caller's index
 * past them. Stage and model fields all write into one lazily created Destructionstages object, so
 * later fields overwrite earlier ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using Server76.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.ESM.SubSignatures
{
	[Serializable]
	public class DEST
	{
		public static string[] Tags = { "DEST", "CTDA", "DSCF", "HGLB", "DAMC", "DSTD", "DSTA", "DMDL", "DMDT", "DMDC", "DMDS", "ENLM", "ENLT", "ENLS", "AUUV", "DSTF" };


		[Serializable]
		public class DestHeaderStruct
		{
			public int Health { get; set; }
			public byte Destcount { get; set; }
			public uint Flags { get; set; }
			public float Unknownfloat { get; set; }
		}

		[Serializable]
		public class DestructionstagedataStruct
		{
			public byte Healthpercent { get; set; }
			public byte Index { get; set; }
			public byte Modeldamagestage { get; set; }
			public byte Flags { get; set; }
			public int Selfo76fieldsfdps { get; set; }
			public uint Explosion { get; set; }
			public uint Debris { get; set; }
			public int Debriscount { get; set; }
			public uint Materialswap { get; set; }
			public float Unknownfloat { get; set; }
		}

		[Serializable]
		public class DestructiblemodelsStruct
		{
			public string Modelfilename { get; set; }
			public MODL Modelinformation { get; set; }
			public float Colorremappingindex { get; set; }
			public uint Materialswap { get; set; }
			public ColorStruct Color { get; set; }
			public float Enlightenscale { get; set; }
		}

		[Serializable]
		public class DestructionstagesStruct
		{
			public string Sequencename { get; set; }
			public DestructionstagedataStruct Destructionstagedata { get; set; } = new DestructionstagedataStruct();
			public DestructiblemodelsStruct Destructiblemodels { get; set; } = new DestructiblemodelsStruct();
		}

		[Serializable]
		public class DestResistanceStruct
		{
			public uint Damagetype { get; set; }
			public uint Value { get; set; }
			public uint Curvetable { get; set; }
			public uint FormID { get; set; }
		}

		public DestHeaderStruct Header { get; set; }
		public uint Healthglobal { get; set; }
		private List<CTDA.ConditionsStruct> _conditions;

		public List<CTDA.ConditionsStruct> Conditions
		{
			// Created on first read, so Load can Add without a null check; assigning null makes
			// the next read create a fresh empty list.
			get => _conditions ?? (_conditions = new List<CTDA.ConditionsStruct>());
			set => _conditions = value;
		}

		public List<DestResistanceStruct> Resistances { get; set; }
		private DestructionstagesStruct _destructionstages;

		public DestructionstagesStruct Destructionstages
		{
			// One shared instance: a second DSTD, DSTA or model field replaces the values of the
			// first, so only the last stage read is kept.
			get => _destructionstages ?? (_destructionstages = new DestructionstagesStruct());
			set => _destructionstages = value;
		}

		/// <summary>
		/// A condition belongs to DEST when the first field before it that is not CTDA/CIS1/CIS2 is
		/// a DEST tag. Returns false when only condition fields come before i, or when i is 0.
		/// </summary>
		/// <summary>True for a DEST tag, and for a CTDA only when OwnsCondition claims it.</summary>
		public bool Collect(IReadOnlyList<FieldData> fields, FieldData field, int i)
			=> Array.IndexOf(Tags, field.Signature) >= 0 && (field.Signature != "CTDA" || OwnsCondition(fields, i));

		/// <summary>
		/// Walks backwards past condition fields. For [DEST, CTDA, CIS1, CTDA] and i = 3 it skips
		/// fields 2 and 1, reaches DEST and returns true, while [FULL, CTDA] with i = 1 returns
		/// false.
		/// </summary>
		public static bool OwnsCondition(IReadOnlyList<FieldData> fields, int i)
		{
			for(int j = i - 1; j >= 0; j--)
			{
				string tag = fields[j].Signature;

				if(tag == "CTDA" || tag == "CIS1" || tag == "CIS2")
					continue;

				return Array.IndexOf(Tags, tag) >= 0;
			}
			return false;
		}

		public void Load(BinaryReader br, string field, TESForm parent, List<FieldData> fields, ref int i)
		{
			switch (field)
			{
				case "DEST":
				{
					Header = new DestHeaderStruct();
					Header.Health = br.ReadInt32();
					Header.Destcount = br.ReadByte();
					br.ReadBytes(3);
					Header.Flags = br.ReadUInt32();
                    // The trailing four bytes are skipped for FormVersion up to 163 and from 165
                    // on, so at 164 the header read is 12 bytes and otherwise 16.
                    if (parent.FormVersion <= 163)
					{
						br.ReadBytes(4); //Unknown
					}
                    if (parent.FormVersion >= 165)
					{
						br.ReadBytes(4); // Unknown
					}
					break;
				}
				case "CTDA":
				{
					// The condition is read from fields[i].Reader and the following CIS fields'
					// readers, not from br, and i is moved onto the last CIS consumed.
					if (!CTDA.TryParseOneCondition(fields, ref i, out var cond))
						break;

					Conditions.Add(cond);
					break;
				}
				case "HGLB":
				{
					Healthglobal = br.ReadUInt32();
					break;
				}
				case "DAMC":
				{
					// Each DAMC replaces the earlier list. Entries are read until br's stream is
					// exhausted, at 8 bytes each, or 12 when FormVersion is at least 152. A
					// 24-byte DAMC therefore gives three entries at version 151 and two at 152. A
					// partial trailing entry makes BinaryReader throw EndOfStreamException.
					Resistances = new List<DestResistanceStruct>();
					for(; br.BaseStream.Position < br.BaseStream.Length;)
					{
						var resistance = new DestResistanceStruct();
						resistance.Damagetype = br.ReadUInt32();
						resistance.Value = br.ReadUInt32();
						if(parent.FormVersion >= 152)
						{
							resistance.FormID = br.ReadUInt32();	
						}
						Resistances.Add(resistance);
					}
					break;
				}
				case "DSTD":
				{
					// Fixed 28-byte record: four single bytes, then five 4-byte integers and a
					// float.
					Destructionstages.Destructionstagedata =
						new DestructionstagedataStruct
						{
							Healthpercent = br.ReadByte(),
							Index = br.ReadByte(),
							Modeldamagestage = br.ReadByte(),
							Flags = br.ReadByte(),
							Selfo76fieldsfdps = br.ReadInt32(),
							Explosion = br.ReadUInt32(),
							Debris = br.ReadUInt32(),
							Debriscount = br.ReadInt32(),
							Materialswap = br.ReadUInt32(),
							Unknownfloat = br.ReadSingle()
						};
					break;
				}

				case "DSTA":
				{
					Destructionstages.Sequencename = br.ReadNullTerminatedString();
					break;
				}
				case "DMDL":
				{
					Destructionstages.Destructiblemodels.Modelfilename = br.ReadNullTerminatedString();
					break;
				}
				case "DMDT":
				{
					// A new MODL is created for each DMDT and given the same reader, field name
					// and parent.
					Destructionstages.Destructiblemodels.Modelinformation = new MODL();
					Destructionstages.Destructiblemodels.Modelinformation.Load(br, field, parent);
					break;
				}
				case "DMDC":
				{
					Destructionstages.Destructiblemodels.Colorremappingindex = br.ReadSingle();
					break;
				}
				case "DMDS":
				{
					Destructionstages.Destructiblemodels.Materialswap = br.ReadUInt32();
					break;
				}
				case "ENLT":
				{
					// Four bytes in red, green, blue, alpha order.
					Destructionstages.Destructiblemodels.Color =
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
					Destructionstages.Destructiblemodels.Enlightenscale = br.ReadSingle();
					break;
				}
				// These fields are accepted by Collect, but nothing is read from them here.
				case "DSCF":
				case "DSTF":
				case "ENLM":
				case "AUUV":
				{
					break;
				}

				default:
				{
					br.ReadBytes(field.Length);
					break;
				}
			}

		}
	}
}
