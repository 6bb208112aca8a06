/*
 * Decodes a weather record. Load iterates the subrecords from GetFields and dispatches on each
 * signature. It fills texture paths for up to 29 cloud layers, routes keyword data to
 * Keywordslist, reads cloud speeds and alphas, a packed DATA block, sound entries and spell
 * triggers, and reads several other subrecords only to discard them. The DATA and UNAM layouts
 * grow with FormVersion, so those reads branch on the form's version. Model tags go to Modelgroup,
 * unknown tags are reported to ESMImporter and skipped, and the nested classes at the end hold the
 * decoded groups.
 */
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;

namespace Server76.Logic.ESM.Signatures
{

    public class WTHR : TESForm
    {
        public WTHR() { }
        public WTHR(string signature, BinaryReader reader, long baseOffset)
        : base(signature, reader, baseOffset)
        { }

        /// <summary>
        /// Layers 0 to 28 come from tags whose first character is '0' plus the layer number in
        /// ASCII. After '9' the tags therefore continue with ':' through '@' and then 'A' through
        /// 'L'.
        /// </summary>
        public string Cloudtexturelayer0 { get; set; }
        public string Cloudtexturelayer1 { get; set; }
        public string Cloudtexturelayer2 { get; set; }
        public string Cloudtexturelayer3 { get; set; }
        public string Cloudtexturelayer4 { get; set; }
        public string Cloudtexturelayer5 { get; set; }
        public string Cloudtexturelayer6 { get; set; }
        public string Cloudtexturelayer7 { get; set; }
        public string Cloudtexturelayer8 { get; set; }
        public string Cloudtexturelayer9 { get; set; }
        public string Cloudtexturelayer10 { get; set; }
        public string Cloudtexturelayer11 { get; set; }
        public string Cloudtexturelayer12 { get; set; }
        public string Cloudtexturelayer13 { get; set; }
        public string Cloudtexturelayer14 { get; set; }
        public string Cloudtexturelayer15 { get; set; }
        public string Cloudtexturelayer16 { get; set; }
        public string Cloudtexturelayer17 { get; set; }
        public string Cloudtexturelayer18 { get; set; }
        public string Cloudtexturelayer19 { get; set; }
        public string Cloudtexturelayer20 { get; set; }
        public string Cloudtexturelayer21 { get; set; }
        public string Cloudtexturelayer22 { get; set; }
        public string Cloudtexturelayer23 { get; set; }
        public string Cloudtexturelayer24 { get; set; }
        public string Cloudtexturelayer25 { get; set; }
        public string Cloudtexturelayer26 { get; set; }
        public string Cloudtexturelayer27 { get; set; }
        public string Cloudtexturelayer28 { get; set; }
        /// <summary>
        /// Filled by both KSIZ and KWDA; the signature is passed along so the helper can tell the
        /// two apart.
        /// </summary>
        public KSIZ Keywordslist { get; set; } = new KSIZ();
        public uint Precipitationtype { get; set; }
        public uint Visualeffect { get; set; }
        /// <summary>
        /// Null until an RNAM is seen, then one entry per payload byte.
        /// </summary>
        public List<byte> Cloudyspeed { get; set; }
        public List<byte> Cloudxspeed { get; set; }
        public CloudalphasStruct Cloudalphas { get; set; }
        public WthrDataStruct Data { get; set; }
        /// <summary>
        /// Bit mask from NAM1 in which bit n marks layer n; for example, a value of 5 marks layers
        /// 0 and 2.
        /// </summary>
        public ulong Disabledcloudlayers { get; set; }
        /// <summary>
        /// Appended once per SNAM, so repeated SNAM subrecords accumulate in record order.
        /// </summary>
        public List<WthrSoundsStruct> Sounds { get; set; } = new List<WthrSoundsStruct>();
        public uint Skystatics { get; set; }
        public GodraysStruct Godrays { get; set; }
        public GodraysStruct Godraystwo { get; set; }
        public uint Sunglarelensflare { get; set; }
        /// <summary>
        /// Stays null when there is no UNAM; the activate threshold stays 0 for forms older than
        /// version 130.
        /// </summary>
        public MagicStruct Magic { get; set; }
        public float Volatilitymult { get; set; }
        public float Visiblitymult { get; set; }

        /// <summary>
        /// Created up front because model subrecords are fed into it one at a time from the default
        /// branch.
        /// </summary>
        public MODL Modelgroup { get; set; } = new MODL();

