/*
 * Parses a body part data record from its subrecord fields into a record-level model group and an
 * ordered list of body part entries. Load walks the fields in file order. EDID sets the editor id,
 * any signature in MODL.Tags goes to Modelgroup, and every other signature is dispatched in the
 * switch. The private activeBodyPart holds the entry that later fields write into, so the order of
 * the fields decides which entry each value lands on. BPND is read as a fixed layout in which some
 * members are present only at or above given FormVersion values. Unrecognized signatures are
 * reported and their bytes are read past before each field is checked.
 */
#region

using System.Collections.Generic;
using System.IO;
using System.Linq;
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.ESM.ESMProcessor;

#endregion

namespace Server76.Logic.ESM.Signatures;

/// <summary>
///     A Body Part Data form type (BPTD)
/// </summary>
public class BPTD : ESMProcessor.TESForm
{
    /// <summary>
    /// Entry currently being filled. A BPVB field sets it; BPTN, BPNN or BPNT set it only when no
    /// entry exists yet. Every later per-entry field writes into it.
    /// </summary>
    private BodypartslistStruct activeBodyPart;

    /// <summary>
    /// Receives every field whose signature is in MODL.Tags. This is record level and separate from
    /// each entry's own Modelinformation.
    /// </summary>
    public MODL Modelgroup { get; set; } = new();

    /// <summary>
    /// Entries in the order their starting fields appear. Each entry is the same object that
    /// activeBodyPart points at while it is being filled, so writes through activeBodyPart show up
    /// here.
    /// </summary>
    public List<BodypartslistStruct> Bodypartslist { get; set; } = [];

    public BPTD()
    {
    }

