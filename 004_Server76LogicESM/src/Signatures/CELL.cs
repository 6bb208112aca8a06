/*
 * Parses a world cell record's subrecords into grid coordinates, flags, water, ownership,
 * lighting, region and precombined-reference data, plus an optional height map. Load switches on
 * each field's signature. It reads fixed-size values directly and loops up to the field length for
 * variable-length lists. Some values are filled but marked to be ignored by serializers, and a
 * group of signatures is skipped without being stored. Regions and Waterdata are created lazily on
 * first read, and ShallowClone copies the record member by member, sharing nested objects with the
 * source.
 */
#region

using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Server76.Common;
using Server76.Common.Storage;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.ESM.ESMProcessor;

#endregion

namespace Server76.Logic.ESM.Signatures;

using Common = Server76.Common;

/// <summary>
///     A cell is a portion of the game Fallout 76 world divided into discrete chunks for efficiency reasons.
/// </summary>
public class CELL : ESMProcessor.TESForm
{
    /// <summary>
    /// Backing field for Regions. It stays null until the first read or set.
    /// </summary>
    private List<uint> _regions;

    private CellWaterdataStruct _waterdata;

    /// <summary>
    /// MemberwiseClone copies references, not the objects they point to. If Regions, Waterdata or
    /// heightMapData already exist, the clone shares them, so adding to the clone's Regions also
    /// changes the source's list.
    /// </summary>
    public CELL ShallowClone()
    {
        return (CELL)MemberwiseClone();
    }

    public string Durl { get; set; }

    public ATXFLAG Atxflags { get; set; }

    public string Name { get; set; }

    public Common.Common.CellFlags Flags { get; set; }

    public uint Inpreviousfileof { get; set; }

    [IndexAttribute(false)]
    public int CellX { get; set; }

    [IndexAttribute(false)]
    public int CellY { get; set; }

    /// <summary>
    /// Set only when an XCLC field supplies CellX, CellY and Landflags. This tells a real grid
    /// position of 0,0 apart from a cell that had no XCLC.
    /// </summary>
    [IndexAttribute(false)]
    public bool HasCellData { get; set; }

    public Common.Common.LandFlags Landflags { get; set; }

    /// <summary>
    /// Excluded from DataContract and Json.NET serialization, though Load still fills it.
    /// </summary>
    [System.Runtime.Serialization.IgnoreDataMember]
    [JsonIgnore]
    [Ignore]
    public byte Precombinedobjectlevelxy { get; set; }

    public byte Precombinedobjectlevelz { get; set; }

    [System.Runtime.Serialization.IgnoreDataMember]
    [JsonIgnore]
    [Ignore]
    public uint Lightingtemplate { get; set; }

    // Water
    public float Waterheight { get; set; }

    public uint Watertype { get; set; }

    public List<uint> Regions
    {
        // Creates and keeps an empty list on the first read, so XCLR parsing can call Add without
        // a null check. Setting it to null makes the next read create a fresh list.
        get => _regions ?? (_regions = []);
        set => _regions = value;
    }

    [IndexAttribute]
    public uint Location { get; set; }

    public CellWaterdataStruct Waterdata
    {
        // Same lazy creation as Regions, so XWCN and XWCU can write into the water data in either
        // order.
        get => _waterdata ?? (_waterdata = new CellWaterdataStruct());
        set => _waterdata = value;
    }

    public OwnerStruct Owner { get; set; }

    public int Ownerfactionrank { get; set; }

    public uint Locklist { get; set; }

    public InteriorlodStruct Interiorlod { get; set; }

    public string Waterenvmap { get; set; }

    public uint Weatherfromregion { get; set; }

    [System.Runtime.Serialization.IgnoreDataMember]
    [JsonIgnore]
    [Ignore]
    public uint Acousticspace { get; set; }

    public uint Encounterzone { get; set; }

    public uint Musictype { get; set; }

    [System.Runtime.Serialization.IgnoreDataMember]
    [JsonIgnore]
    [Ignore]
    public uint Imagespace { get; set; }

    public uint Godrays { get; set; }

    #region Lookup category: Lists

    [System.Runtime.Serialization.IgnoreDataMember]
    [JsonIgnore]
    [Ignore]
    public uint Physicsreferences { get; set; }

    public CombinedreferencesStruct Combinedreferences { get; set; }

    public EnablestateparentsStruct Enablestateparents { get; set; }

    #endregion

    #region Lookup category: HeightMap

    public HeightMapData heightMapData { get; set; }

    #endregion

    #region HeightMap

    /// <summary>
    /// Height map from MHDT: a float offset plus 1024 bytes. Rows is preallocated at that size so
    /// that Load can fill it by index.
    /// </summary>
    public class HeightMapData
    {
        public float Offset { get; set; }

        public byte[] Rows { get; set; } = new byte[1024];
    }

    #endregion

    #region Nested type: CellWaterdataStruct

    public class CellWaterdataStruct
    {
        private List<CellWatervelocityStruct> _watervelocities;

