/*
 * Parses one NPC_ record from an ESM stream into typed properties. Load takes the field list from
 * GetFields and offers each field, in order, to a chain of handlers: LoadRecordField, then the
 * DEST destructible loader, then LoadActorField, then the OBTE object-template loader, then
 * LoadAppearanceField. The first handler that accepts a field reads its bytes. A field that no
 * handler claims is reported and its bytes are skipped. Attack fields share state across calls: an
 * ATKD field opens a new attack entry, and the ATKE, ATKW, ATKS, ATKT and CTDA fields that follow
 * fill in that same entry.
 */
namespace Server76.Logic.ESM.Signatures;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.ESM.ESMProcessor;

public class NPC_ : ESMProcessor.TESForm
{
	/// <summary>
	/// Attack entry most recently opened by an ATKD field, kept between handler calls so later
	/// attack fields can add to it; it stays null until the first ATKD, and CTDA uses a
	/// null-conditional call, so a condition read while it is null is dropped.
	/// </summary>
	private NpcAttacksStruct activeAttackdata;

	/// <summary>
	/// Leaves every property at its default; the collection and sub-struct properties that have
	/// initializers start empty rather than null.
	/// </summary>
	public NPC_() { }

	public NPC_(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

	public VMAD Virtualmachineadapter { get; set; }

	public ObjectboundsStruct Objectbounds { get; set; }

	public OPDSStruct Objectplacementdefaults { get; set; }

	public uint Previewtransform { get; set; }

	public uint Animationsound { get; set; }

	public uint Snaptemplate { get; set; }

	public uint Defaultlayer { get; set; }

	public ATXFLAG Atxflags { get; set; }

	public ConfigurationStruct Configuration { get; set; }

	/// <summary>
	/// Filled from SNAM, keyed by faction form id with a signed rank; Dictionary.Add throws
	/// ArgumentException if the same faction id appears twice.
	/// </summary>
	public Dictionary<uint, sbyte> Factions { get; set; } = new Dictionary<uint, sbyte>();

	public uint Deathitem { get; set; }

	public uint Voice { get; set; }

	public uint Defaulttemplate { get; set; }

	public uint Legendarytemplate { get; set; }

	public uint Legendarychance { get; set; }

	public TemplateactorsStruct Templateactors { get; set; }

	public uint Race { get; set; }

	public uint Count { get; set; }

	public List<uint> Actoreffect { get; set; } = new List<uint>();

	/// <summary>
	/// One entry per id/count pair read from CNTO; the private setter means only this class can
	/// replace the list.
	/// </summary>
	public List<DefaultItems> Items { get; private set; } = new List<DefaultItems>();

	public uint Skin { get; set; }

	public uint Farawaymodel { get; set; }

	public uint Attackrace { get; set; }

	/// <summary>
	/// Created up front because DEST.Load is called once per destructible field and builds up this
	/// one instance.
	/// </summary>
	public DEST Destructible { get; set; } = new DEST();

	/// <summary>
	/// Each ATKD appends one entry here, and later attack fields change that entry in place through
	/// activeAttackdata.
	/// </summary>
	public List<NpcAttacksStruct> Attacks { get; set; } = new List<NpcAttacksStruct>();

	public uint Spectatoroverridepkglist { get; set; }

	public uint Observedeadbodyoverridepkglist { get; set; }

	public uint Guardwarnoverridepkglist { get; set; }

	public uint Combatoverridepkglist { get; set; }

	public uint Followercmdpkglist { get; set; }

	public uint Followelevatorpkglist { get; set; }

	public uint Perkcount { get; set; }

	/// <summary>
	/// Filled from PRKR; the rank is stored as 0 when the field ends right after a perk id.
	/// </summary>
	public Dictionary<uint, byte> Perks { get; set; } = new Dictionary<uint, byte>();

	/// <summary>
	/// Null until a PRPS field arrives; each PRPS replaces the list rather than appending to it.
	/// </summary>
	public List<ActorCurveStruct> Properties { get; set; }

	public List<uint> Packages { get; set; } = new List<uint>();

	/// <summary>
	/// Null until FTYP; each FTYP field replaces the whole list.
	/// </summary>
	public List<uint> Forcedlocreftypes { get; set; }

	public uint Nativeterminal { get; set; }

	public uint Instancenaming { get; set; }

	/// <summary>
	/// Both KSIZ and KWDA load into this same instance, so the keyword count and the keyword data
	/// end up together.
	/// </summary>
	public KSIZ Keywordslist { get; set; } = new KSIZ();

	public OBTE Objecttemplate { get; set; } = new OBTE();

	public COCTInventory Inventory { get; set; }

	public AidataStruct Aidata { get; set; }

	/// <summary>
	/// Null until APPR; each APPR field replaces the list.
	/// </summary>
	public List<uint> Attachparentslots { get; set; }

	public List<uint> Actorsounds { get; set; } = new List<uint>();

	public uint Class { get; set; }

	public string Name { get; set; }

	public string Shortname { get; set; }

	public NpcDnamStruct Dnam { get; set; }

	public uint Combatstyle { get; set; }

	public uint Giftfilter { get; set; }

	public uint Haircolor { get; set; }

	public float Minheight { get; set; }

	public float Maxheight { get; set; }

	public WeightStruct Weight { get; set; }

	public int Soundlevel { get; set; }

	public uint Inheritssoundsfrom { get; set; }

	public uint Powerarmorstand { get; set; }

	public uint Defaultoutfit { get; set; }

	public uint Sleepingoutfit { get; set; }

	public uint Defaultpackagelist { get; set; }

	public uint Crimefaction { get; set; }

	public uint Headparts { get; set; }

	public uint Facialhaircolor { get; set; }

	public uint Headtexture { get; set; }

	/// <summary>
	/// Stored as bytes from QNAM's four floats, each scaled by 255.
	/// </summary>
	public ColorStruct Texturelighting { get; set; }

	/// <summary>
	/// There is only one instance, so each TETI or TEND overwrites Index or Data and only the last
	/// pair read is kept.
	/// </summary>
	public FacetintinglayersStruct Facetintinglayers { get; set; } = new FacetintinglayersStruct();

	public List<uint> Morphkeys { get; set; }

	public List<float> Morphvalues { get; set; }

	public BodymorphregionvaluesStruct Bodymorphregionvalues { get; set; } = new BodymorphregionvaluesStruct();

	public FacemorphsStruct Facemorphs { get; set; } = new FacemorphsStruct();

	public float Facialmorphintensity { get; set; }

	public string Activatetextoverride { get; set; }

	public uint Healthcurvetable { get; set; }

	public uint Xpcurvetable { get; set; }

	public uint Ewsactorcostcurvetable { get; set; }

	public ActorscalingdataStruct Actorscalingdata { get; set; } = new ActorscalingdataStruct();

	public class DefaultItems
	{
		public uint ItemId { get; set; }

		public int Count { get; set; }
	}

	/// <summary>
	/// ACBS layout: a 4-byte Flags followed by seven 16-bit values in declaration order, 18 bytes
	/// in total; the loader then skips 2 more bytes, giving 20.
	/// </summary>
	public class ConfigurationStruct
	{
		public uint Flags { get; set; }

		public short Xpvalueoffset { get; set; }

		public short Ifflag7pclevelmultissetmultiplybny1000 { get; set; }

		public ushort Calcminlevel { get; set; }

		public ushort Calcmaxlevel { get; set; }

		public short Dispositionbase { get; set; }

		public ushort Usetemplateactors { get; set; }

		public ushort Bleedoutoverride { get; set; }
	}

	/// <summary>
	/// Each of the six values is set by its own field (AJLN, AJLX, AJLO, AJNG, AJXG, AJOG), so any
	/// of them not present stays 0.
	/// </summary>
	public class ActorscalingdataStruct
	{
		public uint Minlevel { get; set; }

		public uint Maxlevel { get; set; }

		public uint Leveloffset { get; set; }

		public uint Minlevelglobal { get; set; }

		public uint Maxlevelglobal { get; set; }

		public uint Leveloffsetglobal { get; set; }
	}

	public class FactionsStruct
	{
		public uint Faction { get; set; }

		public sbyte Rank { get; set; }
	}

	/// <summary>
	/// TPTA layout: fourteen consecutive uint values in declaration order, 56 bytes.
	/// </summary>
	public class TemplateactorsStruct
	{
		public uint Traits { get; set; }

		public uint Stats { get; set; }

		public uint Factions { get; set; }

		public uint Spelllist { get; set; }

		public uint Aidata { get; set; }

		public uint Aipackages { get; set; }

		public uint Modelanimation { get; set; }

		public uint Basedata { get; set; }

		public uint Inventory { get; set; }

		public uint Script { get; set; }

		public uint Defpacklist { get; set; }

		public uint Attackdata { get; set; }

		public uint Keywords { get; set; }

		public uint Objecttemplate { get; set; }
	}

	/// <summary>
	/// ATKD layout: eleven 4-byte values in declaration order, 44 bytes, plus Float when
	/// FormVersion is 185 or higher, 48 bytes.
	/// </summary>
	public class NpcAttackdataStruct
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

		/// <summary>
		/// Set only for FormVersion 185 and above; older records leave it at 0.
		/// </summary>
		public float Float { get; internal set; }
	}

