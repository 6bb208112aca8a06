/*
 * Reads a grass form's subrecords into typed properties, one field at a time from GetFields. Load
 * switches on each field's signature. The editor ID, bounds, placement defaults and the DNAM block
 * are decoded directly, model tags go to the shared Modelgroup, and any other signature is
 * reported and skipped. The length of DNAM depends on FormVersion.
 */
using System.ComponentModel.DataAnnotations;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.ESM.Signatures
{
    public class GRAS : TESForm
	{
        public GrasDataStruct Data { get; set; }
        public OPDSStruct Objectplacementdefaults { get; set; }
        public ObjectboundsStruct Objectbounds { get; private set; }
        public MODL Modelgroup { get; set; } = new MODL();

        public GRAS() : base() {}

        public GRAS(string signature, System.IO.BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) {}

        public override void Load()
		{
			foreach (FieldData field in GetFields())
			{
				switch (field.Signature)
				{
                    case "PHST":
						field.Reader.Skip();
						break;
                    case "EDID":
						EditorId = field.Reader.ReadNullTerminatedString();
						break;
                    case "DNAM":
						// Object initializer members are evaluated in written order, so the five
						// floats are read in exactly this sequence, 20 bytes in all.
						Data = new GrasDataStruct
						{
							Unknown = field.Reader.ReadSingle(),
							Unknown1 = field.Reader.ReadSingle(),
							Heightrange = field.Reader.ReadSingle(),
							Colorrange = field.Reader.ReadSingle(),
							Waveperiod = field.Reader.ReadSingle()
						};
						// Four bytes between the floats and the byte fields are consumed and not
						// kept.
						field.Reader.ReadBytes(4);
						Data.Density = field.Reader.ReadByte();
						Data.Minslope = field.Reader.ReadByte();
						Data.Maxslope = field.Reader.ReadByte();
						Data.Flags = field.Reader.ReadByte();
						// The tail depends on the version. Below 137, DNAM ends after the flags
						// byte (28 bytes). From 137 to 174 one float is added and discarded (32
						// bytes). From 175 up, Positionrange follows it (36 bytes).
						if (FormVersion >= 137)
						{
							field.Reader.ReadSingle();
						}
						if (FormVersion >= 175)
						{
							Data.Positionrange = field.Reader.ReadSingle();
						}
						break;
                    case "OBND":
						Objectbounds = field.ReadObjectBounds();
						break;
                    case "OPDS":
						Objectplacementdefaults = new OPDSStruct(field.Reader);
						break;
					default:
						if (MODL.Tags.Contains(field.Signature))
						{
							Modelgroup.Load(field.Reader, field.Signature, this);
							break;
						}
				        // Unhandled signatures are reported, then their bytes are read past so the
				        // next field starts at the right position.
				        Server76.Logic.Services.ServiceClasses.ESMImporter.ReportMissingField(field.Signature, Signature);
						field.Reader.ReadBytes(field.Length);
						break;
				}

                field.Check();
			}
		}

        public class GrasDataStruct
        {
            [Key]
            public uint FormID { get; set; }
            public float Unknown { get; set; }
            public float Unknown1 { get; set; }
            public float Heightrange { get; set; }
            public float Colorrange { get; set; }
            public float Waveperiod { get; set; }
            public byte Density { get; set; }
            public byte Minslope { get; set; }
            public byte Maxslope { get; set; }
            public byte Flags { get; set; }
            public float Positionrange { get; set; }
        }
	}
}
