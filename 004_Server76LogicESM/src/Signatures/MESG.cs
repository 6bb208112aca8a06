/*
 * Parses a message record into its texts, owner quest, flags, display time and one menu button.
 * The index-based loop lets CTDA.TryParseOneCondition move iFieldIndex by reference when a
 * condition spans more than one field. Display texts are read through field.ReadDisplayString,
 * while the editor id and the SWF name are read as null-terminated strings.
 */
using System.ComponentModel.DataAnnotations;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;

using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.ESM.Signatures
{
    /// <summary>
    /// Message - maybe...
    /// </summary>
    public class MESG : TESForm
    {
        public string Description { get; set; }

        public string Name { get; set; }

        public uint Ownerquest { get; set; }

        public uint Flags { get; set; }

        public uint Displaytime { get; set; }

        public string Swf { get; set; }

        public string Shorttitle { get; set; }

        /// <summary>
        /// A single button instance: each ITXT overwrites Buttontext and each CTDA adds to the same
        /// condition list, so several buttons in one record merge into this one object.
        /// </summary>
        public MenubuttonStruct Menubutton { get; set; } = new MenubuttonStruct();

        public MESG(){}

        public MESG(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
        {
        } //called from decompression

        /// <summary>
        /// Load the object, splits to records and sets the appropriate variables
        /// </summary>
        public override void Load()
        {
            List<FieldData> listFields = GetFields();
            for (int iFieldIndex = 0; iFieldIndex < listFields.Count; iFieldIndex++)
            {
                FieldData field = listFields[iFieldIndex];
                //here we go!
                switch (field.Signature)
                {
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "DESC":
                        Description = field.ReadDisplayString();
                        break;
                    case "FULL":
                        Name = field.ReadDisplayString();
                        break;
                    case "QNAM":
                        Ownerquest = field.Reader.ReadUInt32();
                        break;
                    case "DNAM":
                        Flags = field.Reader.ReadUInt32();
                        break;
                    case "TNAM":
                        Displaytime = field.Reader.ReadUInt32();
                        break;
                    case "SNAM":
                        Swf = field.Reader.ReadNullTerminatedString();
                        break;
                    case "NNAM":
                        Shorttitle = field.ReadDisplayString();
                        break;
                    case "ITXT":
                        Menubutton.Buttontext = field.ReadDisplayString();
                        break;
                    case "CTDA":
                        // The condition is attached to the single menu button whatever its
                        // position among the fields.
                        if (CTDA.TryParseOneCondition(listFields, ref iFieldIndex, out var ctdaCondition))
                            Menubutton.Conditions.Add(ctdaCondition);
                        break;
                    case "MBNR":
                        // The field's presence alone sets the flag; no bytes are read from it.
                        Menubutton.Noresponse = true;
                        break;
                    default:
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                }//switch

                field.Check();
            }//for fields
        }//Load

        /// <summary>
        /// Menu Buttons
        /// </summary>
        public class MenubuttonStruct
        {
            [Key]
            public uint FormID { get; set; }

            public string Buttontext { get; set; }

            public List<CTDA.ConditionsStruct> Conditions { get; set; } = new List<CTDA.ConditionsStruct>();

            /// <summary>
            /// Stays false unless an MBNR field appears.
            /// </summary>
            public bool Noresponse { get; internal set; }
        }//MenubuttonStruct
    }//MESG
}//namespace
