/*
 * Reads a keyword record's sub-fields into properties, picking a case for each field from
 * GetFields by its signature. FTAG is the only known field kept as a list. The other known fields
 * overwrite on repeat, and unknown ones are reported and their bytes consumed.
 */
namespace Server76.Logic.ESM.Signatures
{

	using System.ComponentModel.DataAnnotations;
	using System.Collections.Generic;
	using System.Drawing;
	using System.IO;
	using Server76.Common;
	using Server76.Logic.ESM;
	using Server76.Logic.ESM.ESMProcessor;
	using Server76.Logic.Services.ServiceClasses;

	public class KYWD : TESForm
	{

		///<summary>KYWD.FTAG-Sub-Signature</summary>
		public List<string> Seasontags { get; set; } = new List<string>();

		///<summary>KYWD.XALG-Sub-Signature</summary>
		public ATXFLAG Atxflags
		{
			get; set;
		}

		///<summary>KYWD.CNAM-Sub-Signature</summary>
		public ColorStruct Color
		{
			get; set;
		}

		///<summary>KYWD.DNAM-Sub-Signature</summary>
		public string Notes
		{
			get; set;
		}

		///<summary>KYWD.TNAM-Sub-Signature</summary>
		public int Type
		{
			get; set;
		}

		///<summary>KYWD.ENAM-Sub-Signature</summary>
		public string Iconname
		{
			get; set;
		}

		///<summary>KYWD.NTWK-Sub-Signature</summary>
		public bool Networkmarker
		{
			get; set;
		}

		///<summary>KYWD.FULL-Sub-Signature</summary>
		public string Name
		{
			get; set;
		}

		///<summary>KYWD.NNAM-Sub-Signature</summary>
		public string Displayname
		{
			get; set;
		}
		public KYWD() : base()
		{
		}
		public KYWD(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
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

					// Each FTAG appends one string, so the tags stay in file order.
					case "FTAG":
						Seasontags.Add(Field.Reader.ReadNullTerminatedString());
						break;

					case "XALG":
						// The field length is passed to ReadULong, and the value is cast to
						// ATXFLAG.
						Atxflags = (ATXFLAG)Field.Reader.ReadULong(Field.Length);
						break;

					case "CNAM":
						Color = Field.ReadColor();
						break;

					case "DNAM":
						Notes = Field.Reader.ReadNullTerminatedString();
						break;

					case "TNAM":
						// TNAM is read as a signed 32-bit int.
						Type = Field.Reader.ReadInt32();
						break;

					case "ENAM":
						Iconname = Field.Reader.ReadNullTerminatedString();
						break;

					case "NTWK":
						// Presence alone sets the flag, and this case reads no payload. A record
						// without NTWK keeps false.
						Networkmarker = true;
						break;

					case "FULL":
						Name = Field.ReadDisplayString();
						break;

					case "NNAM":
						Displayname = Field.Reader.ReadNullTerminatedString();
						break;

					default:
						ESMImporter.ReportMissingField(Field.Signature, Signature);
						Field.Reader.ReadBytes(Field.Length);
						break;

				}
				Field.Check();
			}
		}
	}
}
