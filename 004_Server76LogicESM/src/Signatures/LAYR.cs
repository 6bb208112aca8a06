/*
 * Reads a layer record: an editor id, a parent form id from PNAM and a colour from XCLP, reporting
 * and skipping any other field.
 */
namespace Server76.Logic.ESM.Signatures
{

	using System.ComponentModel.DataAnnotations;
	using System.Drawing;
	using System.IO;
	using Server76.Common;
	using Server76.Logic.ESM;
	using Server76.Logic.ESM.ESMProcessor;
	using Server76.Logic.Services.ServiceClasses;

	public class LAYR : TESForm
	{

		///<summary>LAYR.PNAM-Sub-Signature</summary>
		public uint Parent
		{
			get; set;
		}

		///<summary>LAYR.XCLP-Sub-Signature</summary>
		public ColorStruct Color
		{
			get; set;
		}
		public LAYR() : base()
		{
		}
		public LAYR(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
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
						// PNAM is one 32-bit form id. A record without it keeps 0.
						Parent = Field.Reader.ReadUInt32();
						break;

					case "XCLP":
						Color = Field.ReadColor();
						break;

					default:
						// Unknown fields are reported, then their Length bytes are read to move
						// past them.
						ESMImporter.ReportMissingField(Field.Signature, Signature);
						Field.Reader.ReadBytes(Field.Length);
						break;

				}
				Field.Check();
			}
		}
	}
}
