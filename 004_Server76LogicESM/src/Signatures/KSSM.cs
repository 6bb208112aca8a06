namespace Server76.Logic.ESM.Signatures
{
	using System.ComponentModel.DataAnnotations;
	using System.IO;
	using Server76.Common;
	using Server76.Logic.ESM;
	using Server76.Logic.ESM.ESMProcessor;
	using Server76.Logic.Services.ServiceClasses;

	/// <summary>
	/// Sound mapping record. Each KNAM adds one entry to Keywords and each RNAM one to Sounds; every
	/// other known sub-field is a single value, so a repeated field overwrites the earlier one.
	/// </summary>
	public class KSSM : TESForm
	{

		///<summary>KSSM.DNAM-Sub-Signature</summary>
		public uint Primarydescriptor
		{
			get; set;
		}

		///<summary>KSSM.FNAM-Sub-Signature</summary>
		public uint Triggersound
		{
			get; set;
		}

		///<summary>KSSM.ENAM-Sub-Signature</summary>
		public uint Exteriortail
		{
			get; set;
		}

		///<summary>KSSM.VNAM-Sub-Signature</summary>
		public uint Vatsdescriptor
		{
			get; set;
		}

		///<summary>KSSM.TNAM-Sub-Signature</summary>
		public float Vatsthreshold
		{
			get; set;
		}

		///<summary>KSSM.KNAM-Sub-Signature</summary>
		public List<uint> Keywords
		{
			get; set;
		} = new List<uint>();

		///<summary>KSSM.RNAM-Sub-Signature</summary>
		public List<KssmSoundsStruct> Sounds
		{
			get; set;
		} = new List<KssmSoundsStruct>();
		public KSSM() : base()
		{
		}
		public KSSM(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
		{
		}

		public override void Load()
		{
			foreach (FieldData Field in GetFields())
			{
				switch (Field.Signature)
				{
					case "EDID":
						EditorId = Field.Reader.ReadNullTerminatedString();
						break;

					case "DNAM":
						Primarydescriptor = Field.Reader.ReadUInt32();
						break;

					case "FNAM":
						Triggersound = Field.Reader.ReadUInt32();
						break;

					case "ENAM":
						Exteriortail = Field.Reader.ReadUInt32();
						break;

					case "VNAM":
						Vatsdescriptor = Field.Reader.ReadUInt32();
						break;

					case "TNAM":
						Vatsthreshold = (float)Field.Reader.ReadSingle();
						break;

					// Each KNAM adds one keyword.
					case "KNAM":
						Keywords.Add(Field.Reader.ReadUInt32());
						break;

					// RNAM is 8 bytes: an int reverb class, then a uint descriptor. Each RNAM
					// adds one entry to Sounds.
					case "RNAM":
						Sounds.Add(new KssmSoundsStruct { Reverbclass = Field.Reader.ReadInt32(), Descriptor = Field.Reader.ReadUInt32() });
						break;

					default:
						ESMImporter.ReportMissingField(Field.Signature, Signature);
						Field.Reader.ReadBytes(Field.Length);
						break;

				}
				Field.Check();
			}
		}
		public class KssmSoundsStruct
		{

			[Key]
			public uint FormID
			{
				get; set;
			}
			public int Reverbclass
			{
				get; set;
			}

			public uint Descriptor
			{
				get; set;
			}
		}

	}
}
