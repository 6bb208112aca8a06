using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Weapon Definition
/// </summary>
public class WEAP : ESMProcessor.TESForm {
	/// <summary>
	/// Reinterprets the raw FormFlags bits as the flag set shared with other item records. No
	/// conversion is done.
	/// </summary>
	public ALCH_BOOK_SCRL_AMMO_ARMO_INGR_KEYM_MISC_FURN_WEAPFlags WeapFlags => (ALCH_BOOK_SCRL_AMMO_ARMO_INGR_KEYM_MISC_FURN_WEAPFlags)FormFlags;

	/// <summary>Record type: Contains script information that is attached to this record.</summary>
	/// <remarks>Information can be attached to a reference or the base object. A Reference can have information attached at both the reference and base object level.</remarks>
	public VMAD? Virtualmachineadapter { get; set; }

	/// <summary>Record type: Defines the object boundaries.</summary>
	public ObjectboundsStruct Objectbounds { get; set; }

	/// <summary>Record type: Object Placement Defaults.</summary>
	public OPDSStruct? Objectplacementdefaults { get; set; }

	/// <summary>Record type: Preview Transform.</summary>
	public uint Previewtransform { get; set; }

	/// <summary>Record type: Sound - Animation Sound.</summary>
	public uint Animationsound { get; set; }

	/// <summary>Record type: Scene Snap Template.<br/>Points to a SCSN record</summary>
	public uint Snaptemplate { get; set; }

	/// <summary>Record type: Attach Point Transform Flag.</summary>
	public ATXFLAG Atxflags { get; set; }

	/// <summary>Record type: Name - String.</summary>
	public string? Name { get; set; }

	/// <summary>Record type: Inventory Image.</summary>
	public string? Inventoryimage { get; set; }

	/// <summary>Record type: Message Icon (filename).</summary>
	public string? Messageicon { get; set; }

	/// <summary>Record type: Object Effect.</summary>
	public uint Objecteffect { get; set; }

	/// <summary>Record type: Enchantment Amount.</summary>
	public ushort Enchantmentamount { get; set; }

	/// <summary>Record type: Equip Type.</summary>
	/// <remarks>This signature can be ignored.By default when this field is not set, WEAP are ether Hand to Hand, One Handed, Two Handed. Bow, Gun, Grenade when auto-calc is enabled in the WEAP record.<br/><b>formid:</b> 13F97D</remarks>
	public uint Equipmenttype { get; set; }

	/// <summary>Record type: Block Bash Impact Data Set.<br/>Points to a BPTD record</summary>
	public uint Blockbashimpactdataset { get; set; }

	/// <summary>Record type: Alternate Block Material.<br/>Points to a MATT record</summary>
	public uint Alternateblockmaterial { get; set; }

	/// <summary>Record type: Pickup Sound.<br/>Points to a SNDR record</summary>
	public uint Pickupsound { get; set; }

	/// <summary>Record type: Putdown Sound.<br/>Points to a SNDR record</summary>
	public uint Putdownsound { get; set; }

	/// <summary>Record type: Description.<br/>*Found in BYOH main esm* - binary string value *BGSLocalizedString* Description Text</summary>
	public string? Description { get; set; }

	/// <summary>Record type: Instance Naming Rules.<br/>Points to a INNR record</summary>
	public uint Instancenaming { get; set; }

	/// <summary>Record type: EILV - Eligible level.<br/>1 = Fallout Level, 2 = Custom</summary>
	public List<uint> Eligiblelevels { get; set; }

	/// <summary>Record type: What to play when it breaks.<br/>Points to a SNDR record</summary>
	public uint Breaksound { get; set; }

	/// <summary>Record type: Attach Parent Slots.<br/>After(KSIZ)</summary>
	//Checks attachment points before, and attachment point requirements after.
	public List<uint> Attachparentslots { get; set; }

	/// <summary>Record type: Required companion attach point.<br/>Always points to a OMOD record.</summary>
	/// <remarks>Before (APPR)</remarks>
	public uint Embeddedweaponmod { get; set; }

	/// <summary>Record type: First Person Model.</summary>
	/// <remarks>Occurrences: APPR-1</remarks>
	//Determines first person model associated with object mods.
	public MODL? Firstpersonmodel { get; set; }