	public class NpcAttacksStruct
	{
		public string Attackevent { get; set; }

		public NpcAttackdataStruct Attackdata { get; set; } = new NpcAttackdataStruct();

		public uint Weaponslot { get; set; }

		public uint Requiredslot { get; set; }

		public string Description { get; set; }

		public List<CTDA.ConditionsStruct> Conditions { get; set; } = new List<CTDA.ConditionsStruct>();
	}

	public class AggroStruct
	{
		public bool Aggroradiusbehavior { get; set; }

		public byte Unused { get; set; }

		public uint Warn { get; set; }

		public uint Warnattack { get; set; }

		public uint Attack { get; set; }

		/// <summary>
		/// Set only when FormVersion is 29 or higher; otherwise it stays false.
		/// </summary>
		public bool Noslowapproach { get; internal set; }
	}

	/// <summary>
	/// The six personality values are read as single unsigned bytes, so they range from 0 to 255
	/// even though the properties are int.
	/// </summary>
	public class AidataStruct
	{
		public int Aggression { get; set; }

		public int Confidence { get; set; }

		public byte Energylevel { get; set; }

		public int Morality { get; set; }

		public int Mood { get; set; }

		public int Assistance { get; set; }

		public AggroStruct Aggro { get; set; }

		public bool Noslowapproach { get; set; }
	}

