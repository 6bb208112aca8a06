/*
 * Reads one IMAD form from an ESM stream into a fixed DNAM block of counts, flags and floats, plus
 * many time/value curves kept as lists. The constructor passes the signature, reader and offset to
 * the TESForm base. Load then walks GetFields(), picks a branch by each sub-record's signature,
 * and fills the matching property, replacing anything an earlier sub-record with the same
 * signature stored. Curve lengths come from each sub-record's byte length, not from the counts
 * stored in DNAM. Unknown signatures are reported and their bytes consumed.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using Server76.Common;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures
{
    /// <summary>
    /// EditorId, FormVersion, Signature and GetFields are not declared here, so they come from the
    /// ESMProcessor.TESForm base; Load relies on all four.
    /// </summary>
    public class IMAD : ESMProcessor.TESForm
    {
        /// <summary>
        /// Set from an LNAM sub-record's null-terminated string; stays null when the record has no
        /// LNAM.
        /// </summary>
        public string Texture { get; set; }

        /// <summary>
        /// Set from a FULL sub-record's null-terminated string; stays null when the record has no
        /// FULL.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Sixteen uint counts, read in declaration order from DNAM bytes 8 to 71, right after
        /// Animatable and Duration (4 + 4 bytes).
        /// </summary>
        public class ImadHdrStruct
        {
            /// <summary>
            /// [Key] from System.ComponentModel.DataAnnotations marks FormID as this type's key;
            /// Load does not assign it, so it keeps its default.
            /// </summary>
            [Key]
            public uint FormID { get; set; }

            public uint Eyeadaptspeedmultcount { get; set; } // IMAD.HDRData.EyeAdaptSpeedMultCount
            public uint Eyeadaptspeedaddcount { get; set; } // IMAD.HDRData.EyeAdapSpeedAddCount
            public uint Bloomblurradiusmultcount { get; set; } // IMAD.HDRData.BloomBlurRadiusMultCount
            public uint Bloomblurradiusaddcount { get; set; } // IMAD.HDRData.BloomBlurRadiusAddCount
            public uint Bloomthresholdmultcount { get; set; } // IMAD.HDRData.BloomThresholdMultCount
            public uint Bloomthresholdaddcount { get; set; } // IMAD.HDRData.BloomThresholdAddCount
            public uint Bloomscalemultcount { get; set; } // IMAD.HDRData.BloomScaleMultCount
            public uint Bloomscaleaddcount { get; set; } // IMAD.HDRData.BloomScaleAddCount
            public uint Targetlumminmultcount { get; set; } // IMAD.HDRData.TargetLUMMinMultCount
            public uint Targetlumminaddcount { get; set; } // IMAD.HDRData.TargetLUMMinAddCount
            public uint Targetlummaxmultcount { get; set; } // IMAD.HDRData.TargetLUMMaxMultCount
            public uint Targetlummaxaddcount { get; set; } // IMAD.HDRData.TargetLUMMaxAddCount
            public uint Sunlightscalemultcount { get; set; } // IMAD.HDRData.SunlightScaleMultCount
            public uint Sunlightscaleaddcount { get; set; } // IMAD.HDRData.SunlightScaleAddCount
            public uint Skyscalemultcount { get; set; } // IMAD.HDRData.SkyScaleMultCount
            public uint Skyscaleaddcount { get; set; } // IMAD.HDRData.SkyScaleAddCount
        }

        /// <summary>
        /// Eight uint counts, read in declaration order from DNAM bytes 144 to 175, after the HDR
        /// block and the eighteen Unused counts (72 + 72 bytes).
        /// </summary>
        public class ImadCinematicStruct
        {
            [Key]
            public uint FormID { get; set; }

            public uint Saturationmultcount { get; set; } // IMAD.CinematicData.SaturationMultCount
            public uint Saturationaddcount { get; set; } // IMAD.CinematicData.SaturationAddCount
            public uint Brightnessmultcount { get; set; } // IMAD.CinematicData.BrightnessMultCount
            public uint Brightnessaddcount { get; set; } // IMAD.CinematicData.BrightnessAddCount
            public uint Contrastmultcount { get; set; } // IMAD.CinematicData.ContrastMultCount
            public uint Contrastaddcount { get; set; } // IMAD.CinematicData.ContrastAddCount
            public uint Unused14multcount { get; set; } // IMAD.CinematicData.Unused14MultCount
            public uint Unused54addcount { get; set; } // IMAD.CinematicData.Unused54AddCount
        }

        /// <summary>
        /// Properties up to Vignettestrengthcount are declared in the order Load reads them from
        /// DNAM; Time and Value have internal setters and are not assigned by Load.
        /// </summary>
        public class ImadDataStruct
        {
            [Key]
            public uint FormID { get; set; }

            /// <summary>
            /// Stored as bool but read from a full 4-byte uint, so any nonzero value gives true.
            /// </summary>
            public bool Animatable { get; set; } // IMAD.Data.Animatable
            public float Duration { get; set; } // IMAD.Data.Duration
            public ImadHdrStruct Hdr { get; set; } // IMAD.Data.HDR
            public uint Unused08multcount { get; set; } // IMAD.Data.Unused08MultCount
            public uint Unused48addcount { get; set; } // IMAD.Data.Unused48AddCount
            public uint Unused09multcount { get; set; } // IMAD.Data.Unused09MultCount
            public uint Unused49addcount { get; set; } // IMAD.Data.Unused49AddCount
            public uint Unused0amultcount { get; set; } // IMAD.Data.Unused0AMultCount
            public uint Unused4aaddcount { get; set; } // IMAD.Data.Unused4AAddCount
            public uint Unused0bmultcount { get; set; } // IMAD.Data.Unused0BMultCount
            public uint Unused4baddcount { get; set; } // IMAD.Data.Unused4BAddCount
            public uint Unused0cmultcount { get; set; } // IMAD.Data.Unused0CMultCount
            public uint Unused4caddcount { get; set; } // IMAD.Data.Unused4CAddCount
            public uint Unused0dmultcount { get; set; } // IMAD.Data.Unused0DMultCount
            public uint Unused4daddcount { get; set; } // IMAD.Data.Unused4DAddCount
            public uint Unused0emultcount { get; set; } // IMAD.Data.Unused0EMultCount
            public uint Unused4eaddcount { get; set; } // IMAD.Data.Unused4EAddCount
            public uint Unused0fmultcount { get; set; } // IMAD.Data.Unused0FMultCount
            public uint Unused4faddcount { get; set; } // IMAD.Data.Unused4FAddCount
            public uint Unused10multcount { get; set; } // IMAD.Data.Unused10MultCount
            public uint Unused50addcount { get; set; } // IMAD.Data.Unused50AddCount
            public ImadCinematicStruct Cinematic { get; set; } // IMAD.Data.Cinematic
            public uint Tintcolorcount { get; set; } // IMAD.Data.TintColorCount
            public uint Blurradiuscount { get; set; } // IMAD.Data.BlurRadiusCount
            public uint Doublevisionstrengthcount { get; set; } // IMAD.Data.DoubleVisionStrengthCount
            public uint Radialblurstrengthcount { get; set; } // IMAD.Data.RadialBlurStrengthCount
            public uint Radialblurrampupcount { get; set; } // IMAD.Data.RadialBlurRampUpCount
            public uint Radialblurstartcount { get; set; } // IMAD.Data.RadialBlurStartCount
            public bool Radialblurusetarget { get; set; } // IMAD.Data.RadialBlurUseTarget
            public float Radialblurcenterx { get; set; } // IMAD.Data.RadialBlurCenterX
            public float Radialblurcentery { get; set; } // IMAD.Data.RadialBlurCenterY
            public uint Dofstrengthcount { get; set; } // IMAD.Data.DoFStrengthCount
            public uint Dofdistancecount { get; set; } // IMAD.Data.DoFDistanceCount
            public uint Dofrangecount { get; set; } // IMAD.Data.DoFRangeCount
            public bool Dofusetarget { get; set; } // IMAD.Data.DoFUseTarget
            /// <summary>
            /// The raw byte read right after the one-byte Dofusetarget flag; Load keeps it without
            /// interpreting any bits.
            /// </summary>
            public byte Dofflags { get; set; }
            public ushort Unused { get; set; } // IMAD.Data.Unused
            public uint Radialblurrampdowncount { get; set; } // IMAD.Data.RadialBlurRampDownCount
            public uint Radialblurdownstartcount { get; set; } // IMAD.Data.RadialBlurDownStartCount
            public uint Fadecoloecount { get; set; } // IMAD.Data.FadeColorCount
            public uint Motionblurstrengthcount { get; set; } // IMAD.Data.MotionBlurStrengthCount
            public uint Vignetteradiuscount { get; set; } // IMAD.Data.VignetteRadius.Count
            public uint Vignettestrengthcount { get; set; } // IMAD.Data.VignetteStrength.Count
            public float Time { get; internal set; } // IMAD.Data.Time
            public float Value { get; internal set; } // IMAD.Data.Value
        }

        /// <summary>
        /// Starts as an empty instance so Data is never null before Load; its Hdr and Cinematic
        /// stay null until a DNAM sub-record replaces the whole object.
        /// </summary>
        public ImadDataStruct Data { get; set; } = new ImadDataStruct();

        /// <summary>
        /// Five curves filled from RNAM, SNAM, UNAM, NAM1 and NAM2 in that property order; each
        /// list stays null until its sub-record is read.
        /// </summary>
        public class RadialblurStruct
        {
            [Key]
            public uint FormID { get; set; }

            public List<StrengthStruct> Strength { get; set; } // IMAD.RadialBlur.Strength
            public List<StrengthStruct> Rampup { get; set; } // IMAD.RadialBlur.RampUp
            public List<StrengthStruct> Start { get; set; } // IMAD.RadialBlur.Start
            public List<StrengthStruct> Rampdown { get; set; } // IMAD.RadialBlur.RampDown
            public List<StrengthStruct> Downstart { get; set; } // IMAD.RadialBlur.DownStart
        }
        /// <summary>
        /// One container lives as long as the IMAD; Load swaps individual lists inside it, so
        /// curves from different sub-records end up in the same object.
        /// </summary>
        public RadialblurStruct Radialblur { get; set; } = new RadialblurStruct();

        /// <summary>
        /// Five curves filled from WNAM, XNAM, YNAM, NAM5 and NAM6 in that property order; each
        /// list stays null until its sub-record is read.
        /// </summary>
        public class ImadDepthoffieldStruct
        {
            [Key]
            public uint FormID { get; set; }

            public List<StrengthStruct> Strength { get; set; } // IMAD.DepthOfField.Strength
            public List<StrengthStruct> Distance { get; set; } // IMAD.DepthOfField.Distance
            public List<StrengthStruct> Range { get; set; } // IMAD.DepthOfField.Range
            public List<StrengthStruct> Vignetteradius { get; set; } // IMAD.DepthOfField.VignetteRadius
            public List<StrengthStruct> Vignettestrength { get; set; } // IMAD.DepthOfField.VignetteStrength
        }
        /// <summary>
        /// Like Radialblur, the container is created once and Load only replaces the lists inside
        /// it.
        /// </summary>
        public ImadDepthoffieldStruct Depthoffield { get; set; } = new ImadDepthoffieldStruct();

        /// <summary>
        /// One 8-byte BNAM entry: a float time followed by a float value.
        /// </summary>
        public class BlurradiusStruct
        {
            [Key]
            public uint FormID { get; set; }

            public float Time { get; set; } // IMAD.BlurRadius.Time
            public float Value { get; set; } // IMAD.BlurRadius.Value
        }
        /// <summary>
        /// Empty until a BNAM sub-record is seen; Load then replaces the whole list, so a later
        /// BNAM discards entries from an earlier one.
        /// </summary>
        public List<BlurradiusStruct> Blurradius { get; set; } = new List<BlurradiusStruct>();

        /// <summary>
        /// One 8-byte VNAM entry: a float time followed by a float value.
        /// </summary>
        public class DoublevisionstrengthStruct
        {
            [Key]
            public uint FormID { get; set; }

            public float Time { get; set; } // IMAD.DoubleVisionStrength.Time
            public float Value { get; set; } // IMAD.DoubleVisionStrength.Value
        }
        /// <summary>
        /// Empty until a VNAM sub-record is seen, then replaced as a whole by Load.
        /// </summary>
        public List<DoublevisionstrengthStruct> Doublevisionstrength { get; set; } = new List<DoublevisionstrengthStruct>();

        /// <summary>
        /// One TNAM entry. In the stream the time comes first, then up to three float channels that
        /// Load turns into bytes.
        /// </summary>
        public class TintcolorStruct
        {
            [Key]
            public uint FormID { get; set; }

            public ColorStruct Value { get; set; } // IMAD.TintColor.Value
            public float Time { get; set; } // IMAD.TintColor.Time
        }
        /// <summary>
        /// Empty until a TNAM sub-record is seen, then replaced as a whole by Load.
        /// </summary>
        public List<TintcolorStruct> Tintcolor { get; set; } = new List<TintcolorStruct>();

        /// <summary>
        /// One NAM3 entry, laid out in the stream exactly like a TNAM entry.
        /// </summary>
        public class FadecolorStruct
        {
            [Key]
            public uint FormID { get; set; }

            public float Time { get; set; } // IMAD.FadeColor.Time
            public ColorStruct Value { get; set; } // IMAD.FadeColor.Value
        }
        /// <summary>
        /// Empty until a NAM3 sub-record is seen, then replaced as a whole by Load.
        /// </summary>
        public List<FadecolorStruct> Fadecolor { get; set; } = new List<FadecolorStruct>();

        /// <summary>
        /// Time/value pair shared by the radial blur, depth-of-field and motion blur curves; each
        /// entry takes 8 bytes in the stream.
        /// </summary>
        public class StrengthStruct
        {
            [Key]
            public uint FormID { get; set; }

            public float Time { get; set; } // IMAD.Time
            public float Value { get; set; } // IMAD.Value
        }
        /// <summary>
        /// Empty until a NAM4 sub-record is seen, then replaced as a whole by Load.
        /// </summary>
        public List<StrengthStruct> Motionblurstrength { get; set; } = new List<StrengthStruct>();

        /// <summary>
        /// Reads nothing; every property keeps its initializer or default.
        /// </summary>
        public IMAD()
        {
        }

        /// <summary>
        /// No sub-record is parsed here; the properties stay at their initial values until Load
        /// runs.
        /// </summary>
        public IMAD(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
        {
        }

        /// <summary>
        /// Overrides the base loader. It fills the properties from this form's sub-records in the
        /// order GetFields yields them.
        /// </summary>
        public override void Load()
        {
            // Each subRecord carries its own Signature, Reader and Length; every branch below
            // reads only through that Reader.
            foreach (var subRecord in GetFields())
            {
                // Sub-records whose signature ends in "IAD" are passed over before the switch, so
                // they set nothing, are not reported as missing, and skip the Check call at the
                // bottom of the loop.
                if (subRecord.Signature.EndsWith("IAD"))
                    continue;

                // Each branch consumes the sub-record's bytes through its Reader, and the matching
                // Check call follows the switch.
                switch (subRecord.Signature)
                {
                    case "EDID":
                        // EditorId belongs to the base form; a second EDID would overwrite the
                        // first.
                        EditorId = subRecord.Reader.ReadNullTerminatedString();
                        break;
                    case "DNAM":
                        // A fresh instance per DNAM means a repeated DNAM replaces every field,
                        // including the HDR and Cinematic objects, rather than merging.
                        Data = new ImadDataStruct();
                        // Bytes 0 to 3 hold the animatable flag; bytes 4 to 7 hold the duration
                        // float.
                        Data.Animatable = subRecord.Reader.ReadUInt32() != 0;
                        Data.Duration = subRecord.Reader.ReadSingle();
                        // The HDR block is created here so that Hdr is non-null whenever a DNAM
                        // has been read.
                        Data.Hdr = new ImadHdrStruct();
                        Data.Hdr.Eyeadaptspeedmultcount = subRecord.Reader.ReadUInt32();
                        Data.Hdr.Eyeadaptspeedaddcount = subRecord.Reader.ReadUInt32();
                        Data.Hdr.Bloomblurradiusmultcount = subRecord.Reader.ReadUInt32();
                        Data.Hdr.Bloomblurradiusaddcount = subRecord.Reader.ReadUInt32();
                        Data.Hdr.Bloomthresholdmultcount = subRecord.Reader.ReadUInt32();
                        Data.Hdr.Bloomthresholdaddcount = subRecord.Reader.ReadUInt32();
                        Data.Hdr.Bloomscalemultcount = subRecord.Reader.ReadUInt32();
                        Data.Hdr.Bloomscaleaddcount = subRecord.Reader.ReadUInt32();
                        Data.Hdr.Targetlumminmultcount = subRecord.Reader.ReadUInt32();
                        Data.Hdr.Targetlumminaddcount = subRecord.Reader.ReadUInt32();
                        Data.Hdr.Targetlummaxmultcount = subRecord.Reader.ReadUInt32();
                        Data.Hdr.Targetlummaxaddcount = subRecord.Reader.ReadUInt32();
                        Data.Hdr.Sunlightscalemultcount = subRecord.Reader.ReadUInt32();
                        Data.Hdr.Sunlightscaleaddcount = subRecord.Reader.ReadUInt32();
                        Data.Hdr.Skyscalemultcount = subRecord.Reader.ReadUInt32();
                        Data.Hdr.Skyscaleaddcount = subRecord.Reader.ReadUInt32();
                        // Eighteen uint counts follow at bytes 72 to 143; they are stored even
                        // though their names mark them as unused.
                        Data.Unused08multcount = subRecord.Reader.ReadUInt32();
                        Data.Unused48addcount = subRecord.Reader.ReadUInt32();
                        Data.Unused09multcount = subRecord.Reader.ReadUInt32();
                        Data.Unused49addcount = subRecord.Reader.ReadUInt32();
                        Data.Unused0amultcount = subRecord.Reader.ReadUInt32();
                        Data.Unused4aaddcount = subRecord.Reader.ReadUInt32();
                        Data.Unused0bmultcount = subRecord.Reader.ReadUInt32();
                        Data.Unused4baddcount = subRecord.Reader.ReadUInt32();
                        Data.Unused0cmultcount = subRecord.Reader.ReadUInt32();
                        Data.Unused4caddcount = subRecord.Reader.ReadUInt32();
                        Data.Unused0dmultcount = subRecord.Reader.ReadUInt32();
                        Data.Unused4daddcount = subRecord.Reader.ReadUInt32();
                        Data.Unused0emultcount = subRecord.Reader.ReadUInt32();
                        Data.Unused4eaddcount = subRecord.Reader.ReadUInt32();
                        Data.Unused0fmultcount = subRecord.Reader.ReadUInt32();
                        Data.Unused4faddcount = subRecord.Reader.ReadUInt32();
                        Data.Unused10multcount = subRecord.Reader.ReadUInt32();
                        Data.Unused50addcount = subRecord.Reader.ReadUInt32();
                        // The Cinematic block is created here, so Cinematic is non-null whenever a
                        // DNAM has been read.
                        Data.Cinematic = new ImadCinematicStruct();
                        Data.Cinematic.Saturationmultcount = subRecord.Reader.ReadUInt32();
                        Data.Cinematic.Saturationaddcount = subRecord.Reader.ReadUInt32();
                        Data.Cinematic.Brightnessmultcount = subRecord.Reader.ReadUInt32();
                        Data.Cinematic.Brightnessaddcount = subRecord.Reader.ReadUInt32();
                        Data.Cinematic.Contrastmultcount = subRecord.Reader.ReadUInt32();
                        Data.Cinematic.Contrastaddcount = subRecord.Reader.ReadUInt32();
                        Data.Cinematic.Unused14multcount = subRecord.Reader.ReadUInt32();
                        Data.Cinematic.Unused54addcount = subRecord.Reader.ReadUInt32();
                        // These counts are stored but not used to size the lists; BNAM, VNAM, TNAM
                        // and the other curves are read until their own byte length runs out.
                        Data.Tintcolorcount = subRecord.Reader.ReadUInt32();
                        Data.Blurradiuscount = subRecord.Reader.ReadUInt32();
                        Data.Doublevisionstrengthcount = subRecord.Reader.ReadUInt32();
                        Data.Radialblurstrengthcount = subRecord.Reader.ReadUInt32();
                        Data.Radialblurrampupcount = subRecord.Reader.ReadUInt32();
                        Data.Radialblurstartcount = subRecord.Reader.ReadUInt32();
                        // Read as a 4-byte uint, true when nonzero, unlike Dofusetarget further
                        // down, which takes a single byte.
                        Data.Radialblurusetarget = subRecord.Reader.ReadUInt32() != 0;
                        // Two floats at bytes 204 to 211 give the radial blur center.
                        Data.Radialblurcenterx = subRecord.Reader.ReadSingle();
                        Data.Radialblurcentery = subRecord.Reader.ReadSingle();
                        Data.Dofstrengthcount = subRecord.Reader.ReadUInt32();
                        Data.Dofdistancecount = subRecord.Reader.ReadUInt32();
                        Data.Dofrangecount = subRecord.Reader.ReadUInt32();
                        // Any nonzero byte gives true. Together with the flags byte and the ushort
                        // after it, this fills bytes 224 to 227, so the uints that follow start
                        // 4-byte aligned at 228.
                        Data.Dofusetarget = subRecord.Reader.ReadByte() > 0;
                        Data.Dofflags = subRecord.Reader.ReadByte();
                        Data.Unused = subRecord.Reader.ReadUInt16();
                        // Four uints at bytes 228 to 243, so DNAM reading stops at 244 bytes when
                        // FormVersion is below 248.
                        Data.Radialblurrampdowncount = subRecord.Reader.ReadUInt32();
                        Data.Radialblurdownstartcount = subRecord.Reader.ReadUInt32();
                        Data.Fadecoloecount = subRecord.Reader.ReadUInt32();
                        Data.Motionblurstrengthcount = subRecord.Reader.ReadUInt32();
                        // FormVersion decides the DNAM size: 244 bytes below 248, 248 bytes from
                        // 248 to 251, and 252 bytes from 252 up. With FormVersion 250, for
                        // example, the radius count is read and Vignettestrengthcount keeps its
                        // default of 0.
                        if (FormVersion >= 248)
                            Data.Vignetteradiuscount = subRecord.Reader.ReadUInt32();
                        if (FormVersion >= 252)
                            Data.Vignettestrengthcount = subRecord.Reader.ReadUInt32();
                        break;
                    case "LNAM":
                        // Overwrites Texture, so the last LNAM wins.
                        Texture = subRecord.Reader.ReadNullTerminatedString();
                        break;
                    case "BNAM":
                        // A new list replaces the old one before filling.
                        Blurradius = new List<BlurradiusStruct>();
                        // The loop bound compares the stream position directly with Length, so it
                        // treats position 0 as the start of this sub-record's data. Each pass
                        // reads 8 bytes, so a 24-byte BNAM yields three entries.
                        while (subRecord.Reader.BaseStream.Position < subRecord.Length)
                        {
                            BlurradiusStruct data = new BlurradiusStruct();
                            data.Time = subRecord.Reader.ReadSingle();
                            data.Value = subRecord.Reader.ReadSingle();
                            Blurradius.Add(data);
                        }
                        break;
                    case "VNAM":
                        // The new list replaces any earlier one. Entries are read in 8-byte steps
                        // exactly as in BNAM.
                        Doublevisionstrength = new List<DoublevisionstrengthStruct>();
                        while (subRecord.Reader.BaseStream.Position < subRecord.Length)
                        {
                            DoublevisionstrengthStruct data = new DoublevisionstrengthStruct();
                            data.Time = subRecord.Reader.ReadSingle();
                            data.Value = subRecord.Reader.ReadSingle();
                            Doublevisionstrength.Add(data);
                        }
                        break;
                    case "TNAM":
                        // Replaces any earlier tint list before reading.
                        Tintcolor = new List<TintcolorStruct>();
                        // A full entry takes 16 bytes: a time plus three color floats. A 32-byte
                        // TNAM therefore gives two entries.
                        while (subRecord.Reader.BaseStream.Position < subRecord.Length)
                        {
                            TintcolorStruct data = new TintcolorStruct();
                            data.Time = subRecord.Reader.ReadSingle();
                            // A new ColorStruct is made for every entry, even when no color floats
                            // remain after the time.
                            data.Value = new ColorStruct();
                            // Each channel is read only while bytes remain. A short final entry
                            // keeps whatever values the new ColorStruct starts with for the
                            // missing channels.
                            if (subRecord.Reader.BaseStream.Position < subRecord.Length)
                                data.Value.Red = (byte)(subRecord.Reader.ReadSingle() * 255);
                            if (subRecord.Reader.BaseStream.Position < subRecord.Length)
                                data.Value.Green = (byte)(subRecord.Reader.ReadSingle() * 255);
                            if (subRecord.Reader.BaseStream.Position < subRecord.Length)
                                data.Value.Blue = (byte)(subRecord.Reader.ReadSingle() * 255);
                            Tintcolor.Add(data);
                        }
                        break;
                    case "NAM3":
                        // Read with the same 16-byte time-then-three-channels layout and 255
                        // scaling as TNAM.
                        Fadecolor = new List<FadecolorStruct>();
                        while (subRecord.Reader.BaseStream.Position < subRecord.Length)
                        {
                            FadecolorStruct data = new FadecolorStruct();
                            data.Time = subRecord.Reader.ReadSingle();
                            data.Value = new ColorStruct();
                            if (subRecord.Reader.BaseStream.Position < subRecord.Length)
                                data.Value.Red = (byte)(subRecord.Reader.ReadSingle() * 255);
                            if (subRecord.Reader.BaseStream.Position < subRecord.Length)
                                data.Value.Green = (byte)(subRecord.Reader.ReadSingle() * 255);
                            if (subRecord.Reader.BaseStream.Position < subRecord.Length)
                                data.Value.Blue = (byte)(subRecord.Reader.ReadSingle() * 255);
                            Fadecolor.Add(data);
                        }
                        break;
                    case "RNAM":
                        // Replaces only the Strength list inside the shared Radialblur object; the
                        // other radial blur lists are untouched.
                        Radialblur.Strength = new List<StrengthStruct>();
                        while (subRecord.Reader.BaseStream.Position < subRecord.Length)
                        {
                            StrengthStruct data = new StrengthStruct();
                            data.Time = subRecord.Reader.ReadSingle();
                            data.Value = subRecord.Reader.ReadSingle();
                            Radialblur.Strength.Add(data);
                        }
                        break;
                    case "SNAM":
                        // Replaces only Rampup, again as 8-byte time/value pairs.
                        Radialblur.Rampup = new List<StrengthStruct>();
                        while (subRecord.Reader.BaseStream.Position < subRecord.Length)
                        {
                            StrengthStruct data = new StrengthStruct();
                            data.Time = subRecord.Reader.ReadSingle();
                            data.Value = subRecord.Reader.ReadSingle();
                            Radialblur.Rampup.Add(data);
                        }
                        break;
                    case "UNAM":
                        // Replaces only Start, again as 8-byte time/value pairs.
                        Radialblur.Start = new List<StrengthStruct>();
                        while (subRecord.Reader.BaseStream.Position < subRecord.Length)
                        {
                            StrengthStruct data = new StrengthStruct();
                            data.Time = subRecord.Reader.ReadSingle();
                            data.Value = subRecord.Reader.ReadSingle();
                            Radialblur.Start.Add(data);
                        }
                        break;
                    case "NAM1":
                        // Replaces only Rampdown, again as 8-byte time/value pairs.
                        Radialblur.Rampdown = new List<StrengthStruct>();
                        while (subRecord.Reader.BaseStream.Position < subRecord.Length)
                        {
                            StrengthStruct data = new StrengthStruct();
                            data.Time = subRecord.Reader.ReadSingle();
                            data.Value = subRecord.Reader.ReadSingle();
                            Radialblur.Rampdown.Add(data);
                        }
                        break;
                    case "NAM2":
                        // Replaces only Downstart, again as 8-byte time/value pairs.
                        Radialblur.Downstart = new List<StrengthStruct>();
                        while (subRecord.Reader.BaseStream.Position < subRecord.Length)
                        {
                            StrengthStruct data = new StrengthStruct();
                            data.Time = subRecord.Reader.ReadSingle();
                            data.Value = subRecord.Reader.ReadSingle();
                            Radialblur.Downstart.Add(data);
                        }
                        break;
                    case "WNAM":
                        // Replaces only Strength inside the shared Depthoffield object; the other
                        // depth-of-field lists keep their contents.
                        Depthoffield.Strength = new List<StrengthStruct>();
                        while (subRecord.Reader.BaseStream.Position < subRecord.Length)
                        {
                            StrengthStruct data = new StrengthStruct();
                            data.Time = subRecord.Reader.ReadSingle();
                            data.Value = subRecord.Reader.ReadSingle();
                            Depthoffield.Strength.Add(data);
                        }
                        break;
                    case "XNAM":
                        // Replaces only Distance, again as 8-byte time/value pairs.
                        Depthoffield.Distance = new List<StrengthStruct>();
                        while (subRecord.Reader.BaseStream.Position < subRecord.Length)
                        {
                            StrengthStruct data = new StrengthStruct();
                            data.Time = subRecord.Reader.ReadSingle();
                            data.Value = subRecord.Reader.ReadSingle();
                            Depthoffield.Distance.Add(data);
                        }
                        break;
                    case "YNAM":
                        // Replaces only Range, again as 8-byte time/value pairs.
                        Depthoffield.Range = new List<StrengthStruct>();
                        while (subRecord.Reader.BaseStream.Position < subRecord.Length)
                        {
                            StrengthStruct data = new StrengthStruct();
                            data.Time = subRecord.Reader.ReadSingle();
                            data.Value = subRecord.Reader.ReadSingle();
                            Depthoffield.Range.Add(data);
                        }
                        break;
                    case "NAM5":
                        // Replaces only Vignetteradius. The DNAM count for it is read only when
                        // FormVersion is at least 248, but this list is read whenever NAM5 is
                        // present.
                        Depthoffield.Vignetteradius = new List<StrengthStruct>();
                        while (subRecord.Reader.BaseStream.Position < subRecord.Length)
                        {
                            StrengthStruct data = new StrengthStruct();
                            data.Time = subRecord.Reader.ReadSingle();
                            data.Value = subRecord.Reader.ReadSingle();
                            Depthoffield.Vignetteradius.Add(data);
                        }
                        break;
                    case "NAM6":
                        // Replaces only Vignettestrength. The DNAM count for it is read only when
                        // FormVersion is at least 252, but this list is read whenever NAM6 is
                        // present.
                        Depthoffield.Vignettestrength = new List<StrengthStruct>();
                        while (subRecord.Reader.BaseStream.Position < subRecord.Length)
                        {
                            StrengthStruct data = new StrengthStruct();
                            data.Time = subRecord.Reader.ReadSingle();
                            data.Value = subRecord.Reader.ReadSingle();
                            Depthoffield.Vignettestrength.Add(data);
                        }
                        break;
                    case "NAM4":
                        // Replaces the top-level Motionblurstrength list with NAM4's 8-byte
                        // time/value pairs.
                        Motionblurstrength = new List<StrengthStruct>();
                        while (subRecord.Reader.BaseStream.Position < subRecord.Length)
                        {
                            StrengthStruct data = new StrengthStruct();
                            data.Time = subRecord.Reader.ReadSingle();
                            data.Value = subRecord.Reader.ReadSingle();
                            Motionblurstrength.Add(data);
                        }
                        break;
                    case "FULL":
                        // Overwrites Name, so the last FULL wins.
                        Name = subRecord.Reader.ReadNullTerminatedString();
                        break;
                    default:
                        // Reports the unknown sub-record signature together with this form's own
                        // signature.
                        ESMImporter.ReportMissingField(subRecord.Signature, Signature);
                        // Reading Length bytes moves past the unknown data, so the reader ends at
                        // the sub-record's end just as a handled branch would.
                        subRecord.Reader.ReadBytes(subRecord.Length);
                        break;
                }
                // Runs after every switch branch, including the default one. Only the "IAD"
                // sub-records skipped at the top of the loop never reach it.
                subRecord.Check();
            }
        }
    }
}