        public uint Datacount { get; set; }

        public List<CellWatervelocityStruct> Watervelocities
        {
            get => _watervelocities ?? (_watervelocities = []);
            set => _watervelocities = value;
        }
    }

    #endregion

    #region Nested type: CellWatervelocityStruct

    public class CellWatervelocityStruct
    {
        public float Xoffset { get; set; }

        public float Yoffset { get; set; }

        public float Zoffset { get; set; }

        public float Unknown { get; set; }
    }

    #endregion

    #region Nested type: InteriorlodStruct

    public class InteriorlodStruct
    {
        public uint Worldspace { get; set; }

        public float Offsetx { get; set; }

        public float Offsety { get; set; }

        public float Offsetz { get; set; }
    }

    #endregion

    #region Nested type: CombinedreferencesStruct

    /// <summary>
    /// Filled from XCRI. Meshes holds exactly Meshescount items, while References is filled by
    /// reading to the end of the field, not by Referencescount.
    /// </summary>
    public class CombinedreferencesStruct
    {
        public ulong Meshescount { get; set; }

        public ulong Referencescount { get; set; }

        public List<MeshStruct> Meshes { get; set; }

        public List<ReferenceStruct> References { get; set; }
    }

    #endregion

    #region Nested type: MeshStruct

    public class MeshStruct
    {
        public uint Combinedmesh { get; set; }
    }

    #endregion

    #region Nested type: ReferenceStruct

    public class ReferenceStruct
    {
        public uint Reference { get; set; }

        public uint Combinedmesh { get; set; }
    }

    #endregion

    #region Nested type: EnablestateparentsStruct

    public class EnablestateparentsStruct
    {
        public uint PrevisGenerationVersion { get; set; }

        public List<uint> References { get; set; }
    }

    #endregion

    #region IRecord Members

    public CELL()
    {
    }