	/// <summary>
	/// DNAM layout: three ushorts and one byte, followed by one padding byte that is skipped, 8
	/// bytes.
	/// </summary>
	public class NpcDnamStruct
	{
		public ushort Basehealth { get; set; }

		public ushort Baseactionpoints { get; set; }

		public ushort Farawaymodeldistance { get; set; }

		public byte Gearedupweapons { get; set; }
	}

	public class WeightStruct
	{
		public float Thin { get; set; }

		public float Muscular { get; set; }

		public float Fat { get; set; }
	}

	public class NpcIndexStruct
	{
		public int Datatype { get; set; }

		public ushort Index { get; set; }
	}

	/// <summary>
	/// Filled from TEND: Div100 is always read, while Color and Templatecolorindex are read only
	/// when the field is longer than one byte.
	/// </summary>
	public class NPCDataStruct
	{
		public byte Div100 { get; set; }

		public ColorStruct Color { get; set; }

		public short Templatecolorindex { get; set; }
	}

	public class FacetintinglayersStruct
	{
		public NpcIndexStruct Index { get; set; }

		public NPCDataStruct Data { get; set; }
	}

	public class BodymorphregionvaluesStruct
	{
		public float Head { get; set; }

		public float Uppertorso { get; set; }

		public float Arms { get; set; }

		public float Lowertorso { get; set; }

		public float Legs { get; set; }
	}

	/// <summary>
	/// FMRS fills each array with three floats, position first and then rotation.
	/// </summary>
	public class NpcValuesStruct
	{
		public float[] Position { get; set; }

		public float[] Rotation { get; set; }
	}

	public class FacemorphsStruct
	{
		public uint Index { get; set; }

		public NpcValuesStruct Values { get; set; }
	}

