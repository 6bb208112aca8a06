/*
 * Parses one RACE record's binary subrecords into typed properties and nested data classes. Load
 * walks the list returned by GetFields in order and switches on each four-character signature.
 * Most cases read one value from the field's reader, some fill lists until the field's end, and
 * DATA and SPED use FormVersion to pick a byte layout. State carries from one field to the next:
 * MNAM and FNAM set a gender flag that tags later MODL paths, the first BSMS sets InWeights so
 * later BSMS fields are read as bone modifiers, and CTDA parsing may move the loop index itself.
 * Unlisted signatures are reported through ESMImporter and their bytes skipped, and field.Check
 * runs after every field.
 */
using Server76.Common;
using Server76.Common.Storage;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.ESM.Signatures
{
    /// <summary>
    /// Race record built on TESForm. Every property starts at its initializer value and is written
    /// only by Load, so a property whose subrecord never appears keeps its default: zero, null
    /// where there is no initializer, or an empty list or object.
    /// </summary>
    public class RACE : TESForm
    {
        #region Flags

        /// <summary>
        /// Both KSIZ and KWDA fields go to this one object along with their signature, so it
        /// receives the keyword count and the keyword data in turn and must keep that state between
        /// the two calls.
        /// </summary>
        public SubSignatures.KSIZ Keywordslist { get; set; } = new SubSignatures.KSIZ();

        #endregion Flags

        #region String Helpers

        /// <summary>
        /// Set from DURL; it stays null when the record has no DURL field.
        /// </summary>
        public string Groupname { get; set; }
        public uint Animationsound { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Read from SPCT. It is stored separately from Actoreffect, which gains one entry per SPLO
        /// field, and Load never compares the two.
        /// </summary>
        public uint Count { get; set; }
        public uint Skin { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null until an APPR field is parsed. Each APPR replaces
        /// the whole list.
        /// </summary>
        public List<uint> Attachparentslots { get; set; }
        /// <summary>
        /// TINL holds a 2-byte unsigned value, so this is read with ReadUInt16 rather than as a
        /// 4-byte integer.
        /// </summary>
        public ushort Totaltints { get; set; }
        public float Facegenmainclamp { get; set; }
        public float Facegenfaceclamp { get; set; }
        public uint Attackrace { get; set; }
        public uint Bodypartdata { get; set; }
        public uint Aimassistposedata { get; set; }
        public uint Impactmaterialtype { get; set; }
        public uint Impactdataset { get; set; }
        public uint Dismemberbloodart { get; set; }
        public uint Meatcaptextureset { get; set; }
        public uint Collartextureset { get; set; }
        public uint Corpseopensound { get; set; }
        public uint Corpseclosesound { get; set; }
        /// <summary>
        /// Each NAME field overwrites this value, so when a record has several NAME fields only the
        /// last string survives.
        /// </summary>
        public string Bipedobjectnames { get; set; }
        public uint Bipedobjectconditionav { get; set; }
        public int Equipmentflags { get; set; }
        public uint Unarmedweapon { get; set; }
        public uint Lootbag { get; set; }
        /// <summary>
        /// Set from PHTN, and a later PHTN replaces it. The PHWT fields that follow are skipped
        /// whole, so no weights are kept alongside these names.
        /// </summary>
        public string Phonemetargetnames { get; set; }
        public uint Defaultmovementdefaults { get; set; }
        public uint Swimmingmovementdefaults { get; set; }
        public uint Flyingmovementdefaults { get; set; }
        public uint Sneakmovementdefaults { get; set; }
        public uint Morphrace { get; set; }
        public uint Armorrace { get; set; }
        public uint Ewsactorcost { get; set; }
        public uint Subgraphtemplaterace { get; set; }
        public uint Subgraphadditaverace { get; set; }
        /// <summary>
        /// PTOP fills the minimum and NTOP fills the maximum; Load does not check their order
        /// against each other.
        /// </summary>
        public float Idlechattertimemin { get; set; }
        public float Idlechattertimemax { get; set; }
        public string Haircolorlookuptexture { get; set; }
        public string Haircolorextendedlookuptexture { get; set; }
        public uint Dialoguequest { get; set; }
        /// <summary>
        /// Filled from SNAM through ReadDisplayString, the same reader used for FULL and DESC, not
        /// through ReadNullTerminatedString.
        /// </summary>
        public string Comments { get; set; }

        #endregion String Helpers

        #region List Helpers

        /// <summary>
        /// One string per ANAM field, in file order. Unlike Models, no gender suffix is added.
        /// </summary>
        public List<string> ANAMS { get; private set; } = new List<string>();
        public List<uint> Actoreffect { get; set; } = new List<uint>();
        /// <summary>
        /// Has no initializer and stays null until an RBPC field is parsed; each RBPC replaces it
        /// with a new list.
        /// </summary>
        public List<uint> BipedObjectConditions { get; private set; }
        /// <summary>
        /// Filled by VTCK fields with one 4-byte entry per read; repeated VTCK fields keep
        /// appending to the same list.
        /// </summary>
        public List<uint> Voices { get; set; } = new List<uint>();
        public List<uint> Defaulthaircolors { get; set; } = new List<uint>();
        /// <summary>
        /// Gender state carried between subrecords. MNAM sets it and FNAM clears it. It defaults to
        /// false and Load does not reset it, so a MODL read before any MNAM is tagged ":F".
        /// </summary>
        bool isMale;
        public List<string> MODTS { get; private set; } = new List<string>();
        /// <summary>
        /// Each entry is a model path followed by ":M" or ":F", taken from isMale at the moment the
        /// MODL is read. For example, MNAM followed by a MODL of "a.nif" adds "a.nif:M".
        /// </summary>
        public List<string> Models { get; private set; } = new List<string>();
        public List<string> Movementtypenames { get; set; } = new List<string>();
        /// <summary>
        /// One uint per INDX field, appended in file order and not tied to any other list.
        /// </summary>
        public List<uint> INDXS { get; private set; } = new List<uint>();
        /// <summary>
        /// Set by the first BSMS field and never cleared in this class. While it is false, BSMS is
        /// read as weight scales; once true, every later BSMS is read as bone modifiers.
        /// </summary>
        public bool InWeights { get; private set; }
        /// <summary>
        /// Turned on by the first TTGP field. No bytes are read from TTGP itself.
        /// </summary>
        public bool GroupSet { get; private set; }

        #endregion List Helpers

        #region Class Helpers

        /// <summary>
        /// IgnoreDataMember excludes this from data-contract serialization. A BOD2 field replaces
        /// it with a new instance that holds only the first-person flags.
        /// </summary>
        [IgnoreDataMember]
        [Ignore]
        public BipedbodytemplateStruct Bipedbodytemplate { get; set; } = new BipedbodytemplateStruct();
        /// <summary>
        /// Each DATA field replaces this with a new instance. After a DATA, Thin and FemaleThin are
        /// always non-null, but Debrisscale is set only when FormVersion is 96 or higher.
        /// </summary>
        public RaceDataStruct Data { get; set; } = new RaceDataStruct();
        [IgnoreDataMember]
        [Ignore]
        public SkeletaldataStruct Skeletaldata { get; set; } = new SkeletaldataStruct();
        /// <summary>
        /// ATKD, ATKE, ATKW, ATKS, ATKT and CTDA all write here. Attackdata is replaced by each
        /// ATKD, while the other members are lists that grow independently.
        /// </summary>
        public RaceAttacksStruct Attacks { get; set; } = new RaceAttacksStruct();
        public BodydataStruct Bodydata { get; set; } = new BodydataStruct();
        public BehaviorgraphdataStruct Behaviorgraphdata { get; set; } = new BehaviorgraphdataStruct();
        /// <summary>
        /// MTYP sets the movement type, and each SPED replaces Movementdata with a new object laid
        /// out for the record's FormVersion.
        /// </summary>
        public MovementdataoverridesStruct Movementdataoverrides { get; set; } = new MovementdataoverridesStruct();
        /// <summary>
        /// QNAM and ZNAM write into this single object, so when there are several pairs only the
        /// last equip slot and node remain.
        /// </summary>
        public EquipslotsStruct Equipslots { get; set; } = new EquipslotsStruct();
        /// <summary>
        /// SAKD, SGNM, SAPT, STKD and SRAF all write into the one shared Data instance, so later
        /// subgraph entries overwrite the values of earlier ones.
        /// </summary>
        public SubgraphdataStruct Subgraphdata { get; set; } = new SubgraphdataStruct();
        /// <summary>
        /// MSID, MSM0 and MSM1 overwrite the same three members, so only the last index and min/max
        /// names are kept.
        /// </summary>
        public MorphvaluesStruct Morphvalues { get; set; } = new MorphvaluesStruct();
        /// <summary>
        /// Filled by BSMP, BSMB, BSMS and BMMP. Which BSMS branch runs depends on InWeights.
        /// </summary>
        public BonedatasStruct Bonedatas { get; set; } = new BonedatasStruct();
        /// <summary>
        /// Each PRPS field replaces this list instead of appending to it.
        /// </summary>
        public List<RacePropertyStruct> Properties { get; set; } = new List<RacePropertyStruct>();

        #endregion Class Helpers

        #region Class RaceProperty

        /// <summary>
        /// One 12-byte PRPS entry, read in this order: uint actor value, float value, uint curve
        /// table.
        /// </summary>
        public class RacePropertyStruct
        {
            public uint Actorvalue { get; set; }
            public float Value { get; set; }
            public uint Curvetable { get; set; }
        }

        #endregion Class RaceProperty

        #region Nested Classes

        /// <summary>
        /// Filled by the DATA case. Members that the record's FormVersion does not reach keep their
        /// defaults; for example, RaceType stays 0 when FormVersion is below 124.
        /// </summary>
        public class RaceDataStruct
        {
            public uint FormID { get; set; }
            public float Maleheight { get; set; }
            public float Femaleheight { get; set; }
            public float Maledefaultweight { get; set; }
            public float Femaledefaultweight { get; set; }
            public uint Flags { get; set; }
            public float Accelerationrate { get; set; }
            public float Decelerationrate { get; set; }
            public float Size { get; set; }
            public uint Injuredhealthpct { get; set; }
            public int Shieldbipedobject { get; set; }
            public int Bodybipedobject { get; set; }
            public uint Aimangletolerance { get; set; }
            public uint Flightradius { get; set; }
            public float Unknownfloat1 { get; set; }
            public float Unknownfloat2 { get; set; }
            public float Angularaccelerationrate { get; set; }
            public float Angulartolerance { get; set; }
            public uint Flags2 { get; set; }
            public float Unknownfloat4 { get; set; }
            public float Unknownfloat5 { get; set; }
            public float Unknownfloat6 { get; set; }
            public int Pipboybipedobject { get; set; }
            public short Xpvalue { get; set; }
            public float Severabledebrisscale { get; set; }
            public byte Severabledebriscount { get; set; }
            public byte Severabledecalcount { get; set; }
            public float Explodabledebrisscale { get; set; }
            public byte Explodabledebriscount { get; set; }
            public byte Explodabledecalcount { get; set; }
            public uint Severableexplosion { get; set; }
            public uint Severabledebris { get; set; }
            public uint Severableimpactdataset { get; set; }
            public uint Explodableexplosion { get; set; }
            public uint Explodabledebris { get; set; }
            public uint Explodableimpactdataset { get; set; }
            public uint Oncripple { get; set; }
            public uint Subsegmentexplosion { get; set; }
            public float Pitchlimit { get; set; }
            public float Rolllimit { get; set; }
            public ThinStructStruct Thin { get; set; }
            public ThinStructStruct FemaleThin { get; set; }
            public int RaceType { get; set; }
            public DebrisscaleStructStruct Debrisscale { get; set; }
        }

        /// <summary>
        /// Three floats read in thin, muscular, fat order. DATA fills one for male and one for
        /// female, but reads them only when FormVersion is 109 or higher; otherwise both stay at
        /// zero.
        /// </summary>
        public class ThinStructStruct
        {
            public float Thin { get; set; }
            public float Muscular { get; set; }
            public float Fat { get; set; }
        }

        /// <summary>
        /// An 18-byte DATA block: a float scale, two single-byte counts, then three uints. It is
        /// read only when FormVersion is 96 or higher and is null otherwise.
        /// </summary>
        public class DebrisscaleStructStruct
        {
            public float Debrisscale { get; set; }
            public byte Debriscount { get; set; }
            public byte Decalcount { get; set; }
            public uint Explosion { get; set; }
            public uint Debris { get; set; }
            public uint Impactdataset { get; set; }
        }

        public class SkeletonmaleStruct
        {
            public string Skeletalmodel { get; set; }
            public MODL Modelinformation { get; set; } = new MODL();
        }

        /// <summary>
        /// Both gender entries are created up front, so neither is null even when no data is
        /// written into them.
        /// </summary>
        public class SkeletaldataStruct
        {
            public SkeletonmaleStruct Skeletonmale { get; set; } = new SkeletonmaleStruct();
            public SkeletonmaleStruct Skeletonfemale { get; set; } = new SkeletonmaleStruct();
        }

        /// <summary>
        /// The 44-byte ATKD block of ten 4-byte values followed by one int. The members are listed
        /// in the same order the bytes are read.
        /// </summary>
        public class RaceAttackdataStruct
        {
            public float Damagemult { get; set; }
            public float Attackchange { get; set; }
            public uint Attackspell { get; set; }
            public uint Attackflags { get; set; }
            public float Attackangle { get; set; }
            public float Strikeangle { get; set; }
            public float Stagger { get; set; }
            public float Knockdown { get; set; }
            public float Recoverytime { get; set; }
            public float Actionpointsmult { get; set; }
            public int Staggeroffset { get; set; }
        }

        /// <summary>
        /// The list members grow independently, one append per ATKE, ATKW, ATKS or ATKT field, so
        /// their lengths can differ when a field is absent. Attackdata has no initializer and stays
        /// null until an ATKD appears.
        /// </summary>
        public class RaceAttacksStruct
        {
            public RaceAttackdataStruct Attackdata { get; set; }
            public List<string> Attackevent { get; set; } = new List<string>();
            public List<uint> Weaponslot { get; set; } = new List<uint>();
            public List<uint> Requiredslot { get; set; } = new List<uint>();
            public List<string> Description { get; set; } = new List<string>();
            public List<CTDA.ConditionsStruct> Conditions { get; set; } = new List<CTDA.ConditionsStruct>();
        }

        public class BodypartsStruct
        {
            public uint Index { get; set; }
            public MODL Modelgroup { get; set; } = new MODL();
        }

        public class MalebodydataStruct
        {
            public BodypartsStruct Bodyparts { get; set; } = new BodypartsStruct();
        }

        /// <summary>
        /// Male and female entries are both created up front, so neither is null.
        /// </summary>
        public class BodydataStruct
        {
            public MalebodydataStruct Malebodydata { get; set; } = new MalebodydataStruct();
            public MalebodydataStruct Femalebodydata { get; set; } = new MalebodydataStruct();
        }

        public class MalebehaviorStruct
        {
            public MODL Modelgroup { get; set; } = new MODL();
        }

        /// <summary>
        /// Male and female behavior entries are created up front, each with its own MODL instance.
        /// </summary>
        public class BehaviorgraphdataStruct
        {
            public MalebehaviorStruct Malebehavior { get; set; } = new MalebehaviorStruct();
            public MalebehaviorStruct Femalebehavior { get; set; } = new MalebehaviorStruct();
        }

        public class MovementdataoverridesStruct
        {
            public uint Movementtype { get; set; }
            public MovementdataStruct Movementdata { get; set; } = new MovementdataStruct();
        }

        /// <summary>
        /// Standing and Sprint have internal setters and are filled only by the SPED layout for
        /// FormVersion 104 and higher; the other layouts leave them at 0.
        /// </summary>
        public class WalkRunStruct
        {
            public float Walk { get; set; }
            public float Run { get; set; }
            public float Standing { get; internal set; }
            public float Sprint { get; internal set; }
        }

        /// <summary>
        /// Which members SPED fills depends on FormVersion. Pitchrollyaw is set for 28 and below
        /// and for 61 to 103, Pitch, Roll and Yaw for 29 to 60 and for 104 and above. Unknown is
        /// set only for 60 and below, and Unknown1 and Unknown2 only for 29 to 60. Members a layout
        /// does not fill stay null or 0.
        /// </summary>
        public class MovementdataStruct
        {
            public WalkRunStruct Pitchrollyaw { get; set; }
            public WalkRunStruct Left { get; set; }
            public WalkRunStruct Right { get; set; }
            public WalkRunStruct Forward { get; set; }
            public WalkRunStruct Back { get; set; }
            public WalkRunStruct Pitch { get; set; }
            public WalkRunStruct Roll { get; set; }
            public WalkRunStruct Yaw { get; set; }
            public float Unknown { get; set; }
            public float Unknown1 { get; set; }
            public float Unknown2 { get; set; }
        }

        public class EquipslotsStruct
        {
            public uint Equipslot { get; set; }
            public string Node { get; set; }
        }

        public class NeckfatadjustmentscaleStruct
        {
            public float X { get; set; }
            public float Y { get; set; }
        }

        public class HeadpartsStruct
        {
            public uint Index { get; set; }
            public uint Head { get; set; }
        }

        public class RaceIndexStruct
        {
            public int Slot { get; set; }
            public ushort Index { get; set; }
        }

        /// <summary>
        /// Conditions and Templatecolor are created up front, so they are never null on a new
        /// instance, but Index has no initializer and starts as null.
        /// </summary>
        public class OptionsStruct
        {
            public RaceIndexStruct Index { get; set; }
            public string Name { get; set; }
            public ushort Flags { get; set; }
            public string Textures { get; set; }
            public int Blendoperation { get; set; }
            public float Default { get; set; }
            public CTDA Conditions { get; set; } = new CTDA();
            public List<TemplatecolorsStruct> Templatecolor { get; set; } = new List<TemplatecolorsStruct>();
        }

        public class TinttemplategroupStruct
        {
            public string Groupname { get; set; }
            public uint Categoryindex { get; set; }
            public OptionsStruct Options { get; set; } = new OptionsStruct();
        }

        public class MorphpresetsStruct
        {
            public uint Index { get; set; }
            public string Name { get; set; }
            public string Morphtype { get; set; }
            public uint Texture { get; set; }
            public bool Playable { get; set; }
        }

        /// <summary>
        /// Morphvalueindexes has no initializer and is null on a new instance, while Morphpresets
        /// is created up front.
        /// </summary>
        public class MorphgroupStruct
        {
            public string Name { get; set; }
            public uint Count { get; set; }
            public ushort Tintlayerfaceregionindex { get; set; }
            public List<uint> Morphvalueindexes { get; set; }
            public MorphpresetsStruct Morphpresets { get; set; } = new MorphpresetsStruct();
        }

        public class FacemorphStruct
        {
            public uint Index { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Every nested object here is created up front, so code reading a new instance can walk
        /// into it without checking for null.
        /// </summary>
        public class MaleheaddataStruct
        {
            public uint Racepresets { get; set; }
            public uint Haircolors { get; set; }
            public uint Facedetails { get; set; }
            public uint Defaultfacetexture { get; set; }
            public string Wrinklemappath { get; set; }
            public NeckfatadjustmentscaleStruct Neckfatadjustmentscale { get; set; } = new NeckfatadjustmentscaleStruct();
            public HeadpartsStruct Headparts { get; set; } = new HeadpartsStruct();
            public TinttemplategroupStruct Tinttemplategroup { get; set; } = new TinttemplategroupStruct();
            public MorphgroupStruct Morphgroup { get; set; } = new MorphgroupStruct();
            public FacemorphStruct Facemorph { get; set; } = new FacemorphStruct();
        }

        public class HeaddatasStruct
        {
        }

        public class TemplatecolorsStruct
        {
            public uint Color { get; set; }
            public float Alpha { get; set; }
            public ushort Teplateindex { get; set; }
            public int Blendoperation { get; set; }
        }

        /// <summary>
        /// Role and Perspective are ints, but SRAF reads each as a 2-byte Int16 and widens it. For
        /// example, the bytes FF FF give -1, not 65535.
        /// </summary>
        public class RaceFlagsStruct
        {
            public int Role { get; set; }
            public int Perspective { get; set; }
        }

        public class RaceDataStruct2
        {
            public uint Actorkeywords { get; set; }
            public string Behaviourgraph { get; set; }
            public string Animationpaths { get; set; }
            public uint Targetkeywords { get; set; }
            public RaceFlagsStruct Flags { get; set; } = new RaceFlagsStruct();
        }

        /// <summary>
        /// The single RaceDataStruct2 is created up front and shared by every subgraph field, so
        /// SAKD and SGNM can be written without allocating first.
        /// </summary>
        public class SubgraphdataStruct
        {
            public RaceDataStruct2 Data { get; set; } = new RaceDataStruct2();
        }

        public class MorphvaluesStruct
        {
            public uint Index { get; set; }
            public string Minname { get; set; }
            public string Maxname { get; set; }
        }

        #endregion Nested Classes

        #region Parse

        /// <summary>
        /// Leaves every property at its initializer value; no record bytes are read.
        /// </summary>
        public RACE() { }

        /// <summary>
        /// Hands the signature, reader and base offset to TESForm. Field parsing happens only when
        /// Load is called.
        /// </summary>
        public RACE(string signature, BinaryReader reader, long baseOffset)
            : base(signature, reader, baseOffset) { }

        /// <summary>
        /// Reads every subrecord of the record in order and stores it on this instance. State such
        /// as isMale, InWeights and GroupSet carries from one field to the next, so the order of
        /// fields in the record shapes the result.
        /// </summary>
        public override void Load()
        {
            // A list indexed by position, not just enumerated, because the CTDA case passes the
            // index by ref and can move it forward.
            var fields = GetFields();
            // A for loop is needed because i must be a variable that CTDA.TryParseOneCondition can
            // advance past the fields it consumes.
            for (int i = 0; i < fields.Count; i++)
            {
                var field = fields[i];

                switch (field.Signature)
                {
                    case "EDID":
                        // Written into the EditorId property inherited from TESForm.
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;

                    case "DURL":
                        Groupname = field.Reader.ReadNullTerminatedString();
                        break;

                    case "MODL":
                        // The suffix comes from isMale as it stands now, so MODL fields must
                        // follow their MNAM or FNAM marker to be tagged correctly.
                        Models.Add(field.Reader.ReadNullTerminatedString() + ":" + (isMale ? "M" : "F"));
                        break;

                    case "STCP":
                        Animationsound = field.Reader.ReadUInt32();
                        break;

                    case "FULL":
                        // FULL and DESC go through the field's ReadDisplayString instead of the
                        // raw null-terminated reader used by most string fields here.
                        Name = field.ReadDisplayString();
                        break;

                    case "DESC":
                        Description = field.ReadDisplayString();
                        break;

                    case "SPCT":
                        Count = field.Reader.ReadUInt32();
                        break;

                    case "SPLO":
                        // Appends, so every SPLO in the record adds one effect.
                        Actoreffect.Add(field.Reader.ReadUInt32());
                        break;

                    case "WNAM":
                        Skin = field.Reader.ReadUInt32();
                        break;

                    case "BOD2":
                        // A new instance is made on every BOD2, and only its first 4 bytes are
                        // read, into Firstpersonflags.
                        Bipedbodytemplate = new BipedbodytemplateStruct();
                        Bipedbodytemplate.Firstpersonflags = field.Reader.ReadUInt32();
                        break;

                    case "KSIZ":
                        // Both keyword signatures go to the same Load call; the signature argument
                        // tells KSIZ which part it is reading.
                        Keywordslist.Load(field.Reader, field.Signature, this);
                        break;

                    case "KWDA":
                        Keywordslist.Load(field.Reader, field.Signature, this);
                        break;

                    case "PRPS":
                        // Drops any earlier list. Entries are then read in 12-byte steps until the
                        // end position; a 36-byte field gives 3 properties.
                        Properties = new List<RacePropertyStruct>();

                        // The end position is fixed before any read, as the current position plus
                        // the field's length, so the loop stops at the field's end.
                        long eor1 = field.Reader.BaseStream.Position + field.Length;
                        while (field.Reader.BaseStream.Position < eor1)
                        {
                            RacePropertyStruct newProp = new RacePropertyStruct();

                            newProp.Actorvalue = field.Reader.ReadUInt32();
                            newProp.Value = field.Reader.ReadSingle();
                            newProp.Curvetable = field.Reader.ReadUInt32();

                            Properties.Add(newProp);
                        }
                        break;

                    case "APPR":
                        Attachparentslots = new List<uint>();
                        // Same pattern as PRPS with 4-byte entries: a 12-byte APPR gives 3 slots,
                        // and the new list replaces any earlier one.
                        long eor = field.Reader.BaseStream.Position + field.Length;
                        while (field.Reader.BaseStream.Position < eor)
                        {
                            Attachparentslots.Add(field.Reader.ReadUInt32());
                        }
                        break;

                    case "DATA":
                        // The byte layout grows with FormVersion. At FormVersion 100 only the 96
                        // and 98 blocks apply, giving 142 + 18 + 4 = 164 bytes; at 188 or higher
                        // every block applies, giving 216 bytes.
                        Data = new RaceDataStruct();
                        Data.Maleheight = field.Reader.ReadSingle();
                        Data.Femaleheight = field.Reader.ReadSingle();

                        Data.Thin = new ThinStructStruct();
                        Data.FemaleThin = new ThinStructStruct();

                        // The six body-shape floats come right after the two heights, so they must
                        // be read before Flags or every later value shifts by 24 bytes.
                        if (FormVersion >= 109)
                        {
                            Data.Thin.Thin = field.Reader.ReadSingle();
                            Data.Thin.Muscular = field.Reader.ReadSingle();
                            Data.Thin.Fat = field.Reader.ReadSingle();

                            Data.FemaleThin.Thin = field.Reader.ReadSingle();
                            Data.FemaleThin.Muscular = field.Reader.ReadSingle();
                            Data.FemaleThin.Fat = field.Reader.ReadSingle();
                        }
                        Data.Flags = field.Reader.ReadUInt32();
                        Data.Accelerationrate = field.Reader.ReadSingle();
                        Data.Decelerationrate = field.Reader.ReadSingle();
                        Data.Size = field.Reader.ReadSingle();

                        // Two 4-byte values are consumed here to keep later reads in position;
                        // nothing is stored from them.
                        field.Reader.ReadBytes(4);
                        field.Reader.ReadBytes(4);

                        Data.Injuredhealthpct = field.Reader.ReadUInt32();
                        Data.Shieldbipedobject = field.Reader.ReadInt32();
                        // RaceType lies between the shield and body biped values, so it must be
                        // read here when FormVersion is 124 or higher; otherwise the body value
                        // and all that follow would be off by 4 bytes.
                        if (FormVersion >= 124)
                        {
                            Data.RaceType = field.Reader.ReadInt32();
                        }
                        Data.Bodybipedobject = field.Reader.ReadInt32();
                        Data.Aimangletolerance = field.Reader.ReadUInt32();
                        Data.Flightradius = field.Reader.ReadUInt32();

                        // Three floats that exist from FormVersion 143 on are consumed and
                        // discarded so the angular values line up.
                        if (FormVersion >= 143)
                        {
                            field.Reader.ReadSingle();
                            field.Reader.ReadSingle();
                            field.Reader.ReadSingle();
                        }

                        Data.Angularaccelerationrate = field.Reader.ReadSingle();
                        Data.Angulartolerance = field.Reader.ReadSingle();

                        Data.Flags2 = field.Reader.ReadUInt32();

                        // From here to the Pipboy value, 36 bytes are consumed without being
                        // stored, which keeps the later reads in position. The Unknownfloat
                        // properties stay 0.
                        field.Reader.ReadSingle();

                        field.Reader.ReadSingle();
                        field.Reader.ReadBytes(4);
                        field.Reader.ReadBytes(4);
                        field.Reader.ReadBytes(4);
                        field.Reader.ReadBytes(4);
                        field.Reader.ReadBytes(4);

                        field.Reader.ReadSingle();
                        field.Reader.ReadBytes(4);

                        Data.Pipboybipedobject = field.Reader.ReadInt32();

                        // XP is a 2-byte Int16, so everything after it starts 2 bytes past a
                        // 4-byte boundary from the field start.
                        Data.Xpvalue = field.Reader.ReadInt16();

                        // The severable and explodable groups each take a float scale followed by
                        // two single-byte counts, 6 bytes per group, and then come six 4-byte ids.
                        Data.Severabledebrisscale = field.Reader.ReadSingle();
                        Data.Severabledebriscount = field.Reader.ReadByte();
                        Data.Severabledecalcount = field.Reader.ReadByte();
                        Data.Explodabledebrisscale = field.Reader.ReadSingle();
                        Data.Explodabledebriscount = field.Reader.ReadByte();
                        Data.Explodabledecalcount = field.Reader.ReadByte();
                        Data.Severableexplosion = field.Reader.ReadUInt32();
                        Data.Severabledebris = field.Reader.ReadUInt32();
                        Data.Severableimpactdataset = field.Reader.ReadUInt32();
                        Data.Explodableexplosion = field.Reader.ReadUInt32();
                        Data.Explodabledebris = field.Reader.ReadUInt32();
                        Data.Explodableimpactdataset = field.Reader.ReadUInt32();

                        // Below FormVersion 96 this block is not read and Data.Debrisscale stays
                        // null, so callers must check it before use.
                        if (FormVersion >= 96)
                        {
                            Data.Debrisscale = new DebrisscaleStructStruct();
                            Data.Debrisscale.Debrisscale = field.Reader.ReadSingle();
                            Data.Debrisscale.Debriscount = field.Reader.ReadByte();
                            Data.Debrisscale.Decalcount = field.Reader.ReadByte();
                            Data.Debrisscale.Explosion = field.Reader.ReadUInt32();
                            Data.Debrisscale.Debris = field.Reader.ReadUInt32();
                            Data.Debrisscale.Impactdataset = field.Reader.ReadUInt32();
                        }

                        if (FormVersion >= 118)
                        {
                            // Data.FormID comes from inside DATA and is set only when FormVersion
                            // is 118 or higher.
                            Data.FormID = field.Reader.ReadUInt32();
                        }

                        if (FormVersion >= 98)
                        {
                            Data.Pitchlimit = field.Reader.ReadSingle();
                        }

                        if (FormVersion >= 101)
                        {
                            Data.Rolllimit = field.Reader.ReadSingle();
                        }

                        if (FormVersion >= 188)
                        {
                            // At FormVersion 188 and higher a trailing int is read into
                            // Pipboybipedobject and replaces the value read earlier in this DATA.
                            Data.Pipboybipedobject = field.Reader.ReadInt32();
                        }

                        break;

                    case "MNAM":
                        // MNAM and FNAM carry no data of their own; they only switch the gender
                        // used to tag the MODL fields that follow.
                        isMale = true;
                        break;

                    case "FNAM":
                        isMale = false;
                        break;

                    case "ANAM":
                        // ANAM and MODT strings are appended in file order with no gender tag.
                        ANAMS.Add(field.Reader.ReadNullTerminatedString());
                        break;

                    case "MODT":
                        MODTS.Add(field.Reader.ReadNullTerminatedString());
                        break;

                    case "MTNM":
                        Movementtypenames.Add(field.Reader.ReadNullTerminatedString(4));
                        break;

                    case "VTCK":
                        // Reads 4-byte voice entries, checking the reader's position against
                        // field.Length before each read, and appends them to Voices without
                        // clearing it first.
                        for (; field.Reader.BaseStream.Position < field.Length; )
                        {
                            Voices.Add(field.Reader.ReadUInt32());
                        }
                        break;

                    case "HCLF":
                        // Same loop shape as VTCK: 4-byte entries appended to Defaulthaircolors
                        // while the position is below field.Length.
                        while (field.Reader.BaseStream.Position < field.Length)
                        {
                            Defaulthaircolors.Add(field.Reader.ReadUInt32());
                        }
                        break;

                    case "TINL":
                        Totaltints = field.Reader.ReadUInt16();
                        break;

                    case "PNAM":
                        Facegenmainclamp = field.Reader.ReadSingle();
                        break;

                    case "UNAM":
                        Facegenfaceclamp = field.Reader.ReadSingle();
                        break;

                    case "ATKR":
                        Attackrace = field.Reader.ReadUInt32();
                        break;

                    case "ATKD":
                        // Object initializers run in written order, so the order of the lines
                        // below is the order the 44 bytes are read.
                        Attacks.Attackdata = new RaceAttackdataStruct()
                        {
                            Damagemult = field.Reader.ReadSingle(),
                            Attackchange = field.Reader.ReadSingle(),
                            Attackspell = field.Reader.ReadUInt32(),
                            Attackflags = field.Reader.ReadUInt32(),
                            Attackangle = field.Reader.ReadSingle(),
                            Strikeangle = field.Reader.ReadSingle(),
                            Stagger = field.Reader.ReadSingle(),
                            Knockdown = field.Reader.ReadSingle(),
                            Recoverytime = field.Reader.ReadSingle(),
                            Actionpointsmult = field.Reader.ReadSingle(),
                            Staggeroffset = field.Reader.ReadInt32()
                        };

                        // One extra float is consumed and discarded when FormVersion is 185 or
                        // higher, so the block is 48 bytes there.
                        if (FormVersion >= 185)
                        {
                            field.Reader.ReadSingle();
                        }
                        break;

                    case "ATKE":
                        // ATKE, ATKW, ATKS and ATKT each append on their own, so a given list
                        // index in one list matches the same index in another only if every attack
                        // lists all four fields.
                        Attacks.Attackevent.Add(field.Reader.ReadNullTerminatedString());
                        break;

                    case "ATKW":
                        Attacks.Weaponslot.Add(field.Reader.ReadUInt32());
                        break;

                    case "ATKS":
                        Attacks.Requiredslot.Add(field.Reader.ReadUInt32());
                        break;

                    case "ATKT":
                        Attacks.Description.Add(field.Reader.ReadNullTerminatedString());
                        break;

                    case "CTDA":
                        {
                            // The parser gets the whole field list and i by ref, so it can consume
                            // the following fields and move i past them. On failure nothing is
                            // added. Either way, field.Check below runs on the field captured at
                            // the top of this iteration.
                            if (!CTDA.TryParseOneCondition(fields, ref i, out var cond))
                                break;

                            Attacks.Conditions.Add(cond);
                            break;
                        }
                    case "INDX":
                        INDXS.Add(field.Reader.ReadUInt32());
                        break;

                    case "GNAM":
                        Bodypartdata = field.Reader.ReadUInt32();
                        break;

                    case "DNAM":
                        Aimassistposedata = field.Reader.ReadUInt32();
                        break;

                    case "NAM4":
                        Impactmaterialtype = field.Reader.ReadUInt32();
                        break;

                    case "NAM5":
                        Impactdataset = field.Reader.ReadUInt32();
                        break;

                    case "NAM7":
                        Dismemberbloodart = field.Reader.ReadUInt32();
                        break;

                    case "CNAM":
                        Meatcaptextureset = field.Reader.ReadUInt32();
                        break;

                    case "NAM2":
                        Collartextureset = field.Reader.ReadUInt32();
                        break;

                    case "ONAM":
                        Corpseopensound = field.Reader.ReadUInt32();
                        break;

                    case "LNAM":
                        Corpseclosesound = field.Reader.ReadUInt32();
                        break;

                    case "NAME":
                        // Each NAME overwrites the previous one instead of adding to a list.
                        Bipedobjectnames = field.Reader.ReadNullTerminatedString();
                        break;

                    case "RBPC":
                        // Replaces any earlier list and reads 4-byte entries up to the end
                        // position fixed before reading; an 8-byte RBPC gives 2 entries.
                        BipedObjectConditions = new List<uint>();
                        long eor2 = field.Reader.BaseStream.Position + field.Length;
                        while (field.Reader.BaseStream.Position < eor2)
                        {
                            var bipedObjectCondition = field.Reader.ReadUInt32();
                            BipedObjectConditions.Add(bipedObjectCondition);
                        }
                        break;

                    case "MTYP":
                        Movementdataoverrides.Movementtype = field.Reader.ReadUInt32();
                        break;

                    case "SPED":
                        {
                            // Layout by FormVersion: 28 or below reads 11 floats, 29 to 60 reads
                            // 17, 104 and above reads 28, and 61 to 103 falls to the last branch,
                            // which reads 10. For example, FormVersion 80 uses the last branch.
                            if (FormVersion <= 28)
                            {
                                Movementdataoverrides.Movementdata = new MovementdataStruct();

                                Movementdataoverrides.Movementdata.Left = new WalkRunStruct();
                                Movementdataoverrides.Movementdata.Left.Walk = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Left.Run = field.Reader.ReadSingle();

                                Movementdataoverrides.Movementdata.Right = new WalkRunStruct();
                                Movementdataoverrides.Movementdata.Right.Walk = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Right.Run = field.Reader.ReadSingle();

                                Movementdataoverrides.Movementdata.Forward = new WalkRunStruct();
                                Movementdataoverrides.Movementdata.Forward.Walk = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Forward.Run = field.Reader.ReadSingle();

                                Movementdataoverrides.Movementdata.Back = new WalkRunStruct();
                                Movementdataoverrides.Movementdata.Back.Walk = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Back.Run = field.Reader.ReadSingle();

                                Movementdataoverrides.Movementdata.Pitchrollyaw = new WalkRunStruct();
                                // 57.29578 is about 180/π, so stored rotation values are radians
                                // turned into degrees. For example, 1.5708 becomes about 90.0.
                                Movementdataoverrides.Movementdata.Pitchrollyaw.Walk = field.Reader.ReadSingle() * 57.29578f;
                                Movementdataoverrides.Movementdata.Pitchrollyaw.Run = field.Reader.ReadSingle() * 57.29578f;
                                Movementdataoverrides.Movementdata.Unknown = field.Reader.ReadSingle() * 57.29578f;
                            }
                            else if (FormVersion <= 60)
                            {
                                // Walk/Run
                                Movementdataoverrides.Movementdata = new MovementdataStruct();

                                Movementdataoverrides.Movementdata.Left = new WalkRunStruct();
                                Movementdataoverrides.Movementdata.Left.Walk = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Left.Run = field.Reader.ReadSingle();

                                Movementdataoverrides.Movementdata.Right = new WalkRunStruct();
                                Movementdataoverrides.Movementdata.Right.Walk = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Right.Run = field.Reader.ReadSingle();

                                Movementdataoverrides.Movementdata.Forward = new WalkRunStruct();
                                Movementdataoverrides.Movementdata.Forward.Walk = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Forward.Run = field.Reader.ReadSingle();

                                Movementdataoverrides.Movementdata.Back = new WalkRunStruct();
                                Movementdataoverrides.Movementdata.Back.Walk = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Back.Run = field.Reader.ReadSingle();

                                Movementdataoverrides.Movementdata.Pitch = new WalkRunStruct();
                                // Here pitch, roll and yaw each get their own walk/run pair, and
                                // all six values, as well as the three trailing ones, are
                                // converted from radians to degrees.
                                Movementdataoverrides.Movementdata.Pitch.Walk = field.Reader.ReadSingle() * 57.29578f;
                                Movementdataoverrides.Movementdata.Pitch.Run = field.Reader.ReadSingle() * 57.29578f;

                                Movementdataoverrides.Movementdata.Roll = new WalkRunStruct();
                                Movementdataoverrides.Movementdata.Roll.Walk = field.Reader.ReadSingle() * 57.29578f;
                                Movementdataoverrides.Movementdata.Roll.Run = field.Reader.ReadSingle() * 57.29578f;

                                Movementdataoverrides.Movementdata.Yaw = new WalkRunStruct();
                                Movementdataoverrides.Movementdata.Yaw.Walk = field.Reader.ReadSingle() * 57.29578f;
                                Movementdataoverrides.Movementdata.Yaw.Run = field.Reader.ReadSingle() * 57.29578f;

                                Movementdataoverrides.Movementdata.Unknown = field.Reader.ReadSingle() * 57.29578f;
                                Movementdataoverrides.Movementdata.Unknown1 = field.Reader.ReadSingle() * 57.29578f;
                                Movementdataoverrides.Movementdata.Unknown2 = field.Reader.ReadSingle() * 57.29578f;
                            }
                            else if (FormVersion >= 104)
                            {
                                // Walk/Run/Sprint
                                Movementdataoverrides.Movementdata = new MovementdataStruct();

                                Movementdataoverrides.Movementdata.Left = new WalkRunStruct();
                                // Each direction takes four floats in standing, walk, run, sprint
                                // order, so the block is 16 speeds followed by 12 converted
                                // rotation rates.
                                Movementdataoverrides.Movementdata.Left.Standing = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Left.Walk = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Left.Run = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Left.Sprint = field.Reader.ReadSingle();

                                Movementdataoverrides.Movementdata.Right = new WalkRunStruct();
                                Movementdataoverrides.Movementdata.Right.Standing = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Right.Walk = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Right.Run = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Right.Sprint = field.Reader.ReadSingle();

                                Movementdataoverrides.Movementdata.Forward = new WalkRunStruct();
                                Movementdataoverrides.Movementdata.Forward.Standing = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Forward.Walk = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Forward.Run = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Forward.Sprint = field.Reader.ReadSingle();

                                Movementdataoverrides.Movementdata.Back = new WalkRunStruct();
                                Movementdataoverrides.Movementdata.Back.Standing = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Back.Walk = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Back.Run = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Back.Sprint = field.Reader.ReadSingle();

                                Movementdataoverrides.Movementdata.Pitch = new WalkRunStruct();
                                Movementdataoverrides.Movementdata.Pitch.Standing = field.Reader.ReadSingle() * 57.29578f;
                                Movementdataoverrides.Movementdata.Pitch.Walk = field.Reader.ReadSingle() * 57.29578f;
                                Movementdataoverrides.Movementdata.Pitch.Run = field.Reader.ReadSingle() * 57.29578f;
                                Movementdataoverrides.Movementdata.Pitch.Sprint = field.Reader.ReadSingle() * 57.29578f;

                                Movementdataoverrides.Movementdata.Roll = new WalkRunStruct();
                                Movementdataoverrides.Movementdata.Roll.Standing = field.Reader.ReadSingle() * 57.29578f;
                                Movementdataoverrides.Movementdata.Roll.Walk = field.Reader.ReadSingle() * 57.29578f;
                                Movementdataoverrides.Movementdata.Roll.Run = field.Reader.ReadSingle() * 57.29578f;
                                Movementdataoverrides.Movementdata.Roll.Sprint = field.Reader.ReadSingle() * 57.29578f;

                                Movementdataoverrides.Movementdata.Yaw = new WalkRunStruct();
                                Movementdataoverrides.Movementdata.Yaw.Standing = field.Reader.ReadSingle() * 57.29578f;
                                Movementdataoverrides.Movementdata.Yaw.Walk = field.Reader.ReadSingle() * 57.29578f;
                                Movementdataoverrides.Movementdata.Yaw.Run = field.Reader.ReadSingle() * 57.29578f;
                                Movementdataoverrides.Movementdata.Yaw.Sprint = field.Reader.ReadSingle() * 57.29578f;
                            }
                            else
                            {
                                // Pitchrollyaw/Run
                                Movementdataoverrides.Movementdata = new MovementdataStruct();

                                // The last branch covers FormVersion 61 to 103 and has the same
                                // shape as the first branch without the trailing Unknown float.
                                Movementdataoverrides.Movementdata.Left = new WalkRunStruct();
                                Movementdataoverrides.Movementdata.Left.Walk = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Left.Run = field.Reader.ReadSingle();

                                Movementdataoverrides.Movementdata.Right = new WalkRunStruct();
                                Movementdataoverrides.Movementdata.Right.Walk = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Right.Run = field.Reader.ReadSingle();

                                Movementdataoverrides.Movementdata.Forward = new WalkRunStruct();
                                Movementdataoverrides.Movementdata.Forward.Walk = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Forward.Run = field.Reader.ReadSingle();

                                Movementdataoverrides.Movementdata.Back = new WalkRunStruct();
                                Movementdataoverrides.Movementdata.Back.Walk = field.Reader.ReadSingle();
                                Movementdataoverrides.Movementdata.Back.Run = field.Reader.ReadSingle();

                                Movementdataoverrides.Movementdata.Pitchrollyaw = new WalkRunStruct();
                                Movementdataoverrides.Movementdata.Pitchrollyaw.Walk = field.Reader.ReadSingle() * 57.29578f;
                                Movementdataoverrides.Movementdata.Pitchrollyaw.Run = field.Reader.ReadSingle() * 57.29578f;
                            }
                        }
                        break;

                    case "VNAM":
                        // Read as a signed 4-byte int into Equipmentflags.
                        Equipmentflags = field.Reader.ReadInt32();
                        break;

                    case "QNAM":
                        // QNAM and ZNAM write the same Equipslots object, so each replaces
                        // whatever the previous pair left.
                        Equipslots.Equipslot = field.Reader.ReadUInt32();
                        break;

                    case "ZNAM":
                        Equipslots.Node = field.Reader.ReadNullTerminatedString();
                        break;

                    case "UNWP":
                        Unarmedweapon = field.Reader.ReadUInt32();
                        break;

                    case "RLBC":
                        Lootbag = field.Reader.ReadUInt32();
                        break;

                    case "PHTN":
                        Phonemetargetnames = field.Reader.ReadNullTerminatedString();
                        break;

                    case "PHWT":
                        // PHWT is consumed whole by its length and nothing is kept.
                        field.Reader.ReadBytes(field.Length);
                        break;

                    case "WKMV":
                        Defaultmovementdefaults = field.Reader.ReadUInt32();
                        break;

                    case "SWMV":
                        Swimmingmovementdefaults = field.Reader.ReadUInt32();
                        break;

                    case "FLMV":
                        Flyingmovementdefaults = field.Reader.ReadUInt32();
                        break;

                    case "SNMV":
                        Sneakmovementdefaults = field.Reader.ReadUInt32();
                        break;

                    case "TTGP":
                        // Only the flag changes; the TTGP bytes are not read here.
                        if (!GroupSet)
                        {
                            GroupSet = true;
                        }
                        break;

                    // This run of cases, and the later ones with no body, reads nothing from the
                    // field; only field.Check runs for them.
                    case "NAM1":
                        break;

                    case "NAM3":
                        break;

                    case "NAM0":
                        break;

                    case "NNAM":
                        break;

                    case "HEAD":
                        break;

                    case "RPRM":
                        break;

                    case "AHCM":
                        break;

                    case "FTSM":
                        break;

                    case "DFTM":
                        break;

                    case "NAM8":
                        // NAM8 and RNAM each hold a single 4-byte id.
                        Morphrace = field.Reader.ReadUInt32();
                        break;

                    case "RNAM":
                        Armorrace = field.Reader.ReadUInt32();
                        break;

                    case "TTGE":
                        break;

                    case "TETI":
                        break;

                    case "TTEF":
                        break;

                    // Switch cases are tested in written order, so a tag in CTDA.Tags reaches here
                    // only if no case above matches it. Tags listed in the cases below are
                    // swallowed here if CTDA.Tags contains them. Nothing is read for these tags.
                    case var tag when CTDA.Tags.Contains(tag):
                        break;

                    case "TTED":
                        break;

                    case "CVT1":
                        // CVT1 is read as one 4-byte uint.
                        Ewsactorcost = field.Reader.ReadUInt32();
                        break;

                    case "SRAC":
                        Subgraphtemplaterace = field.Reader.ReadUInt32();
                        break;

                    case "SADD":
                        Subgraphadditaverace = field.Reader.ReadUInt32();
                        break;

                    case "SAKD":
                        // The subgraph fields write into Subgraphdata.Data, which exists from
                        // construction, so they need no prior allocation.
                        Subgraphdata.Data.Actorkeywords = field.Reader.ReadUInt32();
                        break;

                    case "SGNM":
                        Subgraphdata.Data.Behaviourgraph = field.Reader.ReadNullTerminatedString();
                        break;

                    case "SAPT":
                        Subgraphdata.Data.Animationpaths = field.Reader.ReadNullTerminatedString();
                        break;

                    case "STKD":
                        Subgraphdata.Data.Targetkeywords = field.Reader.ReadUInt32();
                        break;

                    case "SRAF":
                        // SRAF replaces the flags object and reads two 2-byte values, 4 bytes in
                        // all.
                        Subgraphdata.Data.Flags = new RaceFlagsStruct();
                        Subgraphdata.Data.Flags.Role = field.Reader.ReadInt16();
                        Subgraphdata.Data.Flags.Perspective = field.Reader.ReadInt16();
                        break;

                    case "PTOP":
                        Idlechattertimemin = field.Reader.ReadSingle();
                        break;

                    case "NTOP":
                        Idlechattertimemax = field.Reader.ReadSingle();
                        break;

                    case "MPGS":
                        // Reads 4-byte values up to the field end and discards them, consuming the
                        // field without storing anything.
                        long eor3 = field.Reader.BaseStream.Position + field.Length;
                        while (field.Reader.BaseStream.Position < eor3)
                        {
                            field.Reader.ReadUInt32();
                        }
                        break;

                    case "MSID":
                        Morphvalues.Index = field.Reader.ReadUInt32();
                        break;

                    case "MSM0":
                        Morphvalues.Minname = field.Reader.ReadNullTerminatedString();
                        break;

                    case "MSM1":
                        Morphvalues.Maxname = field.Reader.ReadNullTerminatedString();
                        break;

                    case "MLSI":
                        // Consumes one 4-byte int and keeps nothing.
                        field.Reader.ReadInt32();
                        break;

                    case "HNAM":
                        Haircolorlookuptexture = field.Reader.ReadNullTerminatedString();
                        break;

                    case "HLTX":
                        Haircolorextendedlookuptexture = field.Reader.ReadNullTerminatedString();
                        break;

                    case "QSTI":
                        Dialoguequest = field.Reader.ReadUInt32();
                        break;

                    case "BSMP":
                        // BSMP and BMMP each store a 4-byte gender value on Bonedatas.
                        Bonedatas.Bonescalegender = field.Reader.ReadInt32();
                        break;

                    case "BSMB":
                        // Writes into the existing Boneweightscales object without allocating a
                        // new one.
                        Bonedatas.Boneweightscales.Name = field.Reader.ReadNullTerminatedString();
                        break;

                    case "BSMS":
                        // The first BSMS in a Load fills the weight scales; once InWeights is set,
                        // every later BSMS takes the other branch.
                        if (!InWeights)
                        {
                            // Nine floats, 36 bytes, in order: three thin, three muscular, three
                            // fat. Array initializers evaluate in written order, so the grouping
                            // follows the bytes.
                            Bonedatas.Boneweightscales.Weightscalevalues = new WeightscalevaluesStruct()
                            {
                                Thin = new float[3] {
                                field.Reader.ReadSingle(),
                                field.Reader.ReadSingle(),
                                field.Reader.ReadSingle()
                            },
                                Muscular = new float[3] {
                                field.Reader.ReadSingle(),
                                field.Reader.ReadSingle(),
                                field.Reader.ReadSingle()
                            },
                                Fat = new float[3] {
                                field.Reader.ReadSingle(),
                                field.Reader.ReadSingle(),
                                field.Reader.ReadSingle()
                            }
                            };
                            InWeights = true;
                        }
                        else
                        {
                            // Each later BSMS builds a new modifier object from four floats (min
                            // y, min z, max y, max z, 16 bytes), so only the last one is kept.
                            Bonedatas.Bonemodifiers = new BonemodifiersStruct();
                            Bonedatas.Bonemodifiers.Modifiers = new ModifiersStruct()
                            {
                                Miny = field.Reader.ReadSingle(),
                                Minz = field.Reader.ReadSingle(),
                                Maxy = field.Reader.ReadSingle(),
                                Maxz = field.Reader.ReadSingle()
                            };
                        }
                        break;

                    case "BMMP":
                        Bonedatas.Bonemodifiersgender = field.Reader.ReadInt32();
                        break;

                    case "TTET":
                        break;

                    case "TTEB":
                        break;

                    case "TTEC":
                        break;

                    case "MPGN":
                        break;

                    case "MPPC":
                        break;

                    case "MPPI":
                        break;

                    case "MPPN":
                        break;

                    case "MPPM":
                        break;

                    case "MPPT":
                        break;

                    case "MPPF":
                        break;

                    case "MPPK":
                        break;

                    case "SNAM":
                        // SNAM overwrites Comments and uses the same display-string reader as FULL
                        // and DESC.
                        Comments = field.ReadDisplayString();
                        break;

                    case "FMRI":
                        break;

                    case "FMRN":
                        break;

                    case "WMAP":
                        break;

                    case "RPRF":
                        break;

                    case "AHCF":
                        break;

                    case "FTSF":
                        break;

                    case "DFTF":
                        break;
                    default:
                        // Unknown signatures are reported with the record's signature, then their
                        // full length is skipped so the next field starts in the right place.
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                }
                // Runs after every case, including the empty ones and the CTDA case where i may
                // have moved, and always on the field taken at the top of this iteration.
                field.Check();
            }
        }

        #endregion Parse
    }
}
