/*
 * Parses a projectile record from its subrecords into typed properties. Load walks the list from
 * GetFields by index. It handles the shared subrecords (EDID, OBND, KSIZ/KWDA, OPDS, XALG, FULL)
 * first, sends any signature in MODL.Tags to the shared Modelgroup, and only lets the rest reach
 * an inner switch for projectile-specific data. Signatures in DEST.Tags go to Destructible
 * together with the whole field list and the index by ref. Anything still unmatched is reported
 * and its bytes are read past, and field.Check runs after each field.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System;
using System.IO;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Defines a projectile such as a bullet or rocket.
/// </summary>
public class PROJ : TESForm
{
    /// <summary>
    /// OBND: Not documented.
    /// </summary>
    public ObjectboundsStruct Objectbounds { get; set; }

    /// <summary>
    /// KSIZ: Number of Keywords[4 bytes] and a KeywordNames list[null terminated strings]Stands for keyword array size
    /// </summary>
    public KSIZ Keywordslist { get; set; } = new KSIZ();

    /// <summary>
    /// OPDS: Placement of each object before snapping to a line. Relative to center of the object.
    /// </summary>
    public OPDSStruct Objectplacementdefaults { get; set; }

    /// <summary>
    /// XALG: ATX flags.
    /// </summary>
    public ATXFLAG Atxflags { get; set; }

    /// <summary>
    /// FULL: The name of something (such as NorthRiverStreetName).
    /// This item is a null-terminated STRING (or four bytes of zeros if there is no string).
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// MODL: Model group (optional).
    /// </summary>
    public MODL Modelgroup { get; set; } = new MODL();

    /// <summary>
    /// DNAM: Projectile data.
    /// </summary>
    public ProjDataStruct Data { get; set; }

    /// <summary>
    /// NAM1: Model (muzzle flash).
    /// </summary>
    public MODL Muzzleflashmodel { get; set; }

    /// <summary>
    /// VNAM: Sound level.
    /// </summary>
    public int Soundlevel { get; set; }

    /// <summary>
    /// DEST: Destructible group.
    /// </summary>
    public DEST Destructible { get; set; } = new DEST();

    /// <summary>
    /// Leaves every property at its initializer: Modelgroup, Keywordslist and Destructible start as
    /// empty objects, while Objectbounds, Data and Muzzleflashmodel stay null.
    /// </summary>
    public PROJ()
    {
    }

    /// <summary>
    /// The body reads nothing; subrecords are only parsed when Load runs.
    /// </summary>
    public PROJ(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    public override void Load()
    {
        var fields = GetFields();
        // An index loop is needed because fieldIndex is passed by ref to Destructible.Load, which
        // can move it forward over fields it consumes itself; the loop's increment then resumes
        // after that point.
        for (int fieldIndex = 0; fieldIndex < fields.Count; fieldIndex++)
        {
            var field = fields[fieldIndex];
            switch (field.Signature)
            {
                case "EDID":
                    {
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    }
                case "OBND":
                    {
                        Objectbounds = field.ReadObjectBounds();
                        break;
                    }
                // KSIZ and KWDA both feed the same Keywordslist instance, passing the signature so
                // one Load method takes either subrecord.
                case "KSIZ":
                    {
                        Keywordslist.Load(field.Reader, field.Signature, this);
                        break;
                    }
                case "KWDA":
                    {
                        Keywordslist.Load(field.Reader, field.Signature, this);
                        break;
                    }
                case "OPDS":
                    {
                        Objectplacementdefaults = new OPDSStruct(field.Reader);
                        break;
                    }
                case "XALG":
                    {
                        Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length);
                        break;
                    }
                case "FULL":
                    {
                        Name = field.ReadDisplayString();
                        break;
                    }
                default:
                    {
                        // This test comes before the inner switch, so a signature in MODL.Tags
                        // never reaches the DNAM, NAM1, VNAM or DEST handling below; every such
                        // subrecord is loaded into the one Modelgroup created with the object.
                        if (MODL.Tags.Contains(field.Signature))
                        {
                            Modelgroup.Load(field.Reader, field.Signature, this);
                            break;
                        }
                        switch (field.Signature)
                        {
                            // These three subrecords are consumed through Reader.Skip and nothing
                            // from them is stored on the object.
                            case "DATA":
                            case "NAM2":
                            case "PHST":
                                {
                                    field.Reader.Skip();
                                    break;
                                }
                            case "DNAM":
                                {
                                    // Object-initializer assignments run in written order, so the
                                    // reads consume the payload sequentially. Two two-byte values,
                                    // twenty-two four-byte values and one byte make 4 + 88 + 1 =
                                    // 93 bytes. Type is read as two bytes and widened into a uint
                                    // property. Tracerfrequency is a single byte, which puts
                                    // Vatsprojectile at offset 89.
                                    Data = new ProjDataStruct
                                    {
                                        Flags = field.Reader.ReadUInt16(),
                                        Type = field.Reader.ReadUInt16(),
                                        Gravity = field.Reader.ReadSingle(),
                                        Speed = field.Reader.ReadSingle(),
                                        Range = field.Reader.ReadSingle(),
                                        Light = field.Reader.ReadUInt32(),
                                        Muzzleflash = field.Reader.ReadUInt32(),
                                        Explosionproximitytrigger = field.Reader.ReadSingle(),
                                        Explosiontimertrigger = field.Reader.ReadSingle(),
                                        Explosion = field.Reader.ReadUInt32(),
                                        Sound = field.Reader.ReadUInt32(),
                                        Muzzleflashduration = field.Reader.ReadSingle(),
                                        Fadeduration = field.Reader.ReadSingle(),
                                        Impactforce = field.Reader.ReadSingle(),
                                        Countdownsound = field.Reader.ReadUInt32(),
                                        Disablesound = field.Reader.ReadUInt32(),
                                        Defaultweaponsource = field.Reader.ReadUInt32(),
                                        Conespread = field.Reader.ReadSingle(),
                                        Collisionradius = field.Reader.ReadSingle(),
                                        Lifetime = field.Reader.ReadSingle(),
                                        Relaunchinterval = field.Reader.ReadSingle(),
                                        Decaldata = field.Reader.ReadUInt32(),
                                        Collisionlayer = field.Reader.ReadUInt32(),
                                        Tracerfrequency = field.Reader.ReadByte(),
                                        Vatsprojectile = field.Reader.ReadUInt32()
                                    };
                                    break;
                                }
                            case "NAM1":
                                {
                                    // A fresh MODL is created for each NAM1, so a later NAM1
                                    // replaces the earlier muzzle-flash model instead of adding to
                                    // it; Muzzleflashmodel stays null when no NAM1 appears.
                                    Muzzleflashmodel = new();
                                    Muzzleflashmodel.Load(field.Reader, field.Signature, this);
                                    break;
                                }
                            case "VNAM":
                                {
                                    // Read as a signed 32-bit integer, unlike the unsigned FormID
                                    // reads elsewhere in this record.
                                    Soundlevel = field.Reader.ReadInt32();
                                    break;
                                }
                            default:
                                {
                                    // DEST tags are only tested after the named inner cases, so
                                    // DATA, NAM2, PHST, DNAM, NAM1 and VNAM are never sent to
                                    // Destructible even if DEST.Tags lists them.
                                    if (DEST.Tags.Contains(field.Signature))
                                    {
                                        Destructible.Load(field.Reader, field.Signature, this, fields, ref fieldIndex);
                                        break;
                                    }
                                    // Unrecognised signatures are reported against this record's
                                    // own signature, then Length bytes are read so the reader
                                    // moves past the payload.
                                    ESMImporter.ReportMissingField(field.Signature, Signature);
                                    field.Reader.ReadBytes(field.Length);
                                    break;
                                }
                        }

                        // Leaves the outer default case once the inner switch has handled the
                        // field.
                        break;
                    }
            }

            // Runs after every field whichever branch handled it, including the skip and report
            // paths.
            field.Check();
        }
    }

    /// <summary>
    /// Holds the DNAM payload; FormID carries a Key attribute and is never set by Load.
    /// </summary>
    public class ProjDataStruct
    {
        [System.ComponentModel.DataAnnotations.Key]
        public uint FormID { get; set; }
        public ushort Flags { get; set; }
        public uint Type { get; set; }
        public float Gravity { get; set; }
        public float Speed { get; set; }
        public float Range { get; set; }
        public uint Light { get; set; }
        public uint Muzzleflash { get; set; }
        public float Explosionproximitytrigger { get; set; }
        public float Explosiontimertrigger { get; set; }
        public uint Explosion { get; set; }
        public uint Sound { get; set; }
        public float Muzzleflashduration { get; set; }
        public float Fadeduration { get; set; }
        public float Impactforce { get; set; }
        public uint Countdownsound { get; set; }
        public uint Disablesound { get; set; }
        public uint Defaultweaponsource { get; set; }
        public float Conespread { get; set; }
        public float Collisionradius { get; set; }
        public float Lifetime { get; set; }
        public float Relaunchinterval { get; set; }
        public uint Decaldata { get; set; }
        public uint Collisionlayer { get; set; }
        public byte Tracerfrequency { get; set; }
        public uint Vatsprojectile { get; set; }
    }
}