    /// <summary>
    /// Passes the signature, reader and base offset to TESForm. Fields are parsed only when Load is
    /// called.
    /// </summary>
    public BPTD(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    #region IRecord Members

    public override void Load()
    {
        // Each field returned here carries its own Signature, Length and Reader, and every branch
        // below reads from that Reader.
        var fielddata = GetFields();
        foreach (var field in fielddata)
        {
            // EDID and the model tags are tested before the switch, so a signature listed in
            // MODL.Tags never reaches the per-entry cases.
            if (field.Signature is "EDID")
            {
                EditorId = field.Reader.ReadNullTerminatedString();
            }
            else if (MODL.Tags.Contains(field.Signature))
            {
                Modelgroup.Load(field.Reader, field.Signature, this);
            }
            else
            {
                switch (field.Signature)
                {
                    // BPVB always opens a new entry, adds it and makes it active, so the fields
                    // that follow belong to it until the next BPVB.
                    case "BPVB":
                        activeBodyPart = new BodypartslistStruct();
                        Bodypartslist.Add(activeBodyPart);
                        activeBodyPart.Bonename = field.Reader.ReadNullTerminatedString(0);
                        break;
                    // BPTN, BPNN and BPNT create and register an entry only when none is active.
                    // This lets a record whose first entry has no BPVB still collect these values.
                    case "BPTN":
                        if (activeBodyPart is null)
                        {
                            activeBodyPart = new BodypartslistStruct();
                            Bodypartslist.Add(activeBodyPart);
                        }

                        activeBodyPart.Partname = field.ReadDisplayString();
                        break;
                    case "BPNN":
                        if (activeBodyPart is null)
                        {
                            activeBodyPart = new BodypartslistStruct();
                            Bodypartslist.Add(activeBodyPart);
                        }

                        activeBodyPart.Partnode = field.Reader.ReadNullTerminatedString();
                        break;
                    case "BPNT":
                        if (activeBodyPart is null)
                        {
                            activeBodyPart = new BodypartslistStruct();
                            Bodypartslist.Add(activeBodyPart);
                        }

                        activeBodyPart.Vatstarget = field.Reader.ReadNullTerminatedString();
                        break;
                    // BPND has a 71-byte prefix: a float, six uints, six floats, two uints, a
                    // float, three bytes and the four-byte actor value. Then come two bytes, an
                    // optional byte, five bytes and an optional 16-byte block. FormVersion 100
                    // reads 95 bytes, 95 to 99 read 94, and 0 to 94 read 78.
                    case "BPND":
                        // Replaces the default instance the entry was created with, so a second
                        // BPND on the same entry overwrites the earlier node data.
                        activeBodyPart.Bodypartnodedata = new BodypartnodedataStruct();
                        activeBodyPart.Bodypartnodedata.Damagemult = field.Reader.ReadSingle();
                        activeBodyPart.Bodypartnodedata.Explodabledebris = field.Reader.ReadUInt32();
                        activeBodyPart.Bodypartnodedata.Explodableexplosion = field.Reader.ReadUInt32();
                        activeBodyPart.Bodypartnodedata.Explodabledebrisscale = field.Reader.ReadUInt32();
                        activeBodyPart.Bodypartnodedata.Severabledebris = field.Reader.ReadUInt32();
                        activeBodyPart.Bodypartnodedata.Severableexplosion = field.Reader.ReadUInt32();
                        activeBodyPart.Bodypartnodedata.Severabledebrisscale = field.Reader.ReadUInt32();
                        activeBodyPart.Bodypartnodedata.Cutmin = field.Reader.ReadSingle();
                        activeBodyPart.Bodypartnodedata.Cutmax = field.Reader.ReadSingle();
                        activeBodyPart.Bodypartnodedata.Cutradius = field.Reader.ReadSingle();
                        activeBodyPart.Bodypartnodedata.Goreeffectsrotatex = field.Reader.ReadSingle();
                        activeBodyPart.Bodypartnodedata.Goreeffectsrotatey = field.Reader.ReadSingle();
                        activeBodyPart.Bodypartnodedata.Cuttesselation = field.Reader.ReadSingle();
                        activeBodyPart.Bodypartnodedata.Severableimpactdataset = field.Reader.ReadUInt32();
                        activeBodyPart.Bodypartnodedata.Explodableimpactdataset = field.Reader.ReadUInt32();
                        activeBodyPart.Bodypartnodedata.Explodablelimbreplacementscale = field.Reader.ReadSingle();
                        activeBodyPart.Bodypartnodedata.Flags = field.Reader.ReadByte();
                        // Parttype is stored as int but read from a single byte, so its value is 0
                        // to 255.
                        activeBodyPart.Bodypartnodedata.Parttype = field.Reader.ReadByte();
                        activeBodyPart.Bodypartnodedata.Healthpercent = field.Reader.ReadByte();
                        if (FormVersion >= 0)
                        {
                            // Read as a signed 32-bit integer and reinterpreted as uint, so a
                            // stored -1 becomes 4294967295.
                            activeBodyPart.Bodypartnodedata.Actorvalue = (uint)field.Reader.ReadInt32();
                        }
                        else if (FormVersion == 78)
                        {
                            activeBodyPart.Bodypartnodedata.Actorvalue = field.Reader.ReadUInt32();
                        }

                        activeBodyPart.Bodypartnodedata.Tohitchance = field.Reader.ReadByte();
                        activeBodyPart.Bodypartnodedata.Explodableexplosionchance = field.Reader.ReadByte();
                        // This byte is present only from FormVersion 100. For lower versions
                        // Nonlethaldismembermantchance stays 0 and the next byte is
                        // Severabledebriscount.
                        if (FormVersion >= 100)
                        {
                            activeBodyPart.Bodypartnodedata.Nonlethaldismembermantchance = field.Reader.ReadByte();
                        }

                        activeBodyPart.Bodypartnodedata.Severabledebriscount = field.Reader.ReadByte();
                        activeBodyPart.Bodypartnodedata.Explodabledebriscount = field.Reader.ReadByte();
                        activeBodyPart.Bodypartnodedata.Severabledecalcount = field.Reader.ReadByte();
                        activeBodyPart.Bodypartnodedata.Explodabledecalcount = field.Reader.ReadByte();
                        activeBodyPart.Bodypartnodedata.Geometrysegmentindex = field.Reader.ReadByte();
                        // The on-cripple block of four form ids is read only from FormVersion 95.
                        // Below that, Oncripple stays null on the freshly created node data.
                        if (FormVersion >= 95)
                        {
                            activeBodyPart.Bodypartnodedata.Oncripple = new OncrippleStruct();
                            activeBodyPart.Bodypartnodedata.Oncripple.Artobject = field.Reader.ReadUInt32();
                            activeBodyPart.Bodypartnodedata.Oncripple.Debris = field.Reader.ReadUInt32();
                            activeBodyPart.Bodypartnodedata.Oncripple.Explosion = field.Reader.ReadUInt32();
                            activeBodyPart.Bodypartnodedata.Oncripple.Impactdataset = field.Reader.ReadUInt32();
                        }

                        break;
                    // NAM1 through DNAM write to the active entry without creating one, so they
                    // rely on an earlier BPVB, BPTN, BPNN or BPNT field in the same record.
                    case "NAM1":
                        activeBodyPart.Limbreplacementmodel = field.Reader.ReadNullTerminatedString();
                        break;
                    case "NAM4":
                        activeBodyPart.Goreeffectstargetbone = field.Reader.ReadNullTerminatedString();
                        break;
                    case "NAM5":
                        // Loads into the active entry's own MODL, which is created together with
                        // the entry, not into the record-level Modelgroup.
                        activeBodyPart.Modelinformation.Load(field.Reader, field.Signature, this);
                        break;
                    case "ENAM":
                        activeBodyPart.Hitreactionstart = field.Reader.ReadNullTerminatedString();
                        break;
                    case "FNAM":
                        activeBodyPart.Hitreactionend = field.Reader.ReadNullTerminatedString();
                        break;
                    case "BNAM":
                        activeBodyPart.Dismemberbloodart = field.Reader.ReadUInt32();
                        break;
                    case "INAM":
                        activeBodyPart.Bloodimpactmaterialtype = field.Reader.ReadUInt32();
                        break;
                    case "JNAM":
                        activeBodyPart.Oncripplebloodimpactmaterialtype = field.Reader.ReadUInt32();
                        break;
                    case "CNAM":
                        activeBodyPart.Meatcaptextureset = field.Reader.ReadUInt32();
                        break;
                    case "NAM2":
                        activeBodyPart.Collartextureset = field.Reader.ReadUInt32();
                        break;
                    case "DNAM":
                        activeBodyPart.Twistvariableprefix = field.Reader.ReadNullTerminatedString();
                        break;
                    default:
                        // Unknown signatures are reported against this record. Then the whole
                        // Length is read so that the field's payload is consumed before Check
                        // runs.
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                }
            }

            // Called once for every field after its payload has been read, whichever branch
            // handled it.
            field.Check();
        }
    }

    #endregion

    #region Nested type: BodypartnodedataStruct

    /// <summary>
    /// Node data filled from BPND in read order. FormID is marked as a DataAnnotations key, and
    /// Load never assigns it.
    /// </summary>
    public class BodypartnodedataStruct
    {
        [System.ComponentModel.DataAnnotations.Key]
        public uint FormID { get; set; }

        public float Damagemult { get; set; }

        public uint Explodabledebris { get; set; }

        public uint Explodableexplosion { get; set; }

        public uint Explodabledebrisscale { get; set; }

        public uint Severabledebris { get; set; }

        public uint Severableexplosion { get; set; }

        public uint Severabledebrisscale { get; set; }

        public float Cutmin { get; set; }

        public float Cutmax { get; set; }

        public float Cutradius { get; set; }

        public float Goreeffectsrotatex { get; set; }

        public float Goreeffectsrotatey { get; set; }

        public float Cuttesselation { get; set; }

        public uint Severableimpactdataset { get; set; }

        public uint Explodableimpactdataset { get; set; }

        public float Explodablelimbreplacementscale { get; set; }

        public byte Flags { get; set; }

        public int Parttype { get; set; }

        public byte Healthpercent { get; set; }

        public uint Actorvalue { get; set; }

        public byte Tohitchance { get; set; }

        public byte Explodableexplosionchance { get; set; }

        public byte Nonlethaldismembermantchance { get; set; }

        public byte Severabledebriscount { get; set; }

        public byte Explodabledebriscount { get; set; }

        public byte Severabledecalcount { get; set; }

        public byte Explodabledecalcount { get; set; }

        public byte Geometrysegmentindex { get; set; }

        public OncrippleStruct Oncripple { get; set; }
    }

    #endregion

    #region Nested type: BodypartslistStruct

    /// <summary>
    /// One body part entry built from consecutive fields. Bodypartnodedata and Modelinformation are
    /// non-null from construction, so NAM5 can load without a null check.
    /// </summary>
    public class BodypartslistStruct
    {
        [System.ComponentModel.DataAnnotations.Key]
        public uint FormID { get; set; }

        public string Bonename { get; set; }

        public string Partname { get; set; }

        public string Partnode { get; set; }

        public string Vatstarget { get; set; }

        public string Limbreplacementmodel { get; set; }

        public string Goreeffectstargetbone { get; set; }

        public string Hitreactionstart { get; set; }

        public string Hitreactionend { get; set; }

        public uint Dismemberbloodart { get; set; }

        public uint Bloodimpactmaterialtype { get; set; }

        public uint Oncripplebloodimpactmaterialtype { get; set; }

        public uint Meatcaptextureset { get; set; }

        public uint Collartextureset { get; set; }

        public string Twistvariableprefix { get; set; }

        public BodypartnodedataStruct Bodypartnodedata { get; set; } = new();

        public MODL Modelinformation { get; set; } = new();
    }

    #endregion

    #region Nested type: OncrippleStruct

    /// <summary>
    /// Filled from BPND only at FormVersion 95 or above. Load sets Artobject, Debris, Explosion and
    /// Impactdataset; Debrisscale, Debriscount and Decalcount keep their default values.
    /// </summary>
    public class OncrippleStruct
    {
        [System.ComponentModel.DataAnnotations.Key]
        public uint FormID { get; set; }

        public uint Artobject { get; set; }

        public uint Debris { get; set; }

        public uint Explosion { get; set; }

        public uint Impactdataset { get; set; }

        public float Debrisscale { get; set; }

        public byte Debriscount { get; set; }

        public byte Decalcount { get; set; }
    }

    #endregion
}