	/// <summary>
	/// Filled from DNAM. Members missing from older form versions stay 0.
	/// </summary>
	public WeapDataStruct Data { get; set; }

	/// <summary>DNAM - Weapon Animation Data</summary>
	public AnimdataStruct Animdata { get; set; }

	/// <summary>RGW2 - RightGrip2</summary>
	public Animdatav2Struct Animdatav2 { get; set; }

	/// <summary>
	/// Filled from RGW3.
	/// </summary>
	public Animdatav2Struct1 Animdatav3 { get; set; }

	/// <summary>CRDT - Critical Data</summary>
	public CriticaldataStruct Criticaldata { get; set; }

	/// <summary>INAM - Impact Data Set.<br/>Points to a IPDS record</summary>
	public uint Impactdataset { get; set; }

	/// <summary>LNAM - Add Ammo List.<br/>Points to a ALID record</summary>
	public uint Npcaddammolist { get; set; }

	/// <summary>WAMD - Aim Model.<br/>Points to a AMDL record</summary>
	public uint Aimmodel { get; set; }

	/// <summary>WAAM - Aim Assist Model.<br/>Points to a AAMD record</summary>
	public uint Aimassistmodel { get; set; }

	/// <summary>WZMD - Zoom Data.<br/>Points to a ZOOM record</summary>
	public uint Zoom { get; set; }

	/// <summary>CNAM - Weapon Template.<br/>Points to a WEAP record</summary>
	public uint Template { get; set; }

	/// <summary>FLTR - Object Filter</summary>
	public string? Fltr { get; set; }

	/// <summary>VCRY - Filter Virtual Currency.<br/>Points to a CURV record</summary>
	public uint Virtualcurrency { get; set; }

	/// <summary>WMCT - Minimum Charge Time.</summary>
	public float Minchargetime { get; set; }

	/// <summary>CVT0 - Damage - Curve Table.<br/>Points to a CURV record</summary>
	public uint Damagecurve { get; set; }

	/// <summary>CVT1 - Min. Durability - Curve Table.<br/>Points to a CURV record</summary>
	public uint Mindurabilitycurve { get; set; }

	/// <summary>CVT2 - Condition Loss Scale.<br/>Points to a CURV record</summary>
	public uint Conditionlossscale { get; set; }

	/// <summary>CVT3 - Secondary Damage Scale.<br/>Points to a CURV record</summary>
	public uint Secondarydamagescale { get; set; }

	/// <summary>CVT4 - Max. Durability - Curve Table.<br/>Points to a CURV record</summary>
	public uint Maxdurabilitycurve { get; set; }

	/// <summary>Record type: Melee Speed</summary>
	public int Meleespeed { get; set; }

	/// <summary>Record type: Model.<br/>*Found in BYOH main esm* - MOD3 -Occurrences: DESTx</summary>
	//Multiple references possible.
	public MODL Modelgroup { get; set; } = new();

	/// <summary>Occurrences: XALG-1</summary>
	public DEST Destructible { get; set; } = new();

	/// <summary>Occurrences: KSIZx</summary>
	//Multiple references possible.
	public KSIZ Keywordslist { get; set; } = new();

	/// <summary>Occurrences: OBTExXATTRxCOUTƒOMODx</summary>
	//Multiple references possible.
	public List<OBTE> Objecttemplate { get; set; } = [];

	/// <summary>Occurrences: DNAM-1</summary>
	//Multiple references possible.
	public List<DamagetypesStruct> Damagetypes { get; set; } = [];

	/// <summary>Occurrences: MASE-1</summary>
	//Multiple references possible.
	public List<DamagetypeconditionscalesStruct> Damagetypeconditionscales { get; set; } = [];

	/// <summary>
	/// Leaves every member at its default; nothing is read until Load runs.
	/// </summary>
	public WEAP() { }

