/*
 * Reads a message record by switching on each field's signature and storing the value in the
 * matching property. DESC, FULL, NNAM and ITXT go through ReadDisplayString, EDID and SNAM through
 * ReadNullTerminatedString, and QNAM, DNAM and TNAM are read as 32-bit integers. ITXT, CTDA and
 * MBNR together build Menubuttons, with CTDA and MBNR always applying to the last button in the
 * list. Unrecognised fields are reported to ESMImporter and read past, and field.Check() runs
 * after every field.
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
        /// Each ITXT opens a new button; the CTDA and MBNR fields after it belong to that button.
        /// </summary>
        public List<MenubuttonStruct> Menubuttons { get; set; } = new List<MenubuttonStruct>();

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
            // The loop uses an index because the CTDA parser takes it by reference and may advance
            // it past the fields it consumes.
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
                        // For example, the fields ITXT "A", CTDA, ITXT "B" and MBNR give two
                        // buttons: "A" with one condition, and "B" with Noresponse set.
                        Menubuttons.Add(new MenubuttonStruct { Buttontext = field.ReadDisplayString() });
                        break;
                    case "CTDA":
                        // A CTDA or MBNR before any ITXT gets a button without text.
                        if (Menubuttons.Count == 0) Menubuttons.Add(new MenubuttonStruct());
                        // Menubuttons[^1] is the last button in the list. A failed parse leaves
                        // its conditions unchanged.
                        if (CTDA.TryParseOneCondition(listFields, ref iFieldIndex, out var ctdaCondition))
                            Menubuttons[^1].Conditions.Add(ctdaCondition);
                        break;
                    case "MBNR":
                        if (Menubuttons.Count == 0) Menubuttons.Add(new MenubuttonStruct());
                        // Noresponse is only ever set to true, so repeated MBNR fields have no
                        // further effect.
                        Menubuttons[^1].Noresponse = true;
                        break;
                    default:
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        // Reading the field's full length leaves the reader at the field's end
                        // before Check runs.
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
            /// <summary>
            /// Load never assigns FormID.
            /// </summary>
            [Key]
            public uint FormID { get; set; }

            public string Buttontext { get; set; }

            public List<CTDA.ConditionsStruct> Conditions { get; set; } = new List<CTDA.ConditionsStruct>();

            /// <summary>
            /// False unless an MBNR field follows this button's ITXT.
            /// </summary>
            public bool Noresponse { get; internal set; }
        }//MenubuttonStruct
    }//MESG
}//namespace