    public CELL(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    public override void Load()
    {
        var fielddata = GetFields();
        foreach (var field in fielddata)
        {
            switch (field.Signature)
            {
                case "EDID":
                    EditorId = field.Reader.ReadNullTerminatedString();
                    break;
                case "DURL":
                    Durl = field.Reader.ReadNullTerminatedString();
                    break;
                case "XALG":
                    // ReadULong is given the field length, and the result is cast to the ATXFLAG
                    // flags type.
                    Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length);
                    break;
                case "MHDT":
                    // The MHDT payload is read as 4 + 1024 = 1028 bytes: the offset float, then
                    // one byte for each Rows slot.
                    heightMapData = new HeightMapData();
                    heightMapData.Offset = field.Reader.ReadSingle();
                    for (var i = 0; i < 1024; i++)
                    {
                        heightMapData.Rows[i] = field.Reader.ReadByte();
                    }

                    break;
                case "FULL":
                    Name = field.ReadDisplayString();
                    break;
                case "DATA":
                    // The flag width depends on FormVersion: 187 and below read two bytes, higher
                    // versions read four. For example, FormVersion 187 reads Int16 and 188 reads
                    // Int32.
                    if (FormVersion <= 187)
                    {
                        Flags = (Common.Common.CellFlags)field.Reader.ReadInt16();
                    }
                    else
                    {
                        Flags = (Common.Common.CellFlags)field.Reader.ReadInt32();
                    }

                    break;
                // These signatures are handed to TypeHelpers.Skip and not stored, which keeps them
                // out of the missing-field report.
                case "VISI":
                case "XILS":
                case "RDES":
                case "PCMB":
                case "XCPF":
                case "CII0":
                case "CIDH":
                    Common.TypeHelpers.Skip(field.Reader);
                    break;
                case "RVIS":
                    Inpreviousfileof = field.Reader.ReadUInt32();
                    break;
                case "XCLC":
                    CellX = field.Reader.ReadInt32();
                    CellY = field.Reader.ReadInt32();
                    Landflags = (Common.Common.LandFlags)field.Reader.ReadInt32();
                    HasCellData = true;
                    break;
                case "XCLL":
                    // The XCLL payload is read by length and discarded.
                    field.Reader.ReadBytes(field.Length);
                    break;
                case "CNAM":
                    Precombinedobjectlevelxy = field.Reader.ReadByte();
                    break;
                case "ZNAM":
                    Precombinedobjectlevelz = field.Reader.ReadByte();
                    break;
                case "LTMP":
                    Lightingtemplate = field.Reader.ReadUInt32();
                    break;
                // Water
                case "XCLW":
                    Waterheight = field.Reader.ReadSingle();
                    break;
                case "XCWT":
                    Watertype = field.Reader.ReadUInt32();
                    break;
                case "XCLR":
                    // Appends 4-byte form ids until the stream reaches the field length, so a
                    // 12-byte XCLR adds three regions.
                    while (field.Reader.BaseStream.Position < field.Length)
                    {
                        Regions.Add(field.Reader.ReadUInt32());
                    }

                    break;
                case "XLCN":
                    Location = field.Reader.ReadUInt32();
                    break;
                case "XWCN":
                    Waterdata.Datacount = field.Reader.ReadUInt32();
                    break;
                case "XWCU":
                    // Each velocity entry is four floats, 16 bytes, so a 32-byte XWCU adds two
                    // entries. Datacount from XWCN is stored separately and does not bound this
                    // loop.
                    while (field.Reader.BaseStream.Position < field.Length)
                    {
                        var waterdata = new CellWatervelocityStruct();
                        waterdata.Xoffset = field.Reader.ReadSingle();
                        waterdata.Yoffset = field.Reader.ReadSingle();
                        waterdata.Zoffset = field.Reader.ReadSingle();
                        waterdata.Unknown = field.Reader.ReadSingle();
                        Waterdata.Watervelocities.Add(waterdata);
                    }

                    break;
                case "XOWN":
                    // Only the Owner member of OwnerStruct is set from XOWN.
                    Owner = new OwnerStruct();
                    Owner.Owner = field.Reader.ReadUInt32();
                    break;
                case "XRNK":
                    Ownerfactionrank = field.Reader.ReadInt32();
                    break;
                case "XILL":
                    Locklist = field.Reader.ReadUInt32();
                    break;
                case "XILW":
                    Interiorlod = new InteriorlodStruct();
                    Interiorlod.Worldspace = field.Reader.ReadUInt32();
                    Interiorlod.Offsetx = field.Reader.ReadSingle();
                    Interiorlod.Offsety = field.Reader.ReadSingle();
                    Interiorlod.Offsetz = field.Reader.ReadSingle();
                    break;
                case "XWEM":
                    Waterenvmap = field.Reader.ReadNullTerminatedString();
                    break;
                case "XCCM":
                    Weatherfromregion = field.Reader.ReadUInt32();
                    break;
                case "XCAS":
                    Acousticspace = field.Reader.ReadUInt32();
                    break;
                case "XEZN":
                    Encounterzone = field.Reader.ReadUInt32();
                    break;
                case "XCMO":
                    Musictype = field.Reader.ReadUInt32();
                    break;
                case "XCIM":
                    Imagespace = field.Reader.ReadUInt32();
                    break;
                case "XGDR":
                    Godrays = field.Reader.ReadUInt32();
                    break;
                case "XPRI":
                    Physicsreferences = field.Reader.ReadUInt32();
                    break;
                case "XCRI":
                    // An empty XCRI is not parsed. continue moves to the next field, skipping
                    // Check for this one and leaving Combinedreferences null.
                    if (field.Length == 0)
                    {
                        continue;
                    }

                    Combinedreferences = new CombinedreferencesStruct();
                    // Two 8-byte counts come first. Each mesh is a 4-byte id plus 4 skipped bytes,
                    // and each reference is 16 bytes: id, 4 skipped, mesh id, 4 skipped. With
                    // Meshescount 2, the references start at byte 32.
                    Combinedreferences.Meshescount = field.Reader.ReadUInt64();
                    Combinedreferences.Referencescount = field.Reader.ReadUInt64();
                    Combinedreferences.Meshes = [];
                    for (ulong i = 0; i < Combinedreferences.Meshescount; i++)
                    {
                        MeshStruct mesh = new();
                        mesh.Combinedmesh = field.Reader.ReadUInt32();
                        field.Reader.ReadBytes(4);
                        Combinedreferences.Meshes.Add(mesh);
                    }

                    Combinedreferences.References = [];
                    while (field.Reader.BaseStream.Position < field.Length)
                    {
                        ReferenceStruct reference = new();
                        reference.Reference = field.Reader.ReadUInt32();
                        field.Reader.ReadBytes(4);
                        reference.Combinedmesh = field.Reader.ReadUInt32();
                        field.Reader.ReadBytes(4);
                        Combinedreferences.References.Add(reference);
                    }

                    break;
                case "XCRP":
                    // Same empty-field rule as XCRI: continue skips Check and leaves
                    // Enablestateparents null.
                    if (field.Length == 0)
                    {
                        continue;
                    }

                    Enablestateparents = new EnablestateparentsStruct();
                    // A 4-byte version is followed by 4-byte reference ids up to the end of the
                    // field, so a 16-byte XCRP yields three references.
                    Enablestateparents.PrevisGenerationVersion = field.Reader.ReadUInt32();
                    Enablestateparents.References = [];
                    while (field.Reader.BaseStream.Position < field.Length)
                    {
                        Enablestateparents.References.Add(field.Reader.ReadUInt32());
                    }

                    break;
                // NAVH is recognized so it is not reported as missing, but no bytes are read from
                // it before Check.
                case "NAVH":
                    break;
                default:
                    // Unknown signatures are reported against this record, and their full Length
                    // is read before Check.
                    ESMImporter.ReportMissingField(field.Signature, Signature);
                    field.Reader.ReadBytes(field.Length);
                    break;
            }

            // Runs after each field except the empty XCRI and XCRP cases, which continue early.
            field.Check();
        }
    }

    #endregion
}