	/// <summary>
	/// Only hands the source to the base form. Fields are decoded later by Load.
	/// </summary>
	public WEAP(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

	/// <summary>
	/// Decodes every field of this record in file order. Each case must consume exactly the bytes
	/// its layout defines.
	/// </summary>
	public override void Load() {
		List<ESMProcessor.FieldData> fields = GetFields();
		for (int index = 0; index < fields.Count; index++) {
			ESMProcessor.FieldData field = fields[index];
			switch (field.Signature) {
				case "MO4T":
				case "MO4S":
				case "MO2T":
				case "MO2S":
				case "PHST":
					// These fields are consumed without storing anything, so the next field starts
					// at the right position.
					TypeHelpers.Skip(field.Reader);
					break;
				case "EDID":
					EditorId = field.Reader.ReadNullTerminatedString();
					break;
				case "VMAD":
					Virtualmachineadapter = field.ReadVMAD();
					break;
				case "OBND":
					Objectbounds = field.ReadObjectBounds();
					break;
				case "OPDS":
					Objectplacementdefaults = new(field.Reader);
					break;
				case "PTRN":
					Previewtransform = field.Reader.ReadUInt32();
					break;
				case "STCP":
					Animationsound = field.Reader.ReadUInt32();
					break;
				case "SNTP":
					Snaptemplate = field.Reader.ReadUInt32();
					break;
				case "XALG":
					// The width read comes from the field length, not a fixed size.
					Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length);
					break;
				case "FULL":
					Name = field.ReadDisplayString();
					break;
				// Cases are tried from top to bottom. A later constant case such as MOD4 is
				// reached only if MODL.Tags does not already match that tag.
				case var modelTag when MODL.Tags.Contains(modelTag):
					Modelgroup.Load(field.Reader, field.Signature, this);
					break;
				case "ICON":
					Inventoryimage = field.Reader.ReadNullTerminatedString();
					break;
				case "MICO":
					Messageicon = field.Reader.ReadNullTerminatedString();
					break;
				case "EITM":
					Objecteffect = field.Reader.ReadUInt32();
					break;
				case "EAMT":
					Enchantmentamount = field.Reader.ReadUInt16();
					break;
				case var destTag when DEST.Tags.Contains(destTag):
					// Destructible.Load gets the whole field list and the index by reference, so
					// it can consume the fields that follow. The loop then carries on from the
					// index it leaves behind.
					Destructible.Load(field.Reader, field.Signature, this, fields, ref index);
					break;
				case "ETYP":
					Equipmenttype = field.Reader.ReadUInt32();
					break;
				case "BIDS":
					Blockbashimpactdataset = field.Reader.ReadUInt32();
					break;
				case "BAMT":
					Alternateblockmaterial = field.Reader.ReadUInt32();
					break;
				case "YNAM":
					Pickupsound = field.Reader.ReadUInt32();
					break;
				case "ZNAM":
					Putdownsound = field.Reader.ReadUInt32();
					break;
				// KSIZ and KWDA both go to the same loader, which tells them apart by the
				// signature it is passed.
				case "KSIZ":
					Keywordslist.Load(field.Reader, field.Signature, this);
					break;
				case "KWDA":
					Keywordslist.Load(field.Reader, field.Signature, this);
					break;
				case "DESC":
					Description = field.ReadDisplayString();
					break;
				case "INRD":
					Instancenaming = field.Reader.ReadUInt32();
					break;
				case "EILV":
					// A repeated EILV replaces the list instead of adding to it. With no EILV the
					// property stays null.
					Eligiblelevels = [];
					// The end is taken before the first read because every read moves the
					// position. A field with Length 12 gives three entries, and an empty field
					// gives an empty list.
					long endPos0 = field.Reader.BaseStream.Position + field.Length;
					while (field.Reader.BaseStream.Position < endPos0)
						Eligiblelevels.Add(field.Reader.ReadUInt32());
					break;
				case "IBSD":
					Breaksound = field.Reader.ReadUInt32();
					break;
				case "APPR":
					// Same rule as EILV: Length 8 gives two slots, and a repeat replaces the list.
					// With no APPR the property stays null.
					Attachparentslots = [];
					long endPos1 = field.Reader.BaseStream.Position + field.Length;
					while (field.Reader.BaseStream.Position < endPos1)
						Attachparentslots.Add(field.Reader.ReadUInt32());
					break;
				// Every field matching OBTE.Tags gets its own new OBTE appended, in file order.
				case var obteTag when OBTE.Tags.Contains(obteTag):
					var objecttemplate = new OBTE();
					objecttemplate.Load(field.Reader, field.Signature, this);
					Objecttemplate.Add(objecttemplate);
					break;
				case "NNAM":
					Embeddedweaponmod = field.Reader.ReadUInt32();
					break;
				case "MOD4":
					Firstpersonmodel = new MODL();
					Firstpersonmodel.Load(field.Reader, field.Signature, this);
					break;
				case "DNAM":
					// Data, Soundlevel and the other holders are classes, so setting members
					// through the property updates the stored object. A second DNAM replaces the
					// whole object.
					Data = new() {
						Ammo = field.Reader.ReadUInt32(),
						Speed = field.Reader.ReadSingle()
					};
					// Each DNAM member is read in file order, and the gates only leave out members
					// that older versions lack. Members that are skipped keep their default of 0.
					// At version 177 or above the field spans 148 bytes.
					if (FormVersion >= 61)
						Data.Reloadspeed = field.Reader.ReadSingle();
					if (FormVersion >= 177)
						Data.Npcreloaddelay = field.Reader.ReadSingle();
					Data.Reach = field.Reader.ReadSingle();
					if (FormVersion >= 140)
						Data.Reachengagementmult = field.Reader.ReadSingle();
					Data.Minrange = field.Reader.ReadSingle();
					Data.Maxrange = field.Reader.ReadSingle();
					// The value is read and dropped so the reader moves past it. Without this
					// read, every later DNAM member would be shifted by four bytes.
					if (FormVersion >= 139)
						field.Reader.ReadSingle(); //BlockBashChance Obsolete TESWeaponBlockBashChance
					Data.Attackdelayseconds = field.Reader.ReadSingle();
					Data.Unused = field.Reader.ReadSingle(); //AimArc Obsolete Angle
					Data.Outofrangemult = field.Reader.ReadSingle();
					Data.Onhit = field.Reader.ReadInt32();
					Data.Skill = field.Reader.ReadUInt32();
					Data.Resists = field.Reader.ReadUInt32();
					Data.Flags = (WeaponDataFlags)field.Reader.ReadUInt32();
					Data.Capacity = field.Reader.ReadInt16();
					Data.Weapontype = field.Reader.ReadByte();
					Data.Secondarydamage = field.Reader.ReadSingle();
					// All three fields share the version 54 gate, and together they are 10 bytes:
					// float, uint and ushort.
					if (FormVersion >= 54)
						Data.Weight = field.Reader.ReadSingle();
					if (FormVersion >= 54)
						Data.Value = field.Reader.ReadUInt32();
					if (FormVersion >= 54)
						Data.Basedamage = field.Reader.ReadUInt16();
					if (FormVersion >= 55) {
						// Below version 55, Soundlevel is never assigned and stays null.
						Data.Soundlevel = new() {
							Soundlevel = field.Reader.ReadInt32(),
							Attacksound = field.Reader.ReadUInt32(),
							Throwableprimedsound = field.Reader.ReadUInt32(),
							Attackloopsound = field.Reader.ReadUInt32(),
							Attackfailsound = field.Reader.ReadUInt32(),
							Idlesound = field.Reader.ReadUInt32(),
							Equipsound = field.Reader.ReadUInt32(),
							Unequipsound = field.Reader.ReadUInt32()
						};
						// The fast equip sound is stored on Soundlevel, not on
						// Data.Fastequipsound.
						if (FormVersion >= 123)
							Data.Soundlevel.Fastequipsound = field.Reader.ReadUInt32();
					}
					if (FormVersion >= 67) {
						// From version 108 Accuracybonus is one byte. From 67 to 107 it is four
						// bytes. Both widths go into the same uint, and below 67 nothing is read.
						if (FormVersion >= 108)
							Data.Accuracybonus = field.Reader.ReadByte();
						else
							Data.Accuracybonus = field.Reader.ReadUInt32();
					}
					if (FormVersion >= 74)
						Data.Animationattackseconds = field.Reader.ReadSingle();
					if (FormVersion >= 75)
						Data.Rank = field.Reader.ReadUInt16();
					if (FormVersion >= 77)
						Data.Apcost = field.Reader.ReadSingle();
					if (FormVersion >= 103)
						Data.Fullpowerseconds = field.Reader.ReadSingle();
					if (FormVersion >= 105)
						Data.Minpowerpershot = field.Reader.ReadSingle();
					// Stagger sits after the version 103 and 105 fields in the byte layout even
					// though its gate is lower. The checks follow byte order, not version order,
					// so they must not be sorted by version. At version 90, Stagger is read right
					// after Apcost.
					if (FormVersion >= 87)
						Data.Stagger = field.Reader.ReadInt32();
					if (FormVersion >= 146)
						Data.Colorremappingindex = field.Reader.ReadSingle();
					if (FormVersion >= 146)
						Data.Health = field.Reader.ReadUInt32();
					break;
				case "FNAM":
					Animdata = new() {
						Animationfireseconds = field.Reader.ReadSingle(),
						Leftrumblestrength = field.Reader.ReadSingle(),
						Rightrumblestrength = field.Reader.ReadSingle(),
						Rumbleduration = field.Reader.ReadSingle(),
						Animationreloadseconds = field.Reader.ReadSingle()
					};
					// Projectilecount is a single byte between gated four-byte values. From
					// version 126 FNAM is 41 bytes, and below 55 it is 21 bytes.
					if (FormVersion >= 55)
						Animdata.Boltanimseconds = field.Reader.ReadSingle();
					if (FormVersion >= 66)
						Animdata.Sightedtransitionseconds = field.Reader.ReadSingle();
					Animdata.Projectilecount = field.Reader.ReadByte();
					if (FormVersion >= 80)
						Animdata.Overrideprojectile = field.Reader.ReadUInt32();
					if (FormVersion >= 126)
						Animdata.Rumblepattern = field.Reader.ReadInt32();
					if (FormVersion >= 126)
						Animdata.Rumbedurationms = field.Reader.ReadUInt32();
					break;
				// RGW2 has a fixed layout with no version gates, which comes to 49 bytes.
				case "RGW2":
					Animdatav2 = new() {
						Overrideprojectile = field.Reader.ReadUInt32(),
						Animationfireseconds = field.Reader.ReadSingle(),
						Leftrumblestrength = field.Reader.ReadSingle(),
						Rightrumblestrength = field.Reader.ReadSingle(),
						Rumbleduration = field.Reader.ReadSingle(),
						Animationreloadseconds = field.Reader.ReadSingle(),
						Boltanimseconds = field.Reader.ReadSingle(), //Some how isnt used by the game. Pass through
						Sightedtransitionseconds = field.Reader.ReadSingle(),
						Unsighedtransitionseconds = field.Reader.ReadSingle(),
						Minweapondrawtime = field.Reader.ReadSingle(),
						Rumbledurationms = field.Reader.ReadSingle(),
						Rumblepattern = field.Reader.ReadInt32(),
						Projectilecount = field.Reader.ReadByte()
					};
					break;
				// RGW3 is laid out like RGW2 with Damagebonusmult added, so it comes to 53 bytes.
				// The seventh float is stored as Boltdrawspeed.
				case "RGW3":
					Animdatav3 = new() {
						Overrideprojectile = field.Reader.ReadUInt32(),
						Animationfireseconds = field.Reader.ReadSingle(),
						Leftrumblestrength = field.Reader.ReadSingle(),
						Rightrumblestrength = field.Reader.ReadSingle(),
						Rumbleduration = field.Reader.ReadSingle(),
						Animationreloadseconds = field.Reader.ReadSingle(),
						Boltdrawspeed = field.Reader.ReadSingle(),
						Sightedtransitionseconds = field.Reader.ReadSingle(),
						Unsighedtransitionseconds = field.Reader.ReadSingle(),
						Minweapondrawtime = field.Reader.ReadSingle(),
						Damagebonusmult = field.Reader.ReadSingle(),
						Rumbledurationms = field.Reader.ReadSingle(),
						Rumblepattern = field.Reader.ReadInt32(),
						Projectilecount = field.Reader.ReadByte()
					};
					break;
				// Fixed 12 bytes: two floats and a uint.
				case "CRDT":
					Criticaldata = new() {
						Critdamagemult = field.Reader.ReadSingle(),
						Critchargebonus = field.Reader.ReadSingle(),
						Criteffect = field.Reader.ReadUInt32()
					};
					break;
				case "INAM":
					Impactdataset = field.Reader.ReadUInt32();
					break;
				case "LNAM":
					Npcaddammolist = field.Reader.ReadUInt32();
					break;
				case "WAMD":
					Aimmodel = field.Reader.ReadUInt32();
					break;
				case "WAAM":
					Aimassistmodel = field.Reader.ReadUInt32();
					break;
				case "WZMD":
					Zoom = field.Reader.ReadUInt32();
					break;
				case "CNAM":
					Template = field.Reader.ReadUInt32();
					break;
				case "DAMA":
					// Each DAMA adds an entry, and duplicate damage types are kept. Curvetable is
					// only read from version 152 and stays 0 before that.
					var damagetypeval = new DamagetypesStruct {
						Damagetype = field.Reader.ReadUInt32(),
						Value = field.Reader.ReadUInt32()
					};
					if (FormVersion >= 152)
						damagetypeval.Curvetable = field.Reader.ReadUInt32();
					Damagetypes.Add(damagetypeval);
					break;
				case "FLTR":
					Fltr = field.Reader.ReadNullTerminatedString();
					break;
				case "VCRY":
					Virtualcurrency = field.Reader.ReadUInt32();
					break;
				case "WMCT":
					Minchargetime = field.Reader.ReadSingle();
					break;
				case "CVT0":
					Damagecurve = field.Reader.ReadUInt32();
					break;
				case "CVT1":
					Mindurabilitycurve = field.Reader.ReadUInt32();
					break;
				case "CVT2":
					Conditionlossscale = field.Reader.ReadUInt32();
					break;
				case "CVT3":
					Secondarydamagescale = field.Reader.ReadUInt32();
					break;
				case "CVT4":
					Maxdurabilitycurve = field.Reader.ReadUInt32();
					break;
				case "MASE":
					Meleespeed = field.Reader.ReadInt32();
					break;
				case "DAMS":
					// Same rule as DAMA: one entry per field, with Curvetable read only from
					// version 152.
					var damageconditionval = new DamagetypeconditionscalesStruct {
						Type = field.Reader.ReadUInt32(),
						Amount = field.Reader.ReadUInt32()
					};
					if (FormVersion >= 152)
						damageconditionval.Curvetable = field.Reader.ReadUInt32();
					Damagetypeconditionscales.Add(damageconditionval);
					break;
				default:
					// After reporting, the full length is consumed so that decoding of later
					// fields is not thrown off.
					ESMImporter.ReportMissingField(field.Signature, Signature);
					field.Reader.ReadBytes(field.Length);
					break;
			}
			// This runs once per pass for the field the pass started with. Fields consumed by
			// Destructible.Load through the advanced index are not checked here.
			field.Check();
		}
	}

