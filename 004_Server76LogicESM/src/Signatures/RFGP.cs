/*
 * Reads a reference-group record: its editor id, an NNAM name string and three 4-byte ids taken
 * from RNAM, PNAM and LNAM. Each field overwrites its property, so a repeated signature keeps only
 * its last value. Any other signature is reported and its bytes skipped.
 */
using System.IO;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.Services.ServiceClasses;


namespace Server76.Logic.ESM.Signatures;

public class RFGP : ESMProcessor.TESForm
{
	public string Name { get; set; }

	public uint Reference { get; set; }

	public uint Packinname { get; set; }

	public uint Connectedreference { get; set; }

	public RFGP()
	{
	}

	public RFGP(string signature, BinaryReader reader, long baseOffset)
		: base(signature, reader, baseOffset)
	{
	}

	public override void Load()
	{
        foreach (ESMProcessor.FieldData field in GetFields())
        {
            switch (field.Signature)
            {
                //sig:'EDID' group:'' size:0 flags:'IS_REQUIRED' value:''
                case "EDID":
                    {
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    }
                //sig:'NNAM' group:'' size:0 flags:'IS_REQUIRED' value:''
                case "NNAM":
                    {
                        // Read up to its terminating null. Name stays null when the record has no
                        // NNAM.
                        Name = field.Reader.ReadNullTerminatedString();
                        break;
                    }
                //sig:'RNAM' group:'' size:4 flags:'' value:''
                case "RNAM":
                    {
                        // RNAM, PNAM and LNAM each hold one 4-byte id. An absent one leaves its
                        // property at 0.
                        Reference = field.Reader.ReadUInt32();
                        break;
                    }
                //sig:'PNAM' group:'' size:4 flags:'' value:''
                case "PNAM":
                    {
                        Packinname = field.Reader.ReadUInt32();
                        break;
                    }
                //sig:'LNAM' group:'' size:4 flags:'' value:''
                case "LNAM":
                    {
                        Connectedreference = field.Reader.ReadUInt32();
                        break;
                    }

                default:
                    // Reported, then its full length is read so the reader ends at the field's
                    // end.
                    ESMImporter.ReportMissingField(field.Signature, Signature);
                    field.Reader.ReadBytes(field.Length);
                    break;
            }
            field.Check();
        }
    }
}
