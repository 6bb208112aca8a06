using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Object modification record. DATA holds the counts, the form type the mod attaches to, the
/// attach point and parent slots, then the includes and the properties.
/// </summary>
public class OMOD : TESForm
{
    public OMOD() : base()
    {
    }

    public OMOD(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    /// <summary>The record type a mod attaches to, as its packed four-character signature.</summary>
    public enum OModFormType : uint
    {
        None = 0,
        ARMO = 0x4F4D5241,
        NPC_ = 0x5F43504E,
        WEAP = 0x50414557,
        MSTT = 0x5454534D,
        Weapon = WEAP,
        OMODType_WEAP = WEAP,
    }

    public enum OmodValueType : byte
    {
        Int = 0,
        Float = 1,
        Bool = 2,
        FormIdInt = 4,
        FormIdFloat = 6,
    }

    public enum OmodFunctionTypeNumeric : byte
    {
        Set = 0,
        MulAdd = 1,
        Add = 2,
    }

    public enum WeaponProperties : ushort
    {
        SecondaryDamage = 7,
        AttackDamage = 28,
        Weight = 30,
        ActorValues = 40,
        NumProjectiles = 45,
        CritDamage = 52,
        DamageTypeValues = 59,
        Enchantments = 60,
        DamageBonusMult = 61,
        WeightMultiplier = 62,
    }

    public enum ArmorProperties : ushort
    {
        Weight = 4,
        ModFlatArmorRating = 6,
        ModArmorResist = 9,
        ActorValues = 10,
        WeightMultiplier = 14,
    }

    public enum ActorProperties : ushort
    {
        Keywords = 0,
    }

    public class OmodInclude
    {
        public uint Mod { get; set; }
        public byte MinimumLevel { get; set; }
        public bool Optional { get; set; }
        public bool DontUseAll { get; set; }
    }

    public class OmodProperty
    {
        public OmodValueType ValueType { get; set; }
        public byte FunctionType { get; set; }
        public ushort Property { get; set; }
        /// <summary>Read by ValueType: a float for Float and FormIdFloat, otherwise a whole number.</summary>
        public double Value1 { get; set; }
        public double Value2 { get; set; }
        /// <summary>Value1 as a FormID, for the FormID value types.</summary>
        public uint Value1FormID => ValueType is OmodValueType.FormIdInt or OmodValueType.FormIdFloat ? (uint)Value1 : 0;
        public uint CurveTable { get; set; }
        public uint Curvetable { get => CurveTable; set => CurveTable = value; }
        public WeaponProperties WeaponProperty => (WeaponProperties)Property;
        public ArmorProperties ArmorProperty => (ArmorProperties)Property;
        public ActorProperties ActorProperty => (ActorProperties)Property;
        public uint MovableProperty => Property;
        public uint NoneProperty => Property;
    }

    public class OmodData
    {
        public OModFormType FormTypeSig { get; set; }
        public uint AttachPoint { get; set; }
        public List<uint> AttachParentSlots { get; set; } = new();
        public List<OmodInclude> Includes { get; set; } = new();
        public List<OmodProperty> Properties { get; set; } = new();
    }

    public string Name { get; set; }

    public OmodData Data { get; set; }

    /// <summary>MNAM: keywords of the items the mod may attach to.</summary>
    public List<uint> TargetKeywords { get; set; } = new();

    /// <summary>A collection carries only includes: other mods picked from, and no properties of its own.</summary>
    public bool IsModCollection => Data != null && Data.Properties.Count == 0 && Data.Includes.Count > 0;

    public OModFormType FormTypeSig => Data?.FormTypeSig ?? OModFormType.None;

    public List<OmodProperty> Properties => Data?.Properties;

    public override void Load()
    {
        foreach (var field in GetFields())
        {
            switch (field.Signature)
            {
                case "EDID":
                    EditorId = field.Reader.ReadNullTerminatedString();
                    break;
                case "FULL":
                    Name = field.ReadDisplayString();
                    break;
                case "DATA":
                    Data = ReadData(field.Reader);
                    break;
                case "MNAM":
                    for (int i = 0; i < field.Length / 4; i++) TargetKeywords.Add(field.Reader.ReadUInt32());
                    break;
                default:
                    ESMImporter.ReportMissingField(field.Signature, Signature);
                    field.Reader.ReadBytes(field.Length);
                    break;
            }
        }
    }

    private static OmodData ReadData(BinaryReader r)
    {
        var data = new OmodData();
        uint includes = r.ReadUInt32();
        uint properties = r.ReadUInt32();
        r.ReadBytes(2);
        data.FormTypeSig = (OModFormType)r.ReadUInt32();
        r.ReadBytes(2); // max rank, level tier offset
        data.AttachPoint = r.ReadUInt32();
        uint slots = r.ReadUInt32();
        for (int i = 0; i < slots; i++) data.AttachParentSlots.Add(r.ReadUInt32());
        uint items = r.ReadUInt32();
        r.ReadBytes((int)items * 8);
        for (int i = 0; i < includes; i++)
            data.Includes.Add(new OmodInclude { Mod = r.ReadUInt32(), MinimumLevel = r.ReadByte(), Optional = r.ReadByte() != 0, DontUseAll = r.ReadByte() != 0 });
        for (int i = 0; i < properties; i++)
        {
            var p = new OmodProperty { ValueType = (OmodValueType)r.ReadByte() };
            r.ReadBytes(3);
            p.FunctionType = r.ReadByte();
            r.ReadBytes(3);
            p.Property = r.ReadUInt16();
            r.ReadBytes(2);
            bool isFloat = p.ValueType is OmodValueType.Float or OmodValueType.FormIdFloat;
            p.Value1 = p.ValueType == OmodValueType.Float ? r.ReadSingle() : r.ReadUInt32();
            p.Value2 = isFloat ? r.ReadSingle() : r.ReadUInt32();
            p.CurveTable = r.ReadUInt32();
            data.Properties.Add(p);
        }
        return data;
    }
}
