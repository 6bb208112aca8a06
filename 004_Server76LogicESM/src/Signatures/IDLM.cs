/*
 * Loads an idle marker record, dispatching each subfield by signature onto its property. Keywords
 * and model data are delegated to their group objects, IDLA becomes a list of form IDs, and
 * unknown signatures are reported and skipped. A plain foreach is enough here because no case
 * needs to move the loop index.
 */
using System.ComponentModel.DataAnnotations;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.ESM.Signatures
{
    public class IDLM : TESForm
	{
        public ObjectboundsStruct Objectbounds { get; set; }
        public OPDSStruct Objectplacementdefaults { get; set; }
        public uint Defaultlayer { get; set; }
        public KSIZ Keywordslist { get; set; } = new KSIZ();
        public byte Flags { get; set; }
        public byte Animationcount { get; set; }
        public float Idletimersetting { get; set; }
        public List<uint> Animations { get; set; }
        public uint Animationflavorkeyword { get; set; }
        public MODL Modelgroup { get; set; } = new MODL();

        public IDLM() : base() {}

        public IDLM(string signature, System.IO.BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) {}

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
					case "KSIZ":
						// KSIZ and KWDA both go to the same keyword group, which is given the
						// signature so it can tell the two apart.
						Keywordslist.Load(field.Reader, field.Signature, this);
						break;
					case "KWDA":
						Keywordslist.Load(field.Reader, field.Signature, this);
						break;
					case "IDLF":
						Flags = field.Reader.ReadByte();
						break;
					case "IDLC":
						// Stored as read; it is not compared with the number of entries that IDLA
						// produces.
						Animationcount = field.Reader.ReadByte();
						break;
					case "IDLT":
						Idletimersetting = field.Reader.ReadSingle();
						break;
					case "IDLA":
						// Uses the same fixed-end loop as the other ID lists, so a 16-byte IDLA
						// gives four IDs, and a repeated IDLA replaces the list.
						Animations = new List<uint>();
						long idlaEnd = field.Reader.BaseStream.Position + field.Length;
						while (field.Reader.BaseStream.Position < idlaEnd)
						{
							Animations.Add(field.Reader.ReadUInt32());
						}
						break;
					case "QNAM":
						Animationflavorkeyword = field.Reader.ReadUInt32();
						break;
					default:
						if (MODL.Tags.Contains(field.Signature))
						{
							Modelgroup.Load(field.Reader, field.Signature, this);
							break;
						}
				        Server76.Logic.Services.ServiceClasses.ESMImporter.ReportMissingField(field.Signature, Signature);
						// Skipping the payload keeps the reader at the field's end before
						// field.Check() runs.
						field.Reader.ReadBytes(field.Length);
						break;
				}

				field.Check();
			}
		}
	}
}