	//Structs
	[Serializable]
	public class DamagetypesStruct {
		/// <summary>Curve Table.<br/>Points to a CURV record</summary>
		// Fewest Occurrences = 0
		// Most Occurrences = 1
		public uint Curvetable { get; internal set; }

		/// <summary>Damage Value</summary>
		public uint Value { get; internal set; }

		/// <summary>RADS radiation damage<br/>203884 blunt<br/>203881 bullets<br/>203879 cold<br/>203883 energy<br/>203878 explosive<br/>20387A fire<br/>203882 slashing</summary>
		public uint Damagetype { get; internal set; }
	}
	/// <summary>
	/// Only the DNAM case fills this, with members gated by form version.
	/// </summary>
	[Serializable]
	public class WeapDataStruct {
		public uint Ammo { get; set; }

		public float Speed { get; set; }

		public float Reloadspeed { get; set; }

		public float Npcreloaddelay { get; set; }

		public float Reach { get; set; }

		public float Reachengagementmult { get; set; }

		public float Minrange { get; set; }

		public float Maxrange { get; set; }

		public float Attackdelayseconds { get; set; }

		public float Unused { get; set; } //AimArc is always 360 and unused.

		public float Outofrangemult { get; set; }

		public int Onhit { get; set; }

		public uint Skill { get; set; }

