/*
 * Fills a head part record from its subfields, walking the list from GetFields once in order and
 * switching on each field's signature. Scalar fields overwrite their property each time they
 * appear. Model subfields go to the shared Modelgroup. Any signature not handled is reported to
 * the importer and skipped, and every field ends with field.Check().
 */
using System.ComponentModel.DataAnnotations;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.ESM.Signatures
{
    /// <summary>
    /// Head part record. Conditions collect in file order, and each NAM0/NAM1 pair adds one entry
    /// to Parts.
    /// </summary>
    public class HDPT : TESForm
	{
        public ATXFLAG Atxflags { get; set; }
        public string Name { get; set; }
        public ulong Flags { get; set; }
        public int Type { get; set; }
        public uint Extraparts { get; set; }
        public List<PartsStruct> Parts { get; set; } = new List<PartsStruct>();
        public uint Textureset { get; set; }
        public uint Color { get; set; }
        public uint Validraces { get; set; }
        public List<CTDA.ConditionsStruct> Conditions { get; set; } = new List<CTDA.ConditionsStruct>();
        public MODL Modelgroup { get; set; } = new MODL();

        public HDPT() : base() {}

        public HDPT(string signature, System.IO.BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) {}

        public override void Load()
		{
			List<FieldData> sourceList = GetFields();
			// An indexed loop rather than foreach, because the CTDA case passes i by ref so the
			// condition parser can move the index past the fields it consumes.
			for (int i = 0; i < sourceList.Count; i++)
			{
				FieldData field = sourceList[i];

				switch (field.Signature)
				{
					case "EDID":
						EditorId = field.Reader.ReadNullTerminatedString();
						break;
					case "XALG":
						// The field length is passed to ReadULong, so the stored width of the
						// field decides how many bytes are read; DATA below reads the same way.
						Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length);
						break;
					case "FULL":
						Name = field.ReadDisplayString();
						break;
					case "DATA":
						Flags = field.Reader.ReadULong(field.Length);
						break;
					case "PNAM":
						Type = field.Reader.ReadInt32();
						break;
					case "HNAM":
						Extraparts = field.Reader.ReadUInt32();
						break;
					case "NAM0":
						// Each NAM0 opens a new part; the NAM1 after it names that part's file. A NAM1
						// before any NAM0 gets a part whose Parttype is zero.
						Parts.Add(new PartsStruct { Parttype = field.Reader.ReadInt32() });
						break;
					case "NAM1":
						// Guards the [^1] index below, since with no part yet a NAM1 would
						// otherwise index an empty list and throw.
						if (Parts.Count == 0) Parts.Add(new PartsStruct());
						Parts[^1].Filename = field.Reader.ReadNullTerminatedString();
						break;
					case "TNAM":
						Textureset = field.Reader.ReadUInt32();
						break;
					case "CNAM":
						Color = field.Reader.ReadUInt32();
						break;
					case "RNAM":
						Validraces = field.Reader.ReadUInt32();
						break;
					case "CTDA":
						if (CTDA.TryParseOneCondition(sourceList, ref i, out var CTDARecord1))
						{
							Conditions.Add(CTDARecord1);
						}
						break;
					default:
						// Every signature listed in MODL.Tags feeds the one Modelgroup, which is
						// given the signature to tell them apart.
						if (MODL.Tags.Contains(field.Signature))
						{
							Modelgroup.Load(field.Reader, field.Signature, this);
							break;
						}
				        Server76.Logic.Services.ServiceClasses.ESMImporter.ReportMissingField(field.Signature, Signature);
						// Reads past the unhandled payload so the reader is left at the end of
						// this field.
						field.Reader.ReadBytes(field.Length);
						break;
				}

				field.Check();
			}

		}

        public class PartsStruct
        {
            [Key]
            public uint FormID { get; set; }
            public int Parttype { get; set; }
            public string Filename { get; set; }
        }
	}
}
