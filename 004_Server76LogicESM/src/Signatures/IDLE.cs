/*
 * Reads an idle animation record by switching on each subfield signature in file order and storing
 * the payload on the matching property. Conditions are gathered through the shared CTDA parser,
 * ANAM expands into a list of form IDs, and DATA is unpacked into a nested structure. Any other
 * signature is reported to the importer and its bytes are skipped.
 */
using System.ComponentModel.DataAnnotations;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.ESM.Signatures
{
    public class IDLE : TESForm
	{
        public ATXFLAG Atxflags { get; set; }
        public string Behaviorgraph { get; set; }
        public string Animationevent { get; set; }
        public List<CTDA.ConditionsStruct> Conditions { get; set; } = new List<CTDA.ConditionsStruct>();
        public List<uint> Relatedidleanimations { get; set; }
        public IdleDataStruct Data { get; set; }
        public string Animationfile { get; set; }
        public uint Photomodecategorykywd { get; set; }
        public string Name { get; set; }

        public IDLE() : base() {}

        public IDLE(string signature, System.IO.BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) {}

        public override void Load()
		{
			List<FieldData> sourceList = GetFields();
			// An indexed loop so that CTDA.TryParseOneCondition can advance i by ref over the
			// fields it consumes; a condition it rejects is simply not added.
			for (int i = 0; i < sourceList.Count; i++)
			{
				FieldData field = sourceList[i];

				switch (field.Signature)
				{
					case "EDID":
						EditorId = field.Reader.ReadNullTerminatedString();
						break;
					case "XALG":
						Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length);
						break;
					case "CTDA":
						if (CTDA.TryParseOneCondition(sourceList, ref i, out var CTDARecord1))
						{
							Conditions.Add(CTDARecord1);
						}
						break;
					case "DNAM":
						Behaviorgraph = field.Reader.ReadNullTerminatedString();
						break;
					case "ENAM":
						Animationevent = field.Reader.ReadNullTerminatedString();
						break;
					case "ANAM":
						// A fresh list for each ANAM means a second ANAM replaces the earlier
						// entries rather than extending them.
						Relatedidleanimations = new List<uint>();
						// The end offset is fixed before reading and each pass takes four bytes,
						// so a 12-byte ANAM yields three IDs.
						long anamEnd = field.Reader.BaseStream.Position + field.Length;
						while (field.Reader.BaseStream.Position < anamEnd)
						{
							Relatedidleanimations.Add(field.Reader.ReadUInt32());
						}
						break;
					case "DATA":
						// DATA is read as six bytes in this fixed order: two single bytes into
						// Always255, then flags, the animation group section and a 16-bit replay
						// delay.
						Data = new IdleDataStruct
						{
							Always255 = new Always255Struct(),
						};
						Data.Always255.Min = field.Reader.ReadByte();
						Data.Always255.Max = field.Reader.ReadByte();
						Data.Flags = field.Reader.ReadByte();
						Data.Animationgroupsection = field.Reader.ReadByte();
						Data.Replaydelay = field.Reader.ReadUInt16();

						break;
					case "GNAM":
						Animationfile = field.Reader.ReadNullTerminatedString();
						break;
					case "PNAM":
						Photomodecategorykywd = field.Reader.ReadUInt32();
						break;
					case "FULL":
						Name = field.ReadDisplayString();
						break;
					default:
				        Server76.Logic.Services.ServiceClasses.ESMImporter.ReportMissingField(field.Signature, Signature);
						// Skips the unhandled payload so the reader ends at this field's end
						// before field.Check().
						field.Reader.ReadBytes(field.Length);
						break;
				}

				field.Check();
			}
		}

        public class Always255Struct
        {
            [Key]
            public uint FormID { get; set; }
            public byte Min { get; set; }
            public byte Max { get; set; }
        }

        public class IdleDataStruct
        {
            [Key]
            public uint FormID { get; set; }
            public Always255Struct Always255 { get; set; }
            public byte Flags { get; set; }
            public byte Animationgroupsection { get; set; }
            public ushort Replaydelay { get; set; }
        }
    }
}
