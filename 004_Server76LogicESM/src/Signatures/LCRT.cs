/*
 * Reads an LCRT record's fields in order. It keeps the editor ID, a colour and any model
 * subfields, which go to the shared MODL group. TNAM and FNAM are consumed without being stored,
 * and anything else is reported before being skipped.
 */
namespace Server76.Logic.ESM.Signatures
{

	using System.ComponentModel.DataAnnotations;
	using System.Drawing;
	using System.IO;
	using Server76.Common;
	using Server76.Logic.ESM;
	using Server76.Logic.ESM.ESMProcessor;
	using Server76.Logic.ESM.SubSignatures;
	using Server76.Logic.Services.ServiceClasses;

	public class LCRT : TESForm
	{

		///<summary>LCRT.CNAM-Sub-Signature</summary>
		public ColorStruct Color
		{
			get; set;
		}

		///<summary>LCRT.MODL-Sub-Signature</summary>
		public MODL Modelgroup { get; set; } = new MODL();
		public LCRT() : base()
		{
		}
		public LCRT(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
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

					case "CNAM":
						Color = Field.ReadColor();
						break;

					case "TNAM":
						// TNAM and FNAM are skipped by their full length. Unlike unknown fields,
						// they are not reported as missing.
						Field.Reader.ReadBytes(Field.Length);
						break;

					case "FNAM":
						Field.Reader.ReadBytes(Field.Length);
						break;
					default:
						// Model signatures accumulate into the single Modelgroup instance created
						// with the record.
						if (MODL.Tags.Contains(Field.Signature))
						{
							Modelgroup.Load(Field.Reader, Field.Signature, this);
						}
						else
						{
							// Only signatures that are neither listed above nor model tags reach
							// this report.
							ESMImporter.ReportMissingField(Field.Signature, Signature);
							Field.Reader.ReadBytes(Field.Length);
						}
						break;

				}
				Field.Check();
			}
		}
	}
}