		public uint Resists { get; set; }

		public WeaponDataFlags Flags { get; set; }

		public short Capacity { get; set; }

		/// <summary>
		/// Read as one byte, so it holds values from 0 to 255 only.
		/// </summary>
		public int Weapontype { get; set; }

		public float Secondarydamage { get; set; }

		public float Weight { get; set; }

		public uint Value { get; set; }

		public ushort Basedamage { get; set; }

		public SoundlevelStruct Soundlevel { get; set; }

		/// <summary>
		/// Holds either a one-byte or a four-byte source value, depending on form version.
		/// </summary>
		public uint Accuracybonus { get; set; }

		public float Animationattackseconds { get; set; }

		public ushort Rank { get; set; }

		public float Apcost { get; set; }

		public float Fullpowerseconds { get; set; }

		public float Minpowerpershot { get; set; }

		public int Stagger { get; set; }

		public float Colorremappingindex { get; set; }

		public uint Health { get; set; }

		/// <summary>
		/// The DNAM case stores the fast equip sound on Soundlevel.Fastequipsound, not here.
		/// </summary>
		public uint Fastequipsound { get; internal set; }
	}
	[Serializable]
	public class SoundlevelStruct {
		public int Soundlevel { get; set; }

		public uint Attacksound { get; set; }