        public override void Load()
        {
            foreach (var field in GetFields())
            {
                // Each case leaves the reader past its payload before field.Check() runs below, so
                // cases with nothing to decode still read field.Length bytes.
                switch (field.Signature) {
                    case "EDID": EditorId = field.Reader.ReadNullTerminatedString(); break;
                    case "KSIZ": //Keyword array size
                        // Both keyword subrecords go to the same KSIZ instance along with the
                        // current signature and this form.
                        Keywordslist.Load(field.Reader, field.Signature, this);
                        break;
                    case "KWDA": //Keyword array
                        Keywordslist.Load(field.Reader, field.Signature, this);
                        break;
                    // Each cloud-layer tag holds a null-terminated path; a repeat of the same tag
                    // overwrites the stored string.
                    case "00TX": Cloudtexturelayer0 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "10TX": Cloudtexturelayer1 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "20TX": Cloudtexturelayer2 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "30TX": Cloudtexturelayer3 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "40TX": Cloudtexturelayer4 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "50TX": Cloudtexturelayer5 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "60TX": Cloudtexturelayer6 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "70TX": Cloudtexturelayer7 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "80TX": Cloudtexturelayer8 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "90TX": Cloudtexturelayer9 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    // Layer 10's tag starts with ':' because ':' is ASCII 0x3A, which is '0'
                    // (0x30) plus 10; the same rule gives 'L' (0x4C) for layer 28.
                    case ":0TX": Cloudtexturelayer10 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case ";0TX": Cloudtexturelayer11 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "<0TX": Cloudtexturelayer12 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "=0TX": Cloudtexturelayer13 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case ">0TX": Cloudtexturelayer14 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "?0TX": Cloudtexturelayer15 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "@0TX": Cloudtexturelayer16 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "A0TX": Cloudtexturelayer17 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "B0TX": Cloudtexturelayer18 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "C0TX": Cloudtexturelayer19 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "D0TX": Cloudtexturelayer20 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "E0TX": Cloudtexturelayer21 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "F0TX": Cloudtexturelayer22 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "G0TX": Cloudtexturelayer23 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "H0TX": Cloudtexturelayer24 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "I0TX": Cloudtexturelayer25 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "J0TX": Cloudtexturelayer26 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "K0TX": Cloudtexturelayer27 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "L0TX": Cloudtexturelayer28 = field.Reader.ReadNullTerminatedString(); break; // Mask/texture
                    case "LNAM": // These values, when combined with PNAM values for the weather, form the actual color values of the sky.
                    case "NAM4":
                    case "XNAM":
                        // LNAM, NAM4 and XNAM are handed to TypeHelpers.Skip without being
                        // decoded.
                        TypeHelpers.Skip(field.Reader);
                        break;
                    // MNAM and NNAM each hold a single UInt32 reference.
                    case "MNAM": Precipitationtype = field.Reader.ReadUInt32(); break;
                    case "NNAM": Visualeffect = field.Reader.ReadUInt32(); break; // Visual Effect when FormType is 0x02, 0x00, 0x01
                    case "RNAM": // Cloud speed - list of 32 unsigned char
                        Cloudyspeed = new List<byte>();
                        // The stop position is fixed before the loop as start plus field length,
                        // and one byte is read per pass, so a 32-byte RNAM yields 32 entries. A
                        // later RNAM replaces the list.
                        for (var i = field.Reader.BaseStream.Position + field.Length; field.Reader.BaseStream.Position < i;)
                        {
                            var shot = field.Reader.ReadByte();
                            Cloudyspeed.Add(shot);
                        }
                        break;
                    case "QNAM": // Cloud speed
                        // Same byte-per-entry read as RNAM, into a fresh list for every QNAM.
                        Cloudxspeed = new List<byte>();
                        for (var i = field.Reader.BaseStream.Position + field.Length; field.Reader.BaseStream.Position < i;)
                        {
                            var shot = field.Reader.ReadByte();
                            Cloudxspeed.Add(shot);
                        }
                        break;
                    case "PNAM": // 32x a color, probably the sky dome layer colors for Sunrise,days,sunset,night
                        // The colour payload is read but not decoded, which leaves the reader
                        // positioned after the field.
                        field.Reader.ReadBytes(field.Length);
                        break;
                    case "JNAM": // Cloud alphas
                        // Eight floats, 32 bytes, assigned in initializer order, which matches the
                        // stream order.
                        Cloudalphas = new CloudalphasStruct()
                        {
                            Sunrise = field.Reader.ReadSingle(),
                            Day = field.Reader.ReadSingle(),
                            Sunset = field.Reader.ReadSingle(),
                            Night = field.Reader.ReadSingle(),
                            Earlysunrise = field.Reader.ReadSingle(),
                            Latesunrise = field.Reader.ReadSingle(),
                            Earlysunset = field.Reader.ReadSingle(),
                            Latesunset = field.Reader.ReadSingle()
                        };
                        break;
                    case "NAM0": field.Reader.ReadBytes(field.Length); break; // Colors  Sets of colors and values that sets what colors are used at different times of day. Never iterated past 4 times. (Sunrise,days,sunset,night. If present, it overrides the existing color types like in PNAM (Weather Colors).)
                    case "FNAM": // Float value, it seems to have something to do with the sky brightness. Often 1.0, 1.5, 2.0, sometimes even 4.0.
                        // The float is read as raw bytes and not stored.
                        field.Reader.ReadBytes(field.Length);
                        break;
                    case "DATA": // Weather data:
                        // The layout runs: wind speed, two skipped bytes, nine single-byte values
                        // up to Flags, a three-byte RGB lightning colour, then four bytes for
                        // visual-effect timing and wind direction. That is 19 bytes in all.
                        Data = new WthrDataStruct();
                        Data.Windspeed = field.Reader.ReadByte();
                        field.Reader.ReadBytes(2); // Unknown
                        Data.Transdelta = field.Reader.ReadByte();
                        Data.Sunglare = field.Reader.ReadByte();
                        Data.Sundamge = field.Reader.ReadByte();
                        Data.Precipitationbeginfadein = field.Reader.ReadByte();
                        Data.Precipitationendfadeout = field.Reader.ReadByte();
                        Data.Thunderbeginfadein = field.Reader.ReadByte();
                        Data.Thunderendfadeout = field.Reader.ReadByte();
                        Data.Thunderfrequency = field.Reader.ReadByte();
                        Data.Flags = field.Reader.ReadByte();
                        // Three bytes read in red, green, blue order.
                        Data.Lightningcolor = new ColorStruct()
                        {
                            Red = field.Reader.ReadByte(),
                            Green = field.Reader.ReadByte(),
                            Blue = field.Reader.ReadByte()
                        };
                        Data.Visuealeffectbegin = field.Reader.ReadByte();
                        Data.Visualeffectend = field.Reader.ReadByte();
                        Data.Winddirection = field.Reader.ReadByte();
                        Data.Winddirectionrange = field.Reader.ReadByte();
                        // Forms at version 119 or later carry one extra byte, making DATA 20
                        // bytes; older forms leave Windturbulance at 0.
                        if (FormVersion >= 119)
                        {
                            Data.Windturbulance = field.Reader.ReadByte();
                        }
                        break;
                    case "NAM1": // Determines what layers are disabled for this weather. The displayed value is a bit mask where the first entry = 1, second = 2, 4, 8, etc.
                        Disabledcloudlayers = field.Reader.ReadULong(field.Length);
                        break;
                    case "SNAM":
                        // Each SNAM is eight bytes: a UInt32 sound reference followed by an Int32
                        // type.
                        Sounds.Add(new WthrSoundsStruct
                        {
                            Sound = field.Reader.ReadUInt32(),
                            Type = field.Reader.ReadInt32()
                        });
                        break;
                    case "TNAM": //Seems to be a static skybox, maybe for interiors or unknowm only
                        // A single UInt32 reference.
                        Skystatics = field.Reader.ReadUInt32();
                        break;
                    case "IMSP":
                        // IMSP, WGDR, HNAM and DALC are all consumed as raw bytes without being
                        // decoded.
                        field.Reader.ReadBytes(field.Length);
                        break;
                    case "GNAM": // Sun glare lens flare
                        Sunglarelensflare = field.Reader.ReadUInt32();
                        break;
                    case "WGDR":    // Godrays
                        field.Reader.ReadBytes(field.Length);
                        break;
                    case "UNAM": // Lightning strike and weather activate spells
                        // The first 12 bytes are always read: a spell, a float threshold and a
                        // second spell.
                        Magic = new MagicStruct()
                        {
                            Onlightningstrikespell = field.Reader.ReadUInt32(),
                            Onlightningstrikethreshold = field.Reader.ReadSingle(),
                            Onweatheractivatespell = field.Reader.ReadUInt32()
                        };
                        // At version 130 and later the three blocks below add 12 more bytes, 24 in
                        // total: a float threshold, then two four-byte values read and dropped.
                        // Below 130 only the first 12 bytes are read.
                        if (FormVersion >= 130)
                        {
                            Magic.Onweatheractivatethreshold = field.Reader.ReadSingle();
                        }

                        if (FormVersion >= 130)
                        {
                            field.Reader.ReadBytes(4); // Unknown
                        }

                        if (FormVersion >= 130)
                        {
                            field.Reader.ReadBytes(4); // Unknown
                        }

                        break;
                    case "VNAM": // Something to do with volatility of the weather. Wiki lists it as a float but it may also be two unknown integers (for day / night combined).
                        Volatilitymult = field.Reader.ReadSingle();
                        break;

                    // Read as a single float.
                    case "WNAM": Visiblitymult = field.Reader.ReadSingle(); break;
                    case "HNAM":
                        field.Reader.ReadBytes(field.Length);
                        break;
                    case "DALC":
                        field.Reader.ReadBytes(field.Length);
                        break;

                    default:
                        // Model-group tags go to Modelgroup along with this form, so the model
                        // data collects across several subrecords.
                        if (SubSignatures.MODL.Tags.Contains(field.Signature)) {
                            Modelgroup.Load(field.Reader, field.Signature, this);
                        }
                        else {
                            // Unmatched tags are reported with both the field and record
                            // signatures, then their whole payload is consumed so the next field
                            // starts where expected.
                            ESMImporter.ReportMissingField(field.Signature, Signature);
                            field.Reader.ReadBytes(field.Length);
                        }
                        break;
                }
                // Runs after every branch, once the branch has read its payload.
                field.Check();
            }
        }
        /// <summary>
        /// Eight per-time-of-day values with internal setters, so only code in this assembly can
        /// assign them.
        /// </summary>
        public class GodraysStruct
        {
            /// <summary>
            /// KeyAttribute from DataAnnotations marks FormID as the identifying property; each
            /// nested class below follows the same pattern.
            /// </summary>
            [Key]
            public uint FormID { get; set; }

