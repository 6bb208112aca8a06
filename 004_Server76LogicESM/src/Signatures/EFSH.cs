/*
 * Decodes one EFSH record from ESM binary data into typed properties. Load walks the fields
 * returned by the inherited GetFields and switches on each field's signature. It stores the
 * texture paths as strings and decodes DNAM into an EFSHDataStruct, using the inherited
 * FormVersion to choose which padding blocks to skip. Model-related tags go to the shared
 * Modelgroup, and any other tag is reported and skipped by its length. Check runs after every
 * field, whichever case handled it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures
{
    public class EFSH : ESMProcessor.TESForm 
    {
        public string Filltexture { get; set; }
        public string Particleshadertexture { get; set; }
        public string Holestexture { get; set; }
        public string Membranepalettetexture { get; set; }
        public string Particlepalettetexture { get; set; }
        public EFSHDataStruct Data { get; set; }
        /// <summary>
        /// Initialised up front so the default case can call Load on it without a null check; every
        /// MODL-tagged field in the record feeds this one instance.
        /// </summary>
        public MODL Modelgroup { get; set; } = new();

        /// <summary>
        /// Leaves Data null, because only a DNAM field creates it.
        /// </summary>
        public EFSH() { }

        /// <summary>
        /// Hands the signature, reader and offset to the base form, which supplies the fields and
        /// FormVersion that Load reads.
        /// </summary>
        public EFSH(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

        public override void Load()
        {
            var fields = GetFields();
            foreach (var currentField in fields) {
                switch (currentField.Signature) {
                    case "EDID":
                        // EditorId is declared on the base form, not here.
                        EditorId = currentField.Reader.ReadNullTerminatedString();
                        break;
                    case "ICON":
                        Filltexture = currentField.Reader.ReadNullTerminatedString();
                        break;
                    case "ICO2":
                        Particleshadertexture = currentField.Reader.ReadNullTerminatedString();
                        break;
                    case "NAM7":
                        Holestexture = currentField.Reader.ReadNullTerminatedString();
                        break;
                    case "NAM8":
                        Membranepalettetexture = currentField.Reader.ReadNullTerminatedString();
                        break;
                    case "NAM9":
                        Particlepalettetexture = currentField.Reader.ReadNullTerminatedString();
                        break;
                    case "DATA":
                        // DATA is not decoded, and nothing from it is stored on this record.
                        currentField.Reader.Skip();
                        break;
                    case "DNAM":
                        // Each DNAM builds a fresh struct, so a second DNAM in the same record
                        // replaces the first.
                        Data = new EFSHDataStruct();
                        // The reads must follow the byte layout exactly. Forms at version 107 or
                        // below carry extra blocks of 1, 152, 44, 40 and 2 bytes at fixed points,
                        // and these are read and discarded. For example, a version 105 form skips
                        // all five blocks and never reads Bonedepth. A version 107 form skips the
                        // blocks and also reads Bonedepth, because that read starts at 106. A
                        // version 108 form reads Bonedepth with no skips.
                        if (FormVersion <= 107)
                            currentField.Reader.ReadBytes(1);
                        Data.Membraneshadersourceblendmode = currentField.Reader.ReadInt32();
                        Data.Membraneshaderblendoperation = currentField.Reader.ReadInt32();
                        Data.Membraneshaderztestfunc = currentField.Reader.ReadInt32();
                        // The colour bytes are read in red, green, blue, alpha order. Object
                        // initialiser assignments run in textual order, so the property order here
                        // sets the byte order.
                        Data.Filltextureeffect = new ColorStruct { Red = currentField.Reader.ReadByte(), Green = currentField.Reader.ReadByte(), Blue = currentField.Reader.ReadByte(), Alpha = currentField.Reader.ReadByte() };
                        // These nine floats are consumed only to keep the reader aligned.
                        // Edgeeffectfalloff is never assigned by this loop, so it stays 0.
                        currentField.Reader.ReadSingle();
                        currentField.Reader.ReadSingle();
                        currentField.Reader.ReadSingle();
                        currentField.Reader.ReadSingle();
                        currentField.Reader.ReadSingle();
                        currentField.Reader.ReadSingle();
                        currentField.Reader.ReadSingle();
                        currentField.Reader.ReadSingle();
                        currentField.Reader.ReadSingle();
                        Data.Edgeeffectcolor = new ColorStruct { Red = currentField.Reader.ReadByte(), Green = currentField.Reader.ReadByte(), Blue = currentField.Reader.ReadByte(), Alpha = currentField.Reader.ReadByte() };
                        Data.Edgeeffectalphafadeintime = currentField.Reader.ReadSingle();
                        Data.Edgeeffectfullalphatime = currentField.Reader.ReadSingle();
                        Data.Edgeeffectalphafadeouttime = currentField.Reader.ReadSingle();
                        Data.Edgeeffectpersistentalpharatio = currentField.Reader.ReadSingle();
                        Data.Edgeeffectalphapulseamplitude = currentField.Reader.ReadSingle();
                        Data.Edgeeffectalphapulsefrequency = currentField.Reader.ReadSingle();
                        // This float is kept apart from the Filltextureeffect colour read earlier.
                        Data.FilltextureeffectFloat = currentField.Reader.ReadSingle();
                        Data.Edgeeffectfullalpharatio = currentField.Reader.ReadSingle();
                        Data.Membraneshaderdestblendmode = currentField.Reader.ReadInt32();
                        if (FormVersion <= 107)
                            currentField.Reader.ReadBytes(152);
                        Data.Holesanimationstarttime = currentField.Reader.ReadSingle();
                        Data.Holesanimationendtime = currentField.Reader.ReadSingle();
                        Data.Holesanimationstartvalue = currentField.Reader.ReadSingle();
                        Data.Holesanimationendvalue = currentField.Reader.ReadSingle();
                        if (FormVersion <= 107)
                            currentField.Reader.ReadBytes(44);
                        Data.Ambientsound = currentField.Reader.ReadUInt32();
                        Data.Colorkeytwo = new ColorStruct { Red = currentField.Reader.ReadByte(), Green = currentField.Reader.ReadByte(), Blue = currentField.Reader.ReadByte(), Alpha = currentField.Reader.ReadByte() };
                        Data.Colorkeythree = new ColorStruct { Red = currentField.Reader.ReadByte(), Green = currentField.Reader.ReadByte(), Blue = currentField.Reader.ReadByte(), Alpha = currentField.Reader.ReadByte() };
                        // The signed byte is cast to byte, so -1 is stored as 255. Forms below 106
                        // leave Bonedepth at 0.
                        if (FormVersion >= 106)
                            Data.Bonedepth = (byte)currentField.Reader.ReadSByte();
                        // The six floats arrive as three scales followed by three times. The
                        // initialiser order below matches that.
                        Data.Scaletime = new ScaletimeStruct {
                            Colorkeyonescale = currentField.Reader.ReadSingle(),
                            Colorkeytwoscale = currentField.Reader.ReadSingle(),
                            Colorkeythreescale = currentField.Reader.ReadSingle(),
                            Colorkeyonetime = currentField.Reader.ReadSingle(),
                            Colorkeytwotime = currentField.Reader.ReadSingle(),
                            Colorkeythreetime = currentField.Reader.ReadSingle()
                        };
                        if (FormVersion <= 107)
                            currentField.Reader.ReadBytes(40);
                        Data.Flags = currentField.Reader.ReadUInt32();
                        Data.Textureeffectscaleu = currentField.Reader.ReadSingle();
                        Data.Textureeffectscalev = currentField.Reader.ReadSingle();
                        if (FormVersion <= 107)
                            currentField.Reader.ReadBytes(2);
                        break;
                    default:
                        // Tags listed in MODL.Tags go to Modelgroup, which is also given this
                        // form. The break inside the if stops them from reaching the missing-field
                        // report.
                        if (MODL.Tags.Contains(currentField.Signature)) {
                            Modelgroup.Load(currentField.Reader, currentField.Signature, this);
                            break;
                        }
                        // An unrecognised tag is reported against this record's signature. Its
                        // whole payload is then read by Length, so the next field starts at the
                        // correct offset.
                        ESMImporter.ReportMissingField(currentField.Signature, Signature);
                        currentField.Reader.ReadBytes(currentField.Length);
                        break;
                }
                // Runs once per field after its case finishes, including for DATA and for unknown
                // tags.
                currentField.Check();
            }
        }
        /// <summary>
        /// Holds the colour-key scale and timing block from DNAM. FormID carries the
        /// DataAnnotations Key attribute, but Load never assigns it.
        /// </summary>
        public class ScaletimeStruct 
        {
            [Key] public uint FormID { get; set; }
            public float Colorkeyonescale { get; set; }
            public float Colorkeytwoscale { get; set; }
            public float Colorkeythreescale { get; set; }
            public float Colorkeyonetime { get; set; }
            public float Colorkeytwotime { get; set; }
            public float Colorkeythreetime { get; set; }
        }

        /// <summary>
        /// Holds the decoded DNAM values. Load sets only some of these properties, and FormID and
        /// Edgeeffectfalloff keep their defaults.
        /// </summary>
        public class EFSHDataStruct 
        {
            [Key] public uint FormID { get; set; }
            public int Membraneshadersourceblendmode { get; set; }
            public int Membraneshaderblendoperation { get; set; }
            public int Membraneshaderztestfunc { get; set; }
            public ColorStruct Filltextureeffect { get; set; }
            public float Edgeeffectfalloff { get; set; }
            public float Edgeeffectalphafadeintime { get; set; }
            public float Edgeeffectfullalphatime { get; set; }
            public float Edgeeffectalphafadeouttime { get; set; }
            public float Edgeeffectpersistentalpharatio { get; set; }
            public float Edgeeffectalphapulseamplitude { get; set; }
            public float Edgeeffectalphapulsefrequency { get; set; }
            public float Edgeeffectfullalpharatio { get; set; }
            public int Membraneshaderdestblendmode { get; set; }
            public float Holesanimationstarttime { get; set; }
            public float Holesanimationendtime { get; set; }
            public float Holesanimationstartvalue { get; set; }
            public float Holesanimationendvalue { get; set; }
            public uint Ambientsound { get; set; }
            public byte Bonedepth { get; set; }
            public ScaletimeStruct Scaletime { get; set; }
            public uint Flags { get; set; }
            public float Textureeffectscaleu { get; set; }
            public float Textureeffectscalev { get; set; }
            /// <summary>
            /// These four properties have internal setters, unlike the public setters above, so
            /// only code in this assembly can assign them.
            /// </summary>
            public ColorStruct Edgeeffectcolor { get; internal set; }
            public float FilltextureeffectFloat { get; internal set; }
            public ColorStruct Colorkeytwo { get; internal set; }
            public ColorStruct Colorkeythree { get; internal set; }
        }
    }
}