	/// <summary>
	/// The loop index is passed by ref to handlers that can consume several fields (DEST, CTDA), so
	/// after they move i forward, the loop's own i++ continues with the first unconsumed field.
	/// </summary>
	public override void Load()
	{
		var fields = this.GetFields();

		for (var i = 0; i < fields.Count; i++)
		{
			var field = fields[i];

			if (!this.LoadRecordField(field))
			{
				// A CTDA goes to the destructible loader only when DEST.OwnsCondition says it
				// belongs there; otherwise it falls through to LoadActorField and attaches to the
				// current attack.
				if (DEST.Tags.Contains(field.Signature) && (field.Signature != "CTDA" || DEST.OwnsCondition(fields, i)))
				{
					this.Destructible.Load(field.Reader, field.Signature, this, fields, ref i);
				}
				else if (!this.LoadActorField(fields, ref i, field))
				{
					if (OBTE.Tags.Contains(field.Signature))
					{
						this.Objecttemplate.Load(field.Reader, field.Signature, this);
					}
					else if (!this.LoadAppearanceField(field))
					{
						// Unclaimed fields are reported with both the field and record signatures
						// and then read past by their full Length, so the reader stays lined up
						// for the next field.
						ESMImporter.ReportMissingField(field.Signature, this.Signature);
						field.Reader.ReadBytes(field.Length);
					}
				}
			}

			// Runs after every field, whichever handler took it, including fields that were
			// skipped.
			field.Check();
		}
	}

	/// <summary>
	/// First handler in the chain; it returns true when it consumed the field and false to pass the
	/// field on to the next handler.
	/// </summary>
	private bool LoadRecordField(ESMProcessor.FieldData field)
	{
		switch (field.Signature)
		{
			case "CS2D":
			case "CS2E":
			case "CS2F":
			case "DATA":
			case "NAM5":

				// These fields are accepted and discarded through Skip, so they are never reported
				// as missing.
				field.Reader.Skip();
				break;

			case "CNTO":

				// The end point is absolute (current position plus Length), and each pass reads 8
				// bytes; for example, a Length of 16 gives two items.
				var cntoEnd = field.Reader.BaseStream.Position + field.Length;

				while (field.Reader.BaseStream.Position < cntoEnd)
				{
					var itemId = field.Reader.ReadUInt32();
					var count = field.Reader.ReadInt32();

					this.Items.Add(new DefaultItems { ItemId = itemId, Count = count });
				}

				break;

			case "MSDV":
				{
					field.Reader.Skip();
					break;
				}

			case "EDID":
				// The editor id is stored on the inherited EditorId.
				this.EditorId = field.Reader.ReadNullTerminatedString(0);
				break;

			case "VMAD":

				this.Virtualmachineadapter = field.ReadVMAD();
				break;

			case "OBND":

				this.Objectbounds = field.ReadObjectBounds();
				break;

			case "OPDS":

				this.Objectplacementdefaults = new OPDSStruct(field.Reader);
				break;

			case "PTRN":

				this.Previewtransform = field.Reader.ReadUInt32();
				break;

			case "STCP":

				this.Animationsound = field.Reader.ReadUInt32();
				break;

			case "SNTP":

				this.Snaptemplate = field.Reader.ReadUInt32();
				break;

			case "DEFL":

				this.Defaultlayer = field.Reader.ReadUInt32();
				break;

			case "XALG":

				// The width of the value read comes from the field's Length before it is cast to
				// ATXFLAG.
				this.Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length);
				break;

			case "ACBS":

				this.Configuration = new ConfigurationStruct();
				this.Configuration.Flags = field.Reader.ReadUInt32();
				this.Configuration.Xpvalueoffset = field.Reader.ReadInt16();
				this.Configuration.Ifflag7pclevelmultissetmultiplybny1000 = field.Reader.ReadInt16();
				this.Configuration.Calcminlevel = field.Reader.ReadUInt16();
				this.Configuration.Calcmaxlevel = field.Reader.ReadUInt16();
				this.Configuration.Dispositionbase = field.Reader.ReadInt16();
				this.Configuration.Usetemplateactors = field.Reader.ReadUInt16();
				this.Configuration.Bleedoutoverride = field.Reader.ReadUInt16();
				// Skips the 2 trailing bytes after the 18 bytes read, so all 20 bytes of ACBS are
				// consumed.
				field.Reader.ReadBytes(2);
				break;

			case "AJLN":

				this.Actorscalingdata.Minlevel = field.Reader.ReadUInt32();
				break;

			case "AJLX":

				this.Actorscalingdata.Maxlevel = field.Reader.ReadUInt32();
				break;

			case "AJLO":

				this.Actorscalingdata.Leveloffset = field.Reader.ReadUInt32();
				break;

			case "AJNG":

				this.Actorscalingdata.Minlevelglobal = field.Reader.ReadUInt32();
				break;

			case "AJXG":

				this.Actorscalingdata.Maxlevelglobal = field.Reader.ReadUInt32();
				break;

			case "AJOG":

				this.Actorscalingdata.Leveloffsetglobal = field.Reader.ReadUInt32();
				break;

			case "SNAM":

				// Each entry is a 4-byte faction id followed by one rank byte reinterpreted as
				// sbyte, so a stored 255 becomes -1.
				while (field.Reader.BaseStream.Position < field.Length)
				{
					this.Factions.Add(field.Reader.ReadUInt32(), (sbyte)field.Reader.ReadByte());
				}

				break;

			case "INAM":

				this.Deathitem = field.Reader.ReadUInt32();
				break;

			case "VTCK":

				this.Voice = field.Reader.ReadUInt32();
				break;

			case "TPLT":

				this.Defaulttemplate = field.Reader.ReadUInt32();
				break;

			case "LTPT":

				this.Legendarytemplate = field.Reader.ReadUInt32();
				break;

			case "LTPC":

				this.Legendarychance = field.Reader.ReadUInt32();
				break;

			case "TPTA":

				this.Templateactors = new TemplateactorsStruct();
				this.Templateactors.Traits = field.Reader.ReadUInt32();
				this.Templateactors.Stats = field.Reader.ReadUInt32();
				this.Templateactors.Factions = field.Reader.ReadUInt32();
				this.Templateactors.Spelllist = field.Reader.ReadUInt32();
				this.Templateactors.Aidata = field.Reader.ReadUInt32();
				this.Templateactors.Aipackages = field.Reader.ReadUInt32();
				this.Templateactors.Modelanimation = field.Reader.ReadUInt32();
				this.Templateactors.Basedata = field.Reader.ReadUInt32();
				this.Templateactors.Inventory = field.Reader.ReadUInt32();
				this.Templateactors.Script = field.Reader.ReadUInt32();
				this.Templateactors.Defpacklist = field.Reader.ReadUInt32();
				this.Templateactors.Attackdata = field.Reader.ReadUInt32();
				this.Templateactors.Keywords = field.Reader.ReadUInt32();
				this.Templateactors.Objecttemplate = field.Reader.ReadUInt32();
				break;

			case "RNAM":

				this.Race = field.Reader.ReadUInt32();
				break;

			case "SPCT":

				// The stored count is not used to bound SPLO; each SPLO field appends exactly one
				// id no matter what the count is.
				this.Count = field.Reader.ReadUInt32();
				break;

			case "SPLO":

				this.Actoreffect.Add(field.Reader.ReadUInt32());
				break;

			default:
				return false;
		}

