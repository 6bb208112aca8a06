/*
 * Reads a key-item record's sub-fields into typed properties by walking GetFields with an index
 * and picking a case by each signature. Destruction data can span several fields in a row, so
 * DEST.Load receives the whole list and the loop index by reference and may move it forward. Model
 * and keyword fields go to the MODL and KSIZ objects created at construction. Unknown fields are
 * reported and their bytes consumed.
 */
namespace Server76.Logic.ESM.Signatures
{
	using System.ComponentModel.DataAnnotations;
	using System.IO;
	using Server76.Common;
	using Server76.Logic.ESM;
	using Server76.Logic.ESM.ESMProcessor;
	using Server76.Logic.ESM.SubSignatures;
	using Server76.Logic.Services.ServiceClasses;

	public class KEYM : TESForm
	{

		///<summary>KEYM.FormFlags-Sub-Signature</summary>
		public ALCH_BOOK_SCRL_AMMO_ARMO_INGR_KEYM_MISC_FURN_WEAPFlags KeymFlags
		{
			// Nothing is stored here: each read recasts the current FormFlags to the shared flags
			// type.
			get
			{
				return (ALCH_BOOK_SCRL_AMMO_ARMO_INGR_KEYM_MISC_FURN_WEAPFlags)FormFlags;
			}
		}

		///<summary>KEYM.VMAD-Sub-Signature</summary>
		public VMAD Virtualmachineadapter
		{
			get; set;
		}

		///<summary>KEYM.OBND-Sub-Signature</summary>
		public ObjectboundsStruct Objectbounds
		{
			get; set;
		}

		///<summary>KEYM.PTRN-Sub-Signature</summary>
		public uint Previewtransform
		{
			get; set;
		}

		///<summary>KEYM.XALG-Sub-Signature</summary>
		public ATXFLAG Atxflags
		{
			get; set;
		}

		///<summary>KEYM.FULL-Sub-Signature</summary>
		public string Name
		{
			get; set;
		}

		///<summary>KEYM.ICON-Sub-Signature</summary>
		public string Inventoryimage
		{
			get; set;
		}

		///<summary>KEYM.MICO-Sub-Signature</summary>
		public string Messageicon
		{
			get; set;
		}

		///<summary>KEYM.YNAM-Sub-Signature</summary>
		public uint Pickupsound
		{
			get; set;
		}

		///<summary>KEYM.ZNAM-Sub-Signature</summary>
		public uint Putdownsound
		{
			get; set;
		}

		///<summary>KEYM.VCRY-Sub-Signature</summary>
		public uint Virtualcurrency
		{
			get; set;
		}

		///<summary>KEYM.DATA-Sub-Signature</summary>
		public KeyMDataStruct Data
		{
			get; set;
		}

		///<summary>KEYM.DIQO-Sub-Signature</summary>
		public uint Quest
		{
			get; set;
		}

		///<summary>KEYM.MODL-Sub-Signature</summary>
		public MODL Modelgroup { get; set; } = new MODL();

		///<summary>KEYM.DEST-Sub-Signature</summary>
		public DEST Destructible { get; set; } = new DEST();

		///<summary>KEYM.KSIZ-Sub-Signature</summary>
		public KSIZ Keywordslist { get; set; } = new KSIZ();
		public KEYM() : base()
		{
		}
		public KEYM(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
		{
		}

		public override void Load()
		{
			// The loop is indexed rather than foreach, because the destruction branch takes i by
			// ref and can move it past the fields it consumed.
			var Fields = GetFields();
			for (int i = 0; i < Fields.Count; i++)
			{
				// Field is taken before the switch, so Check at the end runs on the field that
				// started this iteration even if i has moved.
				var Field = Fields[i];
				switch (Field.Signature)
				{
					case "EDID":
						EditorId = Field.Reader.ReadNullTerminatedString();
						break;

					// AQIC is passed to Skip, and nothing is stored.
					case "AQIC":
						Field.Reader.Skip();
						break;

					case "VMAD":
						Virtualmachineadapter = Field.ReadVMAD();
						break;

					case "OBND":
						Objectbounds = Field.ReadObjectBounds();
						break;

					case "PTRN":
						Previewtransform = Field.Reader.ReadUInt32();
						break;

					case "XALG":
						// The field length is passed to ReadULong, and the result is cast to the
						// ATXFLAG flags type.
						Atxflags = (ATXFLAG)Field.Reader.ReadULong(Field.Length);
						break;

					case "FULL":
						Name = Field.ReadDisplayString();
						break;

					case "ICON":
						Inventoryimage = Field.Reader.ReadNullTerminatedString();
						break;

					case "MICO":
						Messageicon = Field.Reader.ReadNullTerminatedString();
						break;
					// The default sits in the middle of the switch, but C# matches cases by label,
					// not by position. The YNAM through DIQO cases below are still reached.
					default:
						if (DEST.Tags.Contains(Field.Signature))
						{
							Destructible.Load(Field.Reader, Field.Signature, this, Fields, ref i);
						}
						else if (MODL.Tags.Contains(Field.Signature))
						{
							Modelgroup.Load(Field.Reader, Field.Signature, this);
						}
						else
						{
							ESMImporter.ReportMissingField(Field.Signature, Signature);
							Field.Reader.ReadBytes(Field.Length);
						}
						break;

					case "YNAM":
						Pickupsound = Field.Reader.ReadUInt32();
						break;

					case "ZNAM":
						Putdownsound = Field.Reader.ReadUInt32();
						break;

					// KSIZ and KWDA both go to Keywordslist, each with the signature that
					// identifies it, so one object receives both fields.
					case "KSIZ":
						Keywordslist.Load(Field.Reader, Field.Signature, this);
						break;

					case "KWDA":
						Keywordslist.Load(Field.Reader, Field.Signature, this);
						break;

					case "VCRY":
						Virtualcurrency = Field.Reader.ReadUInt32();
						break;

					case "DATA":
						// DATA is an int value followed by a float weight, 8 bytes. Each DATA
						// replaces the earlier object.
						Data = new();
						Data.Value = Field.Reader.ReadInt32();
						Data.Weight = (float)Field.Reader.ReadSingle();
						break;

					case "DIQO":
						Quest = Field.Reader.ReadUInt32();
						break;

				}
				Field.Check();
			}
		}
		public class KeyMDataStruct
		{

			[Key]
			public uint FormID
			{
				get; set;
			}
			public int Value
			{
				get; set;
			}

			public float Weight
			{
				get; set;
			}
		}

	}
}
