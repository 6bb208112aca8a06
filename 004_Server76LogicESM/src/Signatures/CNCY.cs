/*
 * Parses a currency record: names, object bounds, preview transform, pickup and putdown sounds,
 * keywords, model data, value and weight, a maximum amount and a collections order. KSIZ and KWDA
 * both go to the same Keywordslist. Model subfields are recognized in the default branch through
 * MODL.Tags. Anything else is reported to ESMImporter and skipped.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.ESM.Signatures
{
	public class CNCY : TESForm
	{
		public string Singularname { get; set; }
		public ObjectboundsStruct Objectbounds { get; set; }
		public uint Previewtransform { get; set; }
		public string Name { get; set; }
		public uint Pickupsound { get; set; }
		public uint Putdownsound { get; set; }
		public MODL Modelgroup { get; set; } = new MODL();
		public KSIZ Keywordslist { get; set; } = new KSIZ();
		public uint Virtualcurrency { get; set; }
		public CncyDataStruct Data { get; set; }
		public uint Maxcurrency { get; set; }
		public string Pluralname { get; set; }
		public ushort Collectionsorder { get; set; }

		public CNCY() : base()
		{
		}

		public CNCY(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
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
					case "DURL":
						Singularname = subField.Reader.ReadNullTerminatedString();
						break;
					case "OBND":
						Objectbounds = subField.ReadObjectBounds();
						break;
					case "PTRN":
						Previewtransform = subField.Reader.ReadUInt32();
						break;
					case "FULL":
						Name = subField.ReadDisplayString();
						break;
					case "AQIC":
						//string
						subField.Reader.Skip();
						break;
					case "YNAM":
						Pickupsound = subField.Reader.ReadUInt32();
						break;
					case "ZNAM":
						Putdownsound = subField.Reader.ReadUInt32();
						break;
					case "KSIZ":
						// KSIZ and KWDA both feed Keywordslist, which is passed each field's
						// signature and the owning record.
						Keywordslist.Load(subField.Reader, subField.Signature, this);
						break;
					case "KWDA":
						Keywordslist.Load(subField.Reader, subField.Signature, this);
						break;
					case "VCRY":
						Virtualcurrency = subField.Reader.ReadUInt32();
						break;
					case "DATA":
						// DATA is a uint32 value followed by a float weight, eight bytes in all.
						Data = new CncyDataStruct();
						Data.Value = subField.Reader.ReadUInt32();
						Data.Weight = subField.Reader.ReadSingle();
						break;
					case "MXCT":
						Maxcurrency = subField.Reader.ReadUInt32();
						break;
					case "SNAM":
						// The plural name is read as a display string like FULL, while the
						// singular name in DURL is a null-terminated string.
						Pluralname = subField.ReadDisplayString();
						break;
					case "CRTY":
						// Collections order is read as 16 bits, unlike the 32-bit fields around
						// it.
						Collectionsorder = subField.Reader.ReadUInt16();
						break;
					default:
						if (MODL.Tags.Contains(subField.Signature)) {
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

		public class CncyDataStruct
		{
			[Key]
			public uint FormID { get; set; }
			public uint Value { get; set; }
			public float Weight { get; set; }
		}
	}

}
