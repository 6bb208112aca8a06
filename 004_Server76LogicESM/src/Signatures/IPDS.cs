/*
 * Reads an IPDS record by walking its fields in order. EDID becomes the editor ID and PNAM becomes
 * one Material/Impact pair. Any other signature is reported and skipped by its length.
 */
namespace Server76.Logic.ESM.Signatures
{
	using System.ComponentModel.DataAnnotations;
	using System.IO;
	using Server76.Common;
	using Server76.Logic.ESM;
	using Server76.Logic.ESM.ESMProcessor;
	using Server76.Logic.Services.ServiceClasses;

	public class IPDS : TESForm
	{

		///<summary>IPDS.PNAM-Sub-Signature</summary>
		public IpdsDataStruct Data
		{
			get; set;
		}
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

					case "PNAM":
						// PNAM is read as two 4-byte unsigned values, 8 bytes in all: Material
						// first, then Impact. A later PNAM replaces an earlier one.
						Data = new();
						Data.Material = (uint)Field.Reader.ReadUInt32();
						Data.Impact = (uint)Field.Reader.ReadUInt32();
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
