/*
 * Loads a form with object bounds, placement defaults, an object effect and image-space reference,
 * a DATA block, a damage-type entry and a model group. The DATA and DAMA layouts grow with
 * FormVersion, so each optional value is read only when the version is high enough, and values
 * that are not read keep their defaults. PHST fields are passed over, model tags go to Modelgroup,
 * and unknown signatures are reported and their bytes consumed. Check runs after every field.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.ESM.Signatures
{
    public class EXPL : ESMProcessor.TESForm 
    {
        public ObjectboundsStruct Objectbounds { get; set; }
        public OPDSStruct Objectplacementdefaults { get; set; }
        public string Name { get; set; }
        public uint Objecteffect { get; set; }
        public uint Imagespacemodifier { get; set; }
        public ExplDataStruct Data { get; set; }
        public DamagetypeStruct Damagetype { get; set; }
        /// <summary>
        /// Created up front so model fields can be loaded into it as they appear.
        /// </summary>
        public MODL Modelgroup { get; set; } = new();

        public EXPL() { }

        public EXPL(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

        public override void Load()
        {
            var fields = GetFields();
            foreach (var currentField in fields) {
                switch (currentField.Signature) {
                    case "PHST":
                        // PHST is skipped without reading any of its content.
                        currentField.Reader.Skip();
                        break;
                    case "EDID":
                        EditorId = currentField.Reader.ReadNullTerminatedString();
                        break;
                    case "OBND":
                        Objectbounds = currentField.ReadObjectBounds();
                        break;
                    case "OPDS":
                        Objectplacementdefaults = new OPDSStruct(currentField.Reader);
                        break;
                    case "FULL":
                        Name = currentField.ReadDisplayString();
                        break;
                    case "EITM":
                        Objecteffect = currentField.Reader.ReadUInt32();
                        break;
                    case "MNAM":
                        Imagespacemodifier = currentField.Reader.ReadUInt32();
                        break;
                    case "DATA":
                        // DATA is read strictly in layout order, with version gates adding or
                        // leaving out values; a version 100 form reads Innerradius,
                        // Placedobjautofadedelay and Stagger, but not Damagecurvetable, Spawn or
                        // Baseweapdmgmult.
                        Data = new ExplDataStruct();
                        Data.Light = currentField.Reader.ReadUInt32();
                        Data.Soundone = currentField.Reader.ReadUInt32();
                        Data.Soundtwo = currentField.Reader.ReadUInt32();
                        Data.Impactdataset = currentField.Reader.ReadUInt32();
                        Data.Placedobject = currentField.Reader.ReadUInt32();
                        Data.Spawnprojectile = currentField.Reader.ReadUInt32();
                        // From version 150 the damage curve table sits after the spawn projectile,
                        // moving Force and every later value four bytes further along.
                        if (FormVersion >= 150)
                            Data.Damagecurvetable = currentField.Reader.ReadUInt32();
                        Data.Force = currentField.Reader.ReadSingle();
                        Data.Damage = currentField.Reader.ReadSingle();
                        // Inner radius exists from version 97; older forms go straight from Damage
                        // to Outerradius.
                        if (FormVersion >= 97)
                            Data.Innerradius = currentField.Reader.ReadSingle();
                        Data.Outerradius = currentField.Reader.ReadSingle();
                        Data.Isradius = currentField.Reader.ReadSingle();
                        Data.Verticaloffsetmult = currentField.Reader.ReadSingle();
                        Data.Flags = currentField.Reader.ReadUInt32();
                        Data.Soundlevel = currentField.Reader.ReadInt32();
                        // The autofade delay appears from version 70 and stagger from version 91,
                        // each adding four bytes before the spawn block.
                        if (FormVersion >= 70)
                            Data.Placedobjautofadedelay = currentField.Reader.ReadSingle();
                        if (FormVersion >= 91)
                            Data.Stagger = currentField.Reader.ReadInt32();
                        // From version 112 a 20-byte spawn block follows, made of four floats and
                        // a count.
                        if (FormVersion >= 112) {
                            Data.Spawn = new SpawnStruct {
                                X = currentField.Reader.ReadSingle(),
                                Y = currentField.Reader.ReadSingle(),
                                Z = currentField.Reader.ReadSingle(),
                                Spreaddegrees = currentField.Reader.ReadSingle(),
                                Count = currentField.Reader.ReadUInt32()
                            };
                        }
                        // Version 173 and later append a base weapon damage multiplier as the last
                        // value.
                        if (FormVersion >= 173)
                            Data.Baseweapdmgmult = currentField.Reader.ReadSingle();
                        break;
                    case "DAMA":
                        // DAMA holds two 32-bit values, plus a curve table from version 152 on, so
                        // it is 8 bytes before that version and 12 bytes after.
                        Damagetype = new DamagetypeStruct();
                        Damagetype.Damagetype = currentField.Reader.ReadUInt32();
                        Damagetype.Value = currentField.Reader.ReadUInt32();
                        if (FormVersion >= 152) {
                            Damagetype.Curvetable = currentField.Reader.ReadUInt32();
                        }
                        break;
                    default:
                        // Model subrecords are recognised by membership in MODL.Tags rather than
                        // by explicit cases.
                        if (MODL.Tags.Contains(currentField.Signature)) {
                            Modelgroup.Load(currentField.Reader, currentField.Signature, this);
                            break;
                        }
                        ESMImporter.ReportMissingField(currentField.Signature, Signature);
                        currentField.Reader.ReadBytes(currentField.Length);
                        break;
                }
                currentField.Check();
            }
        }
        /// <summary>
        /// Any value skipped by a version gate keeps its default of zero, or null for Spawn.
        /// </summary>
        public class ExplDataStruct 
        {
            [Key] public uint FormID { get; set; }
            public uint Light { get; set; }
            public uint Soundone { get; set; }
            public uint Soundtwo { get; set; }
            public uint Impactdataset { get; set; }
            public uint Placedobject { get; set; }
            public uint Spawnprojectile { get; set; }
            public uint Damagecurvetable { get; set; }
            public float Force { get; set; }
            public float Damage { get; set; }
            public float Innerradius { get; set; }
            public float Outerradius { get; set; }
            public float Isradius { get; set; }
            public float Verticaloffsetmult { get; set; }
            public uint Flags { get; set; }
            public int Soundlevel { get; set; }
            public float Placedobjautofadedelay { get; set; }
            public int Stagger { get; set; }
            public SpawnStruct Spawn { get; set; }
            public float Baseweapdmgmult { get; set; }
        }

        /// <summary>
        /// Spawn offset, spread and count, read only for version 112 and later.
        /// </summary>
        public class SpawnStruct 
        {
            [Key] public uint FormID { get; set; }
            public float X { get; set; }
            public float Y { get; set; }
            public float Z { get; set; }
            public float Spreaddegrees { get; set; }
            public uint Count { get; set; }
        }

        /// <summary>
        /// Curvetable stays zero for forms below version 152.
        /// </summary>
        public class DamagetypeStruct 
        {
            [Key] public uint FormID { get; set; }
            public uint Damagetype { get; set; }
            public uint Value { get; set; }
            public uint Curvetable { get; set; }
        }
    }
}