		public uint Throwableprimedsound { get; set; }

		public uint Attackloopsound { get; set; }

		public uint Attackfailsound { get; set; }

		public uint Idlesound { get; set; }

		public uint Equipsound { get; set; }

		public uint Unequipsound { get; set; }

		public uint Fastequipsound { get; set; }
	}
	[Serializable]
	public class AnimdataStruct {
		public float Animationfireseconds { get; set; }

		public float Leftrumblestrength { get; set; }

		public float Rightrumblestrength { get; set; }

		public float Rumbleduration { get; set; }

		public float Animationreloadseconds { get; set; }

		public float Boltanimseconds { get; set; }

		public float Sightedtransitionseconds { get; set; }

		public byte Projectilecount { get; set; }

		public uint Overrideprojectile { get; set; }

		public int Rumblepattern { get; set; }

		public uint Rumbedurationms { get; set; }
	}
	[Serializable]
	public class Animdatav2Struct {
		public uint Overrideprojectile { get; set; }

		public float Animationfireseconds { get; set; }

		public float Leftrumblestrength { get; set; }

		public float Rightrumblestrength { get; set; }

		public float Rumbleduration { get; set; }

		public float Animationreloadseconds { get; set; }

		public float Boltanimseconds { get; set; }                      //Some how isnt used by the game. Pass through

