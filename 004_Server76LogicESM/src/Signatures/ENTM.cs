/*
 * Loads a form made of display strings, storefront image paths, season tags, keywords and a
 * loadout reference from its subrecord fields. Each field is matched by signature and read into
 * one property. Repeated FTAG fields accumulate in Seasontags, while other repeated fields
 * overwrite the earlier value. Keyword fields go to the shared Keywordslist, and unknown
 * signatures are reported and skipped.
 */
using System.Collections.Generic;
using System.IO;
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.ESM.Signatures
{
    public class ENTM : ESMProcessor.TESForm 
    {
        public ATXFLAG Atxflags { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Swfimage { get; set; }
        /// <summary>
        /// Starts empty so the first FTAG can be appended without a null check.
        /// </summary>
        public List<string> Seasontags { get; set; } = new();
        public string Displayname { get; set; }
        public KSIZ Keywordslist { get; set; } = new();
        public bool Hasswfimage { get; set; }
        public string Storefrontimagepath { get; set; }
        public string Storefrontpreviewimage { get; set; }
        public uint Entitlementloadoutreference { get; set; }
        public string Storefrontconfirmimage { get; set; }

        public ENTM() { }

        public ENTM(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

        public override void Load()
        {
            var fields = GetFields();
            foreach (var currentField in fields) {
                switch (currentField.Signature) {
                    case "EDID":
                        EditorId = currentField.Reader.ReadNullTerminatedString();
                        break;
                    case "XALG":
                        Atxflags = (ATXFLAG)currentField.Reader.ReadULong(currentField.Length);
                        break;
                    case "FTAG":
                        // Each FTAG adds one tag, so two FTAG fields give a two-element list in
                        // file order.
                        Seasontags.Add(currentField.Reader.ReadNullTerminatedString());
                        break;
                    case "FULL":
                        // FULL, DESC and NNAM go through ReadDisplayString instead of reading a
                        // raw null-terminated string.
                        Name = currentField.ReadDisplayString();
                        break;
                    case "DESC":
                        Description = currentField.ReadDisplayString();
                        break;
                    case "KSIZ":
                        Keywordslist.Load(currentField.Reader, currentField.Signature, this);
                        break;
                    case "KWDA":
                        Keywordslist.Load(currentField.Reader, currentField.Signature, this);
                        break;
                    case "SWFI":
                        Swfimage = currentField.Reader.ReadNullTerminatedString();
                        break;
                    case "NNAM":
                        Displayname = currentField.ReadDisplayString();
                        break;
                    // BEVA is a marker: its presence sets Hasswfimage, and nothing is read from
                    // its payload.
                    case "BEVA":
                        Hasswfimage = true;
                        break;
                    case "ETIP":
                        Storefrontimagepath = currentField.Reader.ReadNullTerminatedString();
                        break;
                    case "ETDI":
                        Storefrontpreviewimage = currentField.Reader.ReadNullTerminatedString();
                        break;
                    case "ETLG":
                        // ETLG holds a 32-bit reference value, stored as read.
                        Entitlementloadoutreference = currentField.Reader.ReadUInt32();
                        break;
                    case "ECIL":
                        Storefrontconfirmimage = currentField.Reader.ReadNullTerminatedString();
                        break;
                    default:
                        // Unknown signatures are reported and their Length bytes consumed, so the
                        // next field is read from the right position.
                        ESMImporter.ReportMissingField(currentField.Signature, Signature);
                        currentField.Reader.ReadBytes(currentField.Length);
                        break;
                }
                currentField.Check();
            }
        }
    }
}
