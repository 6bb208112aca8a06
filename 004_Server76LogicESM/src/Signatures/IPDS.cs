namespace Server76.Logic.ESM.Signatures
{
	using System.Collections.Generic;
	using System.ComponentModel.DataAnnotations;
	using System.IO;
	using Server76.Common;
	using Server76.Logic.ESM;
	using Server76.Logic.ESM.ESMProcessor;
	using Server76.Logic.Services.ServiceClasses;

	/// <summary>
	/// Impact set record. Each PNAM pairs a material with an impact.
	/// </summary>
	public class IPDS : TESForm
	{

		///<summary>IPDS.PNAM-Sub-Signature</summary>
		public IpdsDataStruct Data
		{
			get; set;
		}

		///<summary>All IPDS.PNAM pairs, in read order.</summary>
		public List<IpdsDataStruct> Pairs
		{
			get; set;
		} = new();
		public IPDS() : base()
		{
		}
		public IPDS(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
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

					// PNAM is two uints, 8 bytes. Each PNAM replaces Data, so Data holds the last
					// pair read; every pair is kept in Pairs.
					case "PNAM":
						Data = new();
						Data.Material = Field.Reader.ReadUInt32();
						Data.Impact = Field.Reader.ReadUInt32();
						Pairs.Add(Data);
						break;

					default:
						ESMImporter.ReportMissingField(Field.Signature, Signature);
						Field.Reader.ReadBytes(Field.Length);
						break;

				}
				Field.Check();
			}
		}
		public class IpdsDataStruct
		{

			[Key]
			public uint FormID
			{
				get; set;
			}
			public uint Material
			{
				get; set;
			}

			public uint Impact
			{
				get; set;
			}
		}

	}
}