		return true;
	}

	/// <summary>
	/// Second handler in the chain; it takes the full field list and a ref index because CTDA
	/// parsing can read ahead over related fields.
	/// </summary>
	private bool LoadActorField(List<ESMProcessor.FieldData> fields, ref int i, ESMProcessor.FieldData field)
	{
		switch (field.Signature)
		{
			case "WNAM":

				this.Skin = field.Reader.ReadUInt32();
				break;

			case "ANAM":

				this.Farawaymodel = field.Reader.ReadUInt32();
				break;

			case "ATKR":

				this.Attackrace = field.Reader.ReadUInt32();
				break;

			case "ATKD":
			{
				// The new entry is added to Attacks before it is filled, and activeAttackdata
				// holds the same reference, so later ATKE, ATKW, ATKS, ATKT and CTDA fields update
				// the entry already in the list.
				this.activeAttackdata = new NpcAttacksStruct();
				this.Attacks.Add(this.activeAttackdata);
				this.activeAttackdata.Attackdata.Damagemult = field.Reader.ReadSingle();
				this.activeAttackdata.Attackdata.Attackchange = field.Reader.ReadSingle();
				this.activeAttackdata.Attackdata.Attackspell = field.Reader.ReadUInt32();
				this.activeAttackdata.Attackdata.Attackflags = field.Reader.ReadUInt32();
				this.activeAttackdata.Attackdata.Attackangle = field.Reader.ReadSingle();
				this.activeAttackdata.Attackdata.Strikeangle = field.Reader.ReadSingle();
				this.activeAttackdata.Attackdata.Stagger = field.Reader.ReadSingle();
				this.activeAttackdata.Attackdata.Knockdown = field.Reader.ReadSingle();
				this.activeAttackdata.Attackdata.Recoverytime = field.Reader.ReadSingle();
				this.activeAttackdata.Attackdata.Actionpointsmult = field.Reader.ReadSingle();
				this.activeAttackdata.Attackdata.Staggeroffset = field.Reader.ReadInt32();
				// Newer form versions add a twelfth 4-byte value to ATKD.
				if (this.FormVersion >= 185)
				{
					this.activeAttackdata.Attackdata.Float = field.Reader.ReadSingle();
				}

				break;
			}

			case "ATKE":

				this.activeAttackdata.Attackevent = field.Reader.ReadNullTerminatedString(0);
				break;

			case "ATKW":

				this.activeAttackdata.Weaponslot = field.Reader.ReadUInt32();
				break;

			case "ATKS":

				this.activeAttackdata.Requiredslot = field.Reader.ReadUInt32();
				break;

			case "ATKT":

				this.activeAttackdata.Description = field.Reader.ReadNullTerminatedString(0);
				break;

			case "CTDA":

				// TryParseOneCondition may move i past extra fields that belong to the condition;
				// the condition is kept only if parsing succeeds.
				if (CTDA.TryParseOneCondition(fields, ref i, out var ctda))
				{
					this.activeAttackdata?.Conditions.Add(ctda);
				}

				break;

			case "SPOR":

				this.Spectatoroverridepkglist = field.Reader.ReadUInt32();
				break;

			case "OCOR":

				this.Observedeadbodyoverridepkglist = field.Reader.ReadUInt32();
				break;

			case "GWOR":

				this.Guardwarnoverridepkglist = field.Reader.ReadUInt32();
				break;

			case "ECOR":

				this.Combatoverridepkglist = field.Reader.ReadUInt32();
				break;

			case "FCPL":

				this.Followercmdpkglist = field.Reader.ReadUInt32();
				break;

			case "RCLR":

				this.Followelevatorpkglist = field.Reader.ReadUInt32();
				break;

			case "PRKZ":

				this.Perkcount = field.Reader.ReadUInt32();
				break;

			case "PRKR":
			{
				while (field.Reader.BaseStream.Position < field.Length)
				{
					// A perk id may be followed by a rank byte; if the stream position has already
					// reached the limit after the id, rank 0 is used instead of reading further.
					this.Perks.Add(field.Reader.ReadUInt32(), field.Reader.BaseStream.Position >= field.Length ? (byte)0 : field.Reader.ReadByte());
				}

				break;
			}

			case "PRPS":

				// Each PRPS entry is 12 bytes (actor value id, float value, curve table id); for
				// example, a Length of 24 yields two entries.
				this.Properties = new List<ActorCurveStruct>();
				var prpsEnd = field.Reader.BaseStream.Position + field.Length;

				while (field.Reader.BaseStream.Position < prpsEnd)
				{
					var actorCurveStruct = new ActorCurveStruct();
					actorCurveStruct.Actorvalue = field.Reader.ReadUInt32();
					actorCurveStruct.Value = field.Reader.ReadSingle();
					actorCurveStruct.Curvetable = field.Reader.ReadUInt32();

					this.Properties.Add(actorCurveStruct);
				}

				break;

			case "FTYP":

				this.Forcedlocreftypes = new List<uint>();
				// The end is worked out from the current position, and each pass reads one 4-byte
				// id until that end is reached.
				var ftypEnd = field.Reader.BaseStream.Position + field.Length;

				while (field.Reader.BaseStream.Position < ftypEnd)
				{
					this.Forcedlocreftypes.Add(field.Reader.ReadUInt32());
				}

				break;

			case "NTRM":

				this.Nativeterminal = field.Reader.ReadUInt32();
				break;

			case "INRD":

				this.Instancenaming = field.Reader.ReadUInt32();
				break;

			case "COCT":

				this.Inventory = new COCTInventory();
				// Reading COCT is handed to COCTInventory, which receives the owning record as
				// context.
				this.Inventory.Load(field.Reader, field.Signature, this);
				break;

			case "AIDT":
			{
				this.Aidata = new AidataStruct();
				// AIDT layout: six single bytes, an aggro-radius byte, an unused byte and three
				// uints; with FormVersion 29 or higher, one more uint follows, giving 24 bytes
				// instead of 20.
				this.Aidata.Aggression = field.Reader.ReadByte();
				this.Aidata.Confidence = field.Reader.ReadByte();
				this.Aidata.Energylevel = field.Reader.ReadByte();
				this.Aidata.Morality = field.Reader.ReadByte();
				this.Aidata.Mood = field.Reader.ReadByte();
				this.Aidata.Assistance = field.Reader.ReadByte();
				this.Aidata.Aggro = new AggroStruct();
				// Any nonzero byte counts as true.
				this.Aidata.Aggro.Aggroradiusbehavior = field.Reader.ReadByte() > 0;
				this.Aidata.Aggro.Unused = field.Reader.ReadByte();
				this.Aidata.Aggro.Warn = field.Reader.ReadUInt32();
				this.Aidata.Aggro.Warnattack = field.Reader.ReadUInt32();
				this.Aidata.Aggro.Attack = field.Reader.ReadUInt32();
				if (this.FormVersion >= 29)
				{
					// Any nonzero value sets the flag.
					this.Aidata.Aggro.Noslowapproach = field.Reader.ReadUInt32() != 0;
				}

				break;
			}

			case "PKID":

				this.Packages.Add(field.Reader.ReadUInt32());
				break;

			case "KSIZ":

				// KSIZ and KWDA are sent to the same Load call with their own signatures, and it
				// handles each one according to that signature.
				this.Keywordslist.Load(field.Reader, field.Signature, this);
				break;

			case "KWDA":

				this.Keywordslist.Load(field.Reader, field.Signature, this);
				break;

			case "APPR":

				this.Attachparentslots = new List<uint>();
				// Each pass reads one 4-byte slot id until the computed absolute end is reached.
				var apprEnd = field.Reader.BaseStream.Position + field.Length;

				while (field.Reader.BaseStream.Position < apprEnd)
				{
					this.Attachparentslots.Add(field.Reader.ReadUInt32());
				}

				break;

			default:
				return false;
		}

		return true;
	}

	/// <summary>
	/// Last handler in the chain; when it returns false, Load reports the field as missing and
	/// skips its bytes.
	/// </summary>
	private bool LoadAppearanceField(ESMProcessor.FieldData field)
	{
		switch (field.Signature)
		{
			case "CNAM":

				this.Class = field.Reader.ReadUInt32();
				break;

			case "FULL":

				// FULL, SHRT and ATTX are read through ReadDisplayString rather than as raw
				// null-terminated strings like EDID and ATKE.
				this.Name = field.ReadDisplayString();
				break;

			case "SHRT":

				this.Shortname = field.ReadDisplayString();
				break;

			case "DNAM":
			{
				this.Dnam = new NpcDnamStruct();
				this.Dnam.Basehealth = field.Reader.ReadUInt16();
				this.Dnam.Baseactionpoints = field.Reader.ReadUInt16();
				this.Dnam.Farawaymodeldistance = field.Reader.ReadUInt16();
				this.Dnam.Gearedupweapons = field.Reader.ReadByte();
				// Discards the padding byte so all 8 bytes of DNAM are consumed.
				field.Reader.ReadBytes(1);
				break;
			}

			case "ZNAM":

				this.Combatstyle = field.Reader.ReadUInt32();
				break;

			case "GNAM":

				this.Giftfilter = field.Reader.ReadUInt32();
				break;

			case "HCLF":

				this.Haircolor = field.Reader.ReadUInt32();
				break;

			case "NAM6":

				this.Minheight = field.Reader.ReadSingle();
				break;

			case "NAM4":

				this.Maxheight = field.Reader.ReadSingle();
				break;

			case "MWGT":
			{
				this.Weight = new WeightStruct();
				this.Weight.Thin = field.Reader.ReadSingle();
				this.Weight.Muscular = field.Reader.ReadSingle();
				this.Weight.Fat = field.Reader.ReadSingle();
				break;
			}

			case "NAM8":

				this.Soundlevel = field.Reader.ReadInt32();
				break;

			case "CS2H":

				// Each CS2H field appends one sound id, so repeated fields build up a list.
				this.Actorsounds.Add(field.Reader.ReadUInt32());
				break;

			case "CSCR":

				this.Inheritssoundsfrom = field.Reader.ReadUInt32();
				break;

			case "PFRN":

				this.Powerarmorstand = field.Reader.ReadUInt32();
				break;

			case "DOFT":

				this.Defaultoutfit = field.Reader.ReadUInt32();
				break;

			case "SOFT":

				this.Sleepingoutfit = field.Reader.ReadUInt32();
				break;

			case "DPLT":

				this.Defaultpackagelist = field.Reader.ReadUInt32();
				break;

			case "CRIF":

				this.Crimefaction = field.Reader.ReadUInt32();
				break;

			case "PNAM":

				this.Headparts = field.Reader.ReadUInt32();
				break;

			case "BCLF":

				this.Facialhaircolor = field.Reader.ReadUInt32();
				break;

			case "FTST":

				this.Headtexture = field.Reader.ReadUInt32();
				break;

			case "QNAM":
			{
				this.Texturelighting = new ColorStruct();
				// Each float is multiplied by 255 and cast to byte, which truncates; for example,
				// 0.5 gives 127.5, stored as 127.
				this.Texturelighting.Red = (byte)(field.Reader.ReadSingle() * 255);
				this.Texturelighting.Green = (byte)(field.Reader.ReadSingle() * 255);
				this.Texturelighting.Blue = (byte)(field.Reader.ReadSingle() * 255);
				this.Texturelighting.Alpha = (byte)(field.Reader.ReadSingle() * 255);
				break;
			}

			case "MSDK":

				// MSDK contents are discarded by reading the field's full Length.
				field.Reader.ReadBytes(field.Length);
				break;

			case "TETI":

				this.Facetintinglayers.Index = new NpcIndexStruct();
				this.Facetintinglayers.Index.Datatype = field.Reader.ReadInt16();
				this.Facetintinglayers.Index.Index = field.Reader.ReadUInt16();
				break;

			case "TEND":
			{
				this.Facetintinglayers.Data = new NPCDataStruct();
				this.Facetintinglayers.Data.Div100 = field.Reader.ReadByte();
				// A one-byte TEND holds only Div100; a longer one also holds four colour bytes and
				// an int16 index, 7 bytes in total.
				if (field.Length > 1)
				{
					this.Facetintinglayers.Data.Color = new ColorStruct();
					this.Facetintinglayers.Data.Color.Red = field.Reader.ReadByte();
					this.Facetintinglayers.Data.Color.Green = field.Reader.ReadByte();
					this.Facetintinglayers.Data.Color.Blue = field.Reader.ReadByte();
					this.Facetintinglayers.Data.Color.Alpha = field.Reader.ReadByte();
					this.Facetintinglayers.Data.Templatecolorindex = field.Reader.ReadInt16();
				}

				break;
			}

			case "MRSV":

				// Replaces the default instance; five floats in region order, 20 bytes.
				this.Bodymorphregionvalues = new BodymorphregionvaluesStruct();
				this.Bodymorphregionvalues.Head = field.Reader.ReadSingle();
				this.Bodymorphregionvalues.Uppertorso = field.Reader.ReadSingle();
				this.Bodymorphregionvalues.Arms = field.Reader.ReadSingle();
				this.Bodymorphregionvalues.Lowertorso = field.Reader.ReadSingle();
				this.Bodymorphregionvalues.Legs = field.Reader.ReadSingle();
				break;

			case "FMRI":

				this.Facemorphs.Index = field.Reader.ReadUInt32();
				break;

			case "FMRS":
			{
				this.Facemorphs.Values = new NpcValuesStruct();
				// C# evaluates array initializer elements left to right, so the first three floats
				// in the stream go to Position and the next three go to Rotation.
				this.Facemorphs.Values.Position = new float[] { field.Reader.ReadSingle(), field.Reader.ReadSingle(), field.Reader.ReadSingle() };
				this.Facemorphs.Values.Rotation = new float[] { field.Reader.ReadSingle(), field.Reader.ReadSingle(), field.Reader.ReadSingle() };
				field.Reader.ReadBytes(0);
				break;
			}

			case "FMIN":

				this.Facialmorphintensity = field.Reader.ReadSingle();
				break;

			case "ATTX":

				this.Activatetextoverride = field.ReadDisplayString();
				break;

			case "CVT0":

				this.Healthcurvetable = field.Reader.ReadUInt32();
				break;

			case "CVT2":

				this.Xpcurvetable = field.Reader.ReadUInt32();
				break;

			case "CVT3":

				this.Ewsactorcostcurvetable = field.Reader.ReadUInt32();
				break;

			// PHST is claimed here so it is not reported as missing; no bytes are read for it.
			case "PHST": break;

			default:
				return false;
		}

		return true;
	}
}
