/*
 * Decodes a hazard form's subrecords in the order GetFields returns them, assigning each
 * recognised signature to a property. The DNAM block is parsed into HazdDataStruct with a nested
 * taper section. Model tags go to the shared Modelgroup, and every other signature is reported and
 * its bytes skipped. field.Check() runs after every field, whichever branch handled it.
 */
using System.ComponentModel.DataAnnotations;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.ESM.Signatures
{
    public class HAZD : TESForm
	{
        public ObjectboundsStruct Objectbounds { get; set; }
        public OPDSStruct Objectplacementdefaults { get; set; }
        public uint Defaultlayer { get; set; }
        public string Name { get; set; }
        public uint Imagespacemodifier { get; set; }
        public HazdDataStruct Data { get; set; }
        public MODL Modelgroup { get; set; } = new MODL();

        public HAZD() : base() {}

        public HAZD(string signature, System.IO.BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) {}

        public override void Load()
		{
			foreach (FieldData field in GetFields())
			{
				switch (field.Signature)
				{
					case "EDID":
						EditorId = field.Reader.ReadNullTerminatedString();
						break;
					case "OBND":
						Objectbounds = field.ReadObjectBounds();
						break;
					case "OPDS":
						Objectplacementdefaults = new OPDSStruct(field.Reader);
						break;
					case "DEFL":
						Defaultlayer = field.Reader.ReadUInt32();
						break;
					// FULL goes through ReadDisplayString rather than the plain null-terminated
					// read used for EDID.
					case "FULL":
						Name = field.ReadDisplayString();
						break;
					case "MNAM":
						Imagespacemodifier = field.Reader.ReadUInt32();
						break;
					// DNAM is read as one fixed sequence: a uint, four floats, five uints and
					// three floats, 52 bytes in all. Nothing here varies with FormVersion.
					case "DNAM":
						// The nested Tapereffectiveness initializer is evaluated where it appears,
						// so its three floats are the last twelve bytes, read after Sound.
						Data = new HazdDataStruct
						{
							Limit = field.Reader.ReadUInt32(),
							Radius = field.Reader.ReadSingle(),
							Lifetime = field.Reader.ReadSingle(),
							Imagespaceradius = field.Reader.ReadSingle(),
							Targetinterval = field.Reader.ReadSingle(),
							Flags = field.Reader.ReadUInt32(),
							Effect = field.Reader.ReadUInt32(),
							Light = field.Reader.ReadUInt32(),
							Impactdataset = field.Reader.ReadUInt32(),
							Sound = field.Reader.ReadUInt32(),
							Tapereffectiveness = new TapereffectivenessStruct
							{
								Fulleffectradius = field.Reader.ReadSingle(),
								Taperweight = field.Reader.ReadSingle(),
								Tapercurse = field.Reader.ReadSingle()
							}
						};
						break;
					default:
						if (MODL.Tags.Contains(field.Signature))
						{
							Modelgroup.Load(field.Reader, field.Signature, this);
							break;
						}
                        // Unknown signatures are reported against this form's signature and then
                        // read past by field.Length, so the following field is not misread.
                        Server76.Logic.Services.ServiceClasses.ESMImporter.ReportMissingField(field.Signature, Signature);
						field.Reader.ReadBytes(field.Length);
						break;
				}

                field.Check();
			}
		}

        /// <summary>
        /// Three floats that make up the trailing part of the DNAM block.
        /// </summary>
        public class TapereffectivenessStruct
        {
            [Key]
            public uint FormID { get; set; }
            public float Fulleffectradius { get; set; }
            public float Taperweight { get; set; }
            public float Tapercurse { get; set; }
        }

        /// <summary>
        /// Mirrors DNAM field by field in read order. FormID is marked as the key and is never set
        /// by Load.
        /// </summary>
        public class HazdDataStruct
        {
            [Key]
            public uint FormID { get; set; }
            public uint Limit { get; set; }
            public float Radius { get; set; }
            public float Lifetime { get; set; }
            public float Imagespaceradius { get; set; }
            public float Targetinterval { get; set; }
            public uint Flags { get; set; }
            public uint Effect { get; set; }
            public uint Light { get; set; }
            public uint Impactdataset { get; set; }
            public uint Sound { get; set; }
            public TapereffectivenessStruct Tapereffectiveness { get; set; }
        }
	}
}
