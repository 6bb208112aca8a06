/*
 * Loads an AAMD record in which every subfield except the EDID string carries one 32-bit float.
 * Load iterates GetFields in order, maps each signature to one property through a fixed switch,
 * and runs field.Check after every field. Signatures without a case go to
 * ESMImporter.ReportMissingField along with this record's signature, and their bytes are skipped,
 * so unknown data never stops the load.
 */
using System.IO;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;
using Server76.Common;
namespace Server76.Logic.ESM.Signatures
{
	/// <summary>
	/// Each float property stays 0 when its subfield is absent, because nothing else here assigns
	/// it; Aimassistenabled is read as a float like the rest.
	/// </summary>
	public class AAMD : ESMProcessor.TESForm
	{
		public float Innerconeangledegrees { get; set; }
		public float Outerconeangledegrees { get; set; }
		public float Steeringdegreespersec { get; set; }
		public float Pitchscale { get; set; }
		public float Innersteeringring { get; set; }
		public float Outersteeringring { get; set; }
		public float Friction { get; set; }
		public float Movefollowdegreespersec { get; set; }
		public float Adssnapsteeringmult { get; set; }
		public float Adssnapseconds { get; set; }
		public float Adssnapconeangledegrees { get; set; }
		public float Nosteering { get; set; }
		public float Bulletbendingconeangledegrees { get; set; }
		public float Adssnapsteeringmutliplierinnerring { get; set; }
		public float Adssnapsteeringmutliplierouterring { get; set; }
		public float Adsmultiplierinnerconeangledegrees { get; set; }
		public float Adsmultiplierouterconeangledegrees { get; set; }
		public float Adsmultiplierinnersteeringring { get; set; }
		public float Adsmultiplieroutersteeringring { get; set; }
		public float Adsmultiplierfriction { get; set; }
		public float Adsmultipliersteeringdegreespersec { get; set; }
		public float Aimassistenabled { get; set; }

		public AAMD() { }

		public AAMD(string signature, BinaryReader reader, long baseOffset)
			: base(signature, reader, baseOffset)
		{

		}

		/// <summary>
		/// The mapping runs in letter order: ANAM fills Innerconeangledegrees, BNAM fills
		/// Outerconeangledegrees, and so on up to VNAM for Aimassistenabled. When editing the
		/// switch, keep each signature paired with its target. If a signature repeats, the last
		/// value read wins.
		/// </summary>
		public override void Load()
		{
			foreach (FieldData field in GetFields())
			{
				switch (field.Signature)
				{
					case "EDID":
						EditorId = field.Reader.ReadNullTerminatedString();
						break;
					case "ANAM":
						// ReadSingle consumes four bytes, so a longer field still has unread bytes
						// when field.Check runs.
						Innerconeangledegrees = field.Reader.ReadSingle();
						break;
					case "BNAM":
						Outerconeangledegrees = field.Reader.ReadSingle();
						break;
					case "CNAM":
						Steeringdegreespersec = field.Reader.ReadSingle();
						break;
					case "DNAM":
						Pitchscale = field.Reader.ReadSingle();
						break;
					case "ENAM":
						Innersteeringring = field.Reader.ReadSingle();
						break;
					case "FNAM":
						Outersteeringring = field.Reader.ReadSingle();
						break;
					case "GNAM":
						Friction = field.Reader.ReadSingle();
						break;
					case "HNAM":
						Movefollowdegreespersec = field.Reader.ReadSingle();
						break;
					case "INAM":
						Adssnapsteeringmult = field.Reader.ReadSingle();
						break;
					case "JNAM":
						Adssnapseconds = field.Reader.ReadSingle();
						break;
					case "KNAM":
						Adssnapconeangledegrees = field.Reader.ReadSingle();
						break;
					case "LNAM":
						Nosteering = field.Reader.ReadSingle();
						break;
					case "MNAM":
						Bulletbendingconeangledegrees = field.Reader.ReadSingle();
						break;
					case "NNAM":
						Adssnapsteeringmutliplierinnerring = field.Reader.ReadSingle();
						break;
					case "ONAM":
						Adssnapsteeringmutliplierouterring = field.Reader.ReadSingle();
						break;
					case "PNAM":
						Adsmultiplierinnerconeangledegrees = field.Reader.ReadSingle();
						break;
					case "QNAM":
						Adsmultiplierouterconeangledegrees = field.Reader.ReadSingle();
						break;
					case "RNAM":
						Adsmultiplierinnersteeringring = field.Reader.ReadSingle();
						break;
					case "SNAM":
						Adsmultiplieroutersteeringring = field.Reader.ReadSingle();
						break;
					case "TNAM":
						Adsmultiplierfriction = field.Reader.ReadSingle();
						break;
					case "UNAM":
						Adsmultipliersteeringdegreespersec = field.Reader.ReadSingle();
						break;
					case "VNAM":
						Aimassistenabled = field.Reader.ReadSingle();
						break;
					// An unknown subfield is reported, then its whole payload is read and
					// discarded.
					default:
						ESMImporter.ReportMissingField(field.Signature, Signature);
						field.Reader.ReadBytes(field.Length);
						break;
				}

				field.Check();
			}
		}
	}
}
