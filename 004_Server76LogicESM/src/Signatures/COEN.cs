/*
 * Reads one record of this form type, mostly display text, storefront image paths and a keyword
 * list, from its subrecord fields. Load gets the fields from TESForm and handles each one in a
 * foreach, since no branch here needs to move through the list itself. Unknown signatures are
 * reported and their bytes consumed, and field.Check() runs after every field.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.ESM.Signatures;

public class COEN : TESForm
{
    public ATXFLAG Atxflags { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Created eagerly so KSIZ and KWDA can both load into it in whichever order they arrive. Each
    /// call passes the signature so the helper can tell the two apart.
    /// </summary>
    public KSIZ Keywordslist { get; set; } = new KSIZ();
    public uint Linkedobject { get; set; }
    public string Displayname { get; set; }
    public string Storefrontimagepath { get; set; }
    public string Storefrontpreviewimage { get; set; }
    public string Storefrontconfirmimage { get; set; }


    public COEN() { }

    public COEN(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

    public override void Load()
    {
        List<FieldData> fields = GetFields();
        foreach (FieldData field in fields)
        {
            switch (field.Signature)
            {
                case "EDID":
                    EditorId = field.Reader.ReadNullTerminatedString();
                    break;
                case "XALG":
                    // The field length is passed so the flag value is read at the width stored in
                    // the file.
                    Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length);
                    break;
                case "FULL":
                    Name = field.ReadDisplayString();
                    break;
                case "DESC":
                    Description = field.ReadDisplayString();
                    break;
                case "KSIZ":
                    Keywordslist.Load(field.Reader, field.Signature, this);
                    break;
                case "KWDA":
                    Keywordslist.Load(field.Reader, field.Signature, this);
                    break;
                case "CENT":
                    Linkedobject = field.Reader.ReadUInt32();
                    break;
                case "NNAM":
                    Displayname = field.ReadDisplayString();
                    break;
                case "ETIP":
                    // The three image paths are plain null-terminated strings. Name, description
                    // and display name go through ReadDisplayString instead.
                    Storefrontimagepath = field.Reader.ReadNullTerminatedString();
                    break;
                case "ETDI":
                    Storefrontpreviewimage = field.Reader.ReadNullTerminatedString();
                    break;
                case "ECIL":
                    Storefrontconfirmimage = field.Reader.ReadNullTerminatedString();
                    break;
                default:
                    ESMImporter.ReportMissingField(field.Signature, Signature);
                    field.Reader.ReadBytes(field.Length);
                    break;
            }
            field.Check();
        }
    }
}