		public float Sightedtransitionseconds { get; set; }

		public float Unsighedtransitionseconds { get; set; }

		public float Minweapondrawtime { get; set; }

		public float Rumbledurationms { get; set; }

		public int Rumblepattern { get; set; }

		public byte Projectilecount { get; set; }
	}
	[Serializable]
	public class Animdatav2Struct1 {
		public uint Overrideprojectile { get; set; }

		public float Animationfireseconds { get; set; }

		public float Leftrumblestrength { get; set; }

		public float Rightrumblestrength { get; set; }

		public float Rumbleduration { get; set; }

		public float Animationreloadseconds { get; set; }

		public float Boltdrawspeed { get; set; }

		public float Sightedtransitionseconds { get; set; }

		public float Unsighedtransitionseconds { get; set; }

		public float Minweapondrawtime { get; set; }

		public float Damagebonusmult { get; set; }

		public float Rumbledurationms { get; set; }

		public int Rumblepattern { get; set; }

		public byte Projectilecount { get; set; }
	}
	[Serializable]
	public class CriticaldataStruct {
		public float Critdamagemult { get; set; }

		public float Critchargebonus { get; set; }

		public uint Criteffect { get; set; }
	}
	[Serializable]
	public class DamagetypeconditionscalesStruct {
		//DT ID - Points to a DMGT record
		public uint Type { get; set; }


		public uint Amount { get; set; }

		/// <summary>Curve Table.<br/>Points to a CURV record</summary>
		// Fewest Occurrences = 0
		// Most Occurrences = 1
		public uint Curvetable { get; set; }
	}
}
