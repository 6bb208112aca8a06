/*
 * Reads an ImageSpace record's subrecords from a binary ESM stream into typed properties. Load
 * walks the subrecords returned by GetFields once, in file order, and switches on each
 * four-character signature. Most branches read a fixed run of floats into a fresh nested object.
 * GNAM's length depends on FormVersion. Unknown signatures are reported and their payload
 * consumed, and every subrecord, whichever branch handled it, ends with field.Check().
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// ImageSpace (IMGS)
/// </summary>
public class IMGS : TESForm
{
    /// <summary>
    /// Filled from ENAM as eleven consecutive floats (44 bytes), in the order the members are
    /// declared.
    /// </summary>
    public ImgsHdrStruct Hdr { get; set; }
    /// <summary>
    /// Filled from HNAM as nine floats (36 bytes); this type has no fog scale or white point
    /// member, matching the shorter layout.
    /// </summary>
    public ImgsHdrStruct1 Hdr1 { get; set; }
    /// <summary>
    /// Filled from FNAM with the same eleven-float layout as ENAM, whatever the FormVersion.
    /// </summary>
    public ImgsHdrStruct2 Hdr2 { get; set; }
    /// <summary>
    /// Shares the ImgsHdrStruct2 type with Hdr2 but comes from GNAM, whose last two floats are only
    /// present from FormVersion 155.
    /// </summary>
    public ImgsHdrStruct2 Hdr3 { get; set; }
    public ImgsCinematicStruct Cinematic { get; set; }
    /// <summary>
    /// Holds the tint amount as a float and the colour as byte channels converted from floats
    /// during Load.
    /// </summary>
    public TintStruct Tint { get; set; }
    public ImgsDepthoffieldStruct Depthoffield { get; set; }
    public CameraparametersStruct Cameraparameters { get; set; }
    /// <summary>
    /// Read from YNAM as a signed 32-bit integer.
    /// </summary>
    public int Exposuremode { get; set; }
    /// <summary>
    /// Read from TX00 as a null-terminated string.
    /// </summary>
    public string Lut { get; set; }

    public IMGS() { }
    public IMGS(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

    /// <summary>
    /// Each recognised signature replaces its property with a newly built object, so if a subrecord
    /// appears twice the last occurrence wins.
    /// </summary>
    public override void Load()
    {
        foreach (var field in GetFields())
        {
            switch (field.Signature)
            {
                // Both signatures are consumed with Skip; no value is kept and no missing-field
                // report is made.
                case "INAM":
                case "ZNAM":
                    field.Reader.Skip();
                    break;

                case "EDID":
                    EditorId = field.Reader.ReadNullTerminatedString();
                    break;

                case "ENAM":
                    // Object-initializer assignments run in textual order, so the order of these
                    // ReadSingle calls is the on-disk field order; reordering the lines would
                    // shift every value.
                    Hdr = new ImgsHdrStruct
                    {
                        Eyeadaptspeed = field.Reader.ReadSingle(),
                        Tonemape = field.Reader.ReadSingle(),
                        Bloomthreshold = field.Reader.ReadSingle(),
                        Bloomscale = field.Reader.ReadSingle(),
                        Autoexposuremin = field.Reader.ReadSingle(),
                        Autoexposuremax = field.Reader.ReadSingle(),
                        Sunlightscale = field.Reader.ReadSingle(),
                        Skyscale = field.Reader.ReadSingle(),
                        Middlegray = field.Reader.ReadSingle(),
                        Fogscale = field.Reader.ReadSingle(),
                        Tonemapwhitepoint = field.Reader.ReadSingle()
                    };
                    break;

                case "HNAM":
                    Hdr1 = new ImgsHdrStruct1
                    {
                        Eyeadaptspeed = field.Reader.ReadSingle(),
                        Tonemape = field.Reader.ReadSingle(),
                        Bloomthreshold = field.Reader.ReadSingle(),
                        Bloomscale = field.Reader.ReadSingle(),
                        Autoexposuremin = field.Reader.ReadSingle(),
                        Autoexposuremax = field.Reader.ReadSingle(),
                        Sunlightscale = field.Reader.ReadSingle(),
                        Skyscale = field.Reader.ReadSingle(),
                        Middlegray = field.Reader.ReadSingle()
                    };
                    break;

                case "FNAM":
                    Hdr2 = new ImgsHdrStruct2
                    {
                        Eyeadaptspeed = field.Reader.ReadSingle(),
                        Tonemape = field.Reader.ReadSingle(),
                        Bloomthreshold = field.Reader.ReadSingle(),
                        Bloomscale = field.Reader.ReadSingle(),
                        Autoexposuremin = field.Reader.ReadSingle(),
                        Autoexposuremax = field.Reader.ReadSingle(),
                        Sunlightscale = field.Reader.ReadSingle(),
                        Skyscale = field.Reader.ReadSingle(),
                        Middlegray = field.Reader.ReadSingle(),
                        Fogscale = field.Reader.ReadSingle(),
                        Tonemapwhitepoint = field.Reader.ReadSingle()
                    };
                    break;

                case "GNAM":
                    Hdr3 = new ImgsHdrStruct2
                    {
                        Eyeadaptspeed = field.Reader.ReadSingle(),
                        Tonemape = field.Reader.ReadSingle(),
                        Bloomthreshold = field.Reader.ReadSingle(),
                        Bloomscale = field.Reader.ReadSingle(),
                        Autoexposuremin = field.Reader.ReadSingle(),
                        Autoexposuremax = field.Reader.ReadSingle(),
                        Sunlightscale = field.Reader.ReadSingle(),
                        Skyscale = field.Reader.ReadSingle(),
                        Middlegray = field.Reader.ReadSingle()
                    };

                    // Before FormVersion 155, GNAM holds nine floats and Fogscale and
                    // Tonemapwhitepoint stay 0. For example, version 154 reads 36 bytes and
                    // version 155 reads 44.
                    if (FormVersion >= 155)
                        Hdr3.Fogscale = field.Reader.ReadSingle();

                    // Repeats the same version test, so the two optional floats are always read
                    // together, fog scale first.
                    if (FormVersion >= 155)
                        Hdr3.Tonemapwhitepoint = field.Reader.ReadSingle();
                    break;

                case "CNAM":
                    Cinematic = new ImgsCinematicStruct
                    {
                        Saturation = field.Reader.ReadSingle(),
                        Brightness = field.Reader.ReadSingle(),
                        Contrast = field.Reader.ReadSingle()
                    };
                    break;

                case "TNAM":
                    // Tint is read as four floats: the amount first, then red, green and blue.
                    Tint = new TintStruct
                    {
                        Amount = field.Reader.ReadSingle(),
                        Color = new ColorStruct
                        {
                            Red = (byte)(field.Reader.ReadSingle() * 255),
                            Green = (byte)(field.Reader.ReadSingle() * 255),
                            Blue = (byte)(field.Reader.ReadSingle() * 255),
                        }
                    };
                    break;

                case "DNAM":
                    // DNAM starts with three floats: strength, distance and range.
                    Depthoffield = new ImgsDepthoffieldStruct
                    {
                        Strength = field.Reader.ReadSingle(),
                        Distance = field.Reader.ReadSingle(),
                        Range = field.Reader.ReadSingle()
                    };
                    // The two bytes after the three floats are read and thrown away so the reader
                    // moves past them.
                    field.Reader.ReadBytes(2); // Skip 2 bytes
                    break;

                case "XNAM":
                    // XNAM is five floats (20 bytes) read in order, with the unlabelled float in
                    // second position.
                    Cameraparameters = new CameraparametersStruct
                    {
                        Exposurevalue = field.Reader.ReadSingle(),
                        Unknownfloat = field.Reader.ReadSingle(),
                        Aperture = field.Reader.ReadSingle(),
                        Shuttertime = field.Reader.ReadSingle(),
                        Iso = field.Reader.ReadSingle()
                    };
                    break;

                case "YNAM":
                    Exposuremode = field.Reader.ReadInt32();
                    break;

                case "TX00":
                    Lut = field.Reader.ReadNullTerminatedString();
                    break;

                // Unhandled signatures are reported together with this record's signature, then
                // exactly field.Length bytes are read so the payload is consumed.
                default:
                    ESMImporter.ReportMissingField(field.Signature, Signature);
                    field.Reader.ReadBytes(field.Length);
                    break;
            }

            // Runs after every subrecord, including skipped and unknown ones.
            field.Check();
        }
    }

    #region Nested Types

    /// <summary>
    /// Target of ENAM. Like every nested type here, its FormID carries the DataAnnotations [Key]
    /// attribute marking it as the entity key.
    /// </summary>
    public class ImgsHdrStruct
    {
        [Key]
        public uint FormID { get; set; }
        public float Eyeadaptspeed { get; set; }
        public float Tonemape { get; set; }
        public float Bloomthreshold { get; set; }
        public float Bloomscale { get; set; }
        public float Autoexposuremin { get; set; }
        public float Autoexposuremax { get; set; }
        public float Sunlightscale { get; set; }
        public float Skyscale { get; set; }
        public float Middlegray { get; set; }
        public float Fogscale { get; set; }
        public float Tonemapwhitepoint { get; set; }
    }

    /// <summary>
    /// Target of HNAM; it has the members of ImgsHdrStruct except the last two, matching the
    /// nine-float payload.
    /// </summary>
    public class ImgsHdrStruct1
    {
        [Key]
        public uint FormID { get; set; }
        public float Eyeadaptspeed { get; set; }
        public float Tonemape { get; set; }
        public float Bloomthreshold { get; set; }
        public float Bloomscale { get; set; }
        public float Autoexposuremin { get; set; }
        public float Autoexposuremax { get; set; }
        public float Sunlightscale { get; set; }
        public float Skyscale { get; set; }
        public float Middlegray { get; set; }
    }

    /// <summary>
    /// Same members as ImgsHdrStruct; it is used for both FNAM and GNAM.
    /// </summary>
    public class ImgsHdrStruct2
    {
        [Key]
        public uint FormID { get; set; }
        public float Eyeadaptspeed { get; set; }
        public float Tonemape { get; set; }
        public float Bloomthreshold { get; set; }
        public float Bloomscale { get; set; }
        public float Autoexposuremin { get; set; }
        public float Autoexposuremax { get; set; }
        public float Sunlightscale { get; set; }
        public float Skyscale { get; set; }
        public float Middlegray { get; set; }
        public float Fogscale { get; set; }
        public float Tonemapwhitepoint { get; set; }
    }

    public class ImgsCinematicStruct
    {
        [Key]
        public uint FormID { get; set; }
        public float Saturation { get; set; }
        public float Brightness { get; set; }
        public float Contrast { get; set; }
    }

    /// <summary>
    /// Pairs the tint amount with a ColorStruct whose channels Load fills from floats scaled by
    /// 255.
    /// </summary>
    public class TintStruct
    {
        [Key]
        public uint FormID { get; set; }
        public float Amount { get; set; }
        public ColorStruct Color { get; set; }
    }

    /// <summary>
    /// Target of DNAM; Load fills Strength, Distance and Range from the three leading floats.
    /// </summary>
    public class ImgsDepthoffieldStruct
    {
        [Key]
        public uint FormID { get; set; }
        public float Strength { get; set; }
        public float Distance { get; set; }
        public float Range { get; set; }
        public int Skyblur { get; set; }
        public float Vignetteradius { get; set; }
        public float Vignettestrength { get; set; }
    }

    /// <summary>
    /// Target of XNAM; each of its five floats matches one read in Load.
    /// </summary>
    public class CameraparametersStruct
    {
        [Key]
        public uint FormID { get; set; }
        public float Exposurevalue { get; set; }
        public float Unknownfloat { get; set; }
        public float Aperture { get; set; }
        public float Shuttertime { get; set; }
        public float Iso { get; set; }
    }

    #endregion
}
