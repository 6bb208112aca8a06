/*
 * Fills a TXST form from its subrecords in file order. Each TX00 to TX10 subrecord is a
 * null-terminated path placed in its own slot of Texturesrgba, and DODT is unpacked into
 * Decaldata. EDID, OBND, OPDS, FLTR, DNAM and MNAM each go to a single property. Any other
 * signature is reported to ESMImporter and its payload read past, and field.Check runs after every
 * subrecord.
 */
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System;
using Server76.Common;

namespace Server76.Logic.ESM.Signatures
{
    public class TXST : TESForm
    {
        public ObjectboundsStruct Objectbounds { get; set; }
        public OPDSStruct Objectplacementdefaults { get; set; }
        /// <summary>
        /// Created up front so the TXnn cases can assign slots directly; a slot with no matching
        /// subrecord stays null.
        /// </summary>
        public TexturesrgbaStruct Texturesrgba { get; set; } = new TexturesrgbaStruct();
        public string Fltr { get; set; }
        public TxstDecaldataStruct Decaldata { get; set; }
        public ulong Flags { get; set; }
        public string Mnam { get; set; }

        public TXST() { }
        public TXST(string signature, System.IO.BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

        public override void Load()
        {
            foreach (var field in GetFields())
            {
                switch (field.Signature)
                {
                    case "EDID": EditorId = field.Reader.ReadNullTerminatedString(); break;
                    case "OBND": Objectbounds = field.ReadObjectBounds(); break;
                    case "OPDS": Objectplacementdefaults = new OPDSStruct(field.Reader); break;
                    case "FLTR": Fltr = field.Reader.ReadNullTerminatedString(); break;
                    // Dispatch is by signature string, so the case order (TX02 listed after TX05)
                    // has no effect on which slot gets filled.
                    case "TX00": Texturesrgba.Diffuse = field.Reader.ReadNullTerminatedString(); break;
                    case "TX01": Texturesrgba.Normalgloss = field.Reader.ReadNullTerminatedString(); break;
                    case "TX03": Texturesrgba.Height = field.Reader.ReadNullTerminatedString(); break;
                    case "TX04": Texturesrgba.Environment = field.Reader.ReadNullTerminatedString(); break;
                    case "TX05": Texturesrgba.Wrinkles = field.Reader.ReadNullTerminatedString(); break;
                    case "TX02": Texturesrgba.Glow = field.Reader.ReadNullTerminatedString(); break;
                    case "TX06": Texturesrgba.Multilayer = field.Reader.ReadNullTerminatedString(); break;
                    case "TX07": Texturesrgba.Smoothspec = field.Reader.ReadNullTerminatedString(); break;
                    case "TX08": Texturesrgba.Specular = field.Reader.ReadNullTerminatedString(); break;
                    case "TX09": Texturesrgba.Lighting = field.Reader.ReadNullTerminatedString(); break;
                    case "TX10": Texturesrgba.Flow = field.Reader.ReadNullTerminatedString(); break;
                    // DODT is 28 bytes: six floats, a flags byte, one padding byte, the
                    // parallax-pass byte and a final padding byte. Each ReadBytes(1) discards one
                    // byte so that the next value is read from the right offset.
                    case "DODT":
                        {
                            Decaldata = new TxstDecaldataStruct
                            {
                                Minwidth = field.Reader.ReadSingle(),
                                Maxwidth = field.Reader.ReadSingle(),
                                Minheight = field.Reader.ReadSingle(),
                                Maxheight = field.Reader.ReadSingle(),
                                Depth = field.Reader.ReadSingle(),
                                Parallaxscale = field.Reader.ReadSingle(),
                                Flags = field.Reader.ReadByte()
                            };
                            field.Reader.ReadBytes(1);
                            // Assigned after the object initializer because a padding byte sits
                            // between Flags and this value.
                            Decaldata.Parallaxpasses = field.Reader.ReadByte();
                            field.Reader.ReadBytes(1);
                            break;
                        }
                    // The read width follows field.Length, and the result is stored as a ulong.
                    case "DNAM": Flags = field.Reader.ReadULong(field.Length); break;
                    case "MNAM": Mnam = field.Reader.ReadNullTerminatedString(); break;
                    default:
                        {
                            ESMImporter.ReportMissingField(field.Signature, Signature);
                            field.Reader.ReadBytes(field.Length);
                            break;
                        }
                }

                field.Check();
            }
        }

        /// <summary>
        /// One path per texture slot; FormID is a key that Load does not set.
        /// </summary>
        public class TexturesrgbaStruct
        {
            [System.ComponentModel.DataAnnotations.Key]
            public uint FormID { get; set; }
            public string Diffuse { get; set; }
            public string Normalgloss { get; set; }
            public string Height { get; set; }
            public string Environment { get; set; }
            public string Wrinkles { get; set; }
            public string Glow { get; set; }
            public string Multilayer { get; set; }
            public string Smoothspec { get; set; }
            public string Specular { get; set; }
            public string Lighting { get; set; }
            public string Flow { get; set; }
        }

        public class DecaldataStruct
        {
            [System.ComponentModel.DataAnnotations.Key]
            public uint FormID { get; set; }
            public float Minwidth { get; set; }
            public float Maxwidth { get; set; }
            public float Minheight { get; set; }
            public float Maxheight { get; set; }
            public float Depth { get; set; }
            public float Shininess { get; set; }
            public float Parallaxscale { get; set; }
            public byte Parallaxpasses { get; set; }
            public byte Flags { get; set; }
            public ushort Alphathreshold { get; set; }
            public ColorStruct Color { get; set; }
        }

        /// <summary>
        /// The layout decoded from DODT; the padding bytes are not kept.
        /// </summary>
        public class TxstDecaldataStruct
        {
            [System.ComponentModel.DataAnnotations.Key]
            public uint FormID { get; set; }
            public float Minwidth { get; set; }
            public float Maxwidth { get; set; }
            public float Minheight { get; set; }
            public float Maxheight { get; set; }
            public float Depth { get; set; }
            public float Parallaxscale { get; set; }
            public byte Flags { get; set; }
            public byte Parallaxpasses { get; set; }
        }
    }
}