            public uint Sunrise { get; internal set; }
            public uint Day { get; internal set; }
            public uint Sunset { get; internal set; }
            public uint Night { get; internal set; }
            public uint Earlysunrise { get; internal set; }
            public uint Latesunrise { get; internal set; }
            public uint Earlysunset { get; internal set; }
            public uint Latesunset { get; internal set; }
        }

        /// <summary>
        /// Filled from JNAM; the property order matches the read order in Load.
        /// </summary>
        public class CloudalphasStruct
        {
            [Key]
            public uint FormID { get; set; }

            public float Sunrise { get; set; }
            public float Day { get; set; }
            public float Sunset { get; set; }
            public float Night { get; set; }
            public float Earlysunrise { get; set; }
            public float Latesunrise { get; set; }
            public float Earlysunset { get; set; }
            public float Latesunset { get; set; }
        }

        /// <summary>
        /// Filled from DATA; Windturbulance is read only for FormVersion 119 and later.
        /// </summary>
        public class WthrDataStruct
        {
            [Key]
            public uint FormID { get; set; }

            public byte Windspeed { get; set; }
            public byte Transdelta { get; set; }
            public byte Sunglare { get; set; }
            public byte Sundamge { get; set; }
            public byte Precipitationbeginfadein { get; set; }
            public byte Precipitationendfadeout { get; set; }
            public byte Thunderbeginfadein { get; set; }
            public byte Thunderendfadeout { get; set; }
            public byte Thunderfrequency { get; set; }
            public byte Flags { get; set; }
            /// <summary>
            /// Red, green and blue bytes, in the order they are read.
            /// </summary>
            public ColorStruct Lightningcolor { get; set; }
            public byte Visuealeffectbegin { get; set; }
            public byte Visualeffectend { get; set; }
            public byte Winddirection { get; set; }
            public byte Winddirectionrange { get; set; }
            public byte Windturbulance { get; set; }
        }

        /// <summary>
        /// One instance per SNAM subrecord.
        /// </summary>
        public class WthrSoundsStruct
        {
            [Key]
            public uint FormID { get; set; }

            public uint Sound { get; set; }
            public int Type { get; set; }
        }

        /// <summary>
        /// Filled from UNAM; Onweatheractivatethreshold is set only when FormVersion is 130 or
        /// higher.
        /// </summary>
        public class MagicStruct
        {
            [Key]
            public uint FormID { get; set; }

            public uint Onlightningstrikespell { get; set; }
            public float Onlightningstrikethreshold { get; set; }
            public uint Onweatheractivatespell { get; set; }
            public float Onweatheractivatethreshold { get; set; }
        }

    }
}
