/*
 * Reads a VOLI record's subrecords into volumetric lighting properties, one float per tag. The
 * color channels are multiplied by 255 as they are loaded. Four tags fill the nested Density
 * object and two fill the nested Phasefunction object, each setting one member, so their order in
 * the record does not matter. Unknown tags are reported and their payload consumed.
 */
using System.ComponentModel.DataAnnotations;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

public class VOLI : TESForm
{
	public VOLI()
	{
	}

	public VOLI(string signature, BinaryReader reader, long baseOffset)
		: base(signature, reader, baseOffset)
	{
	}

	public float Intensity { get; set; }

	public float Customcolorcontribution { get; set; }

	public float Red { get; set; }

	public float Green { get; set; }

	public float Blue { get; set; }

	/// <summary>
	/// Both nested objects are created here because the density and phase cases assign their
	/// members directly and would otherwise dereference null.
	/// </summary>
	public DensityStruct Density { get; set; } = new();

	public PhasefunctionStruct Phasefunction { get; set; } = new();

	public float Samplingrepartitionrangefactor { get; set; }

	public override void Load()
	{
		foreach (FieldData? field in GetFields())
		{
			switch (field.Signature)
			{
				case "EDID":
					EditorId = field.Reader.ReadNullTerminatedString();
					break;

				case "CNAM":
					Intensity = field.Reader.ReadSingle();
					break;

				case "DNAM":
					Customcolorcontribution = field.Reader.ReadSingle();
					break;

				case "ENAM":
					// Stored multiplied by 255, for example a stored 0.5 becomes 127.5; no
					// rounding or clamping is applied, and Green and Blue follow the same rule.
					Red = field.Reader.ReadSingle() * 255f;
					break;

				case "FNAM":
					Green = field.Reader.ReadSingle() * 255f;
					break;

				case "GNAM":
					Blue = field.Reader.ReadSingle() * 255f;
					break;

				case "HNAM":
					// HNAM through KNAM each set a single member of Density, so a missing tag
					// leaves that member at zero.
					Density.Contribution = field.Reader.ReadSingle();
					break;

				case "INAM":
					Density.Size = field.Reader.ReadSingle();
					break;

				case "JNAM":
					Density.Windspeed = field.Reader.ReadSingle();
					break;

				case "KNAM":
					Density.Fallingspeed = field.Reader.ReadSingle();
					break;

				case "LNAM":
					Phasefunction.Contribution = field.Reader.ReadSingle();
					break;

				case "MNAM":
					Phasefunction.Scattering = field.Reader.ReadSingle();
					break;

				case "NNAM":
					Samplingrepartitionrangefactor = field.Reader.ReadSingle();
					break;

				default:
					ESMImporter.ReportMissingField(field.Signature, Signature);

					// Consumes the unknown payload so the following field starts at the right
					// position.
					field.Reader.ReadBytes(field.Length);
					break;
			}

			field.Check();
		}
	}

	/// <summary>
	/// Holds the four density values read from HNAM to KNAM; its Key-marked FormID is not assigned
	/// by Load.
	/// </summary>
	public class DensityStruct
	{
		[Key]
		public uint FormID { get; set; }

		public float Contribution { get; set; }

		public float Size { get; set; }

		public float Windspeed { get; set; }

		public float Fallingspeed { get; set; }
	}

	/// <summary>
	/// Holds the two phase values read from LNAM and MNAM; its FormID is likewise left unset by
	/// Load.
	/// </summary>
	public class PhasefunctionStruct
	{
		[Key]
		public uint FormID { get; set; }

		public float Contribution { get; set; }

		public float Scattering { get; set; }
	}
}
