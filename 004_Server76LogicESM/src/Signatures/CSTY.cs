/*
 * Reads a combat style record from an ESM binary stream into typed properties. Load walks the
 * subrecords from GetFields and switches on each four-character signature. Each known subrecord
 * fills either a scalar property or a fresh nested object, reading little-endian singles and
 * uint32 values in fixed order. Some trailing values are read only while the stream position is
 * below the field length, so shorter subrecords leave them at zero. Unknown signatures are
 * reported to ESMImporter and their bytes consumed, and field.Check runs after every subrecord.
 */
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.ESM.Signatures
{
	/// <summary>
	/// Combat Style
	/// </summary>
	public class CSTY : TESForm
	{
		/// <summary>
		/// Null until a CSGD subrecord is loaded; the other nested-object properties likewise stay
		/// null when their subrecord is absent.
		/// </summary>
		public CstyGeneralStruct General { get; set; }

		public MeleeStruct Melee { get; set; }

		public float Rangedaccuracymult { get; set; }

		public CloserangeStruct Closerange { get; set; }

		public LongrangeStruct Longrange { get; set; }

		public float Coversearchdistancemult { get; set; }

		public FlightStruct Flight { get; set; }

		public uint Flags { get; set; }

		public class CstyGeneralStruct
		{
			/// <summary>
			/// Marked as the key for data-annotation consumers; Load does not assign FormID in any
			/// nested class, so it stays 0 after loading.
			/// </summary>
			[Key]
			public uint FormID { get; set; }

			public float Offsensivemult { get; set; }

			public float Defensivemult { get; set; }

			public float Groupoffensivemult { get; set; }

			public float Meleeequipmentscoremult { get; set; }

			public float Magicequipmentscoremult { get; set; }

			public float Rangedequipmentscoremult { get; set; }

			public float Shoutequipmentscoremult { get; set; }

			public float Unarmedequipmentscoremult { get; set; }

			public float Staffequipmentscoremult { get; set; }

			public float Avoidthreatchance { get; set; }

			public float Dodgethreatchance { get; set; }

			public float Evadethreatchance { get; set; }
		}

		public class MeleeStruct
		{
			[Key]
			public uint FormID { get; set; }

			public float Attackstaggeredmult { get; set; }

			public float Powerattackstaggeredmult { get; set; }

			public float Powerattackblockedmult { get; set; }

			public float Bashmult { get; set; }

			public float Bashrecoiledmult { get; set; }

			public float Bashattackmult { get; set; }

			public float Bashpowerattackmult { get; set; }

			public float Specialattackmult { get; set; }

			public float Blockwhenstaggeredmult { get; set; }

			public float Attackwhenstaggeredmult { get; set; }
		}

		public class CloserangeStruct
		{
			[Key]
			public uint FormID { get; set; }

			public float Duelingcirclemult { get; set; }

			public float Duelingfallbackmult { get; set; }

			public float Flankingflankdistance { get; set; }

			public float Flankingstalktime { get; set; }

			public float Chargingchargedistance { get; set; }

			public float Chargingthrowprobability { get; set; }

			public float Chargingsprintfastprobability { get; set; }

			public float Chargingsideswipeprobability { get; set; }

			public float Chargingdisengageprobability { get; set; }

			/// <summary>
			/// The only integer in CSCR; it sits at byte offset 36, between the ninth and tenth
			/// singles.
			/// </summary>
			public uint Chargingthrowmaxtargets { get; set; }

			public float Flankvariance { get; set; }
		}

		public class LongrangeStruct
		{
			[Key]
			public uint FormID { get; set; }

			public float Strafemult { get; set; }

			public float Adjustrangemult { get; set; }

			public float Croucemult { get; set; }

			public float Waitmult { get; set; }

			public float Rangemult { get; set; }
		}

		public class FlightStruct
		{
			[Key]
			public uint FormID { get; set; }

			public float Hoverchance { get; set; }

			public float Divebombchance { get; set; }

			public float Groundattackchance { get; set; }

			public float Hovertime { get; set; }

			public float Groundattacktime { get; set; }

			public float Perchattackchance { get; set; }

			public float Perchattacktime { get; set; }

			public float Flyingattackchance { get; set; }

			public float Unknown1 { get; set; }

			public uint Strafeattackaltitudemin { get; set; }

			public uint Strafeattackaltitudemax { get; set; }
		}

		public CSTY() { }

		/// <summary>
		/// Passes signature, reader and base offset to TESForm; the properties declared here are
		/// filled only by Load.
		/// </summary>
		public CSTY(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }



		public override void Load()
		{
			// A signature that repeats replaces the earlier value, because each case assigns a new
			// object or overwrites the scalar.
			foreach (var field in GetFields())
			{
				switch (field.Signature)
				{
					case "EDID":
						{
							// EditorId is inherited from TESForm and holds the string up to its
							// null terminator.
							EditorId = field.Reader.ReadNullTerminatedString();
							break;
						}
					case "CSGD":
						{
							// CSGD is twelve consecutive singles, 48 bytes, read in declaration
							// order with no length checks.
							General = new CstyGeneralStruct();
							General.Offsensivemult = field.Reader.ReadSingle();
							General.Defensivemult = field.Reader.ReadSingle();
							General.Groupoffensivemult = field.Reader.ReadSingle();
							General.Meleeequipmentscoremult = field.Reader.ReadSingle();
							General.Magicequipmentscoremult = field.Reader.ReadSingle();
							General.Rangedequipmentscoremult = field.Reader.ReadSingle();
							General.Shoutequipmentscoremult = field.Reader.ReadSingle();
							General.Unarmedequipmentscoremult = field.Reader.ReadSingle();
							General.Staffequipmentscoremult = field.Reader.ReadSingle();
							General.Avoidthreatchance = field.Reader.ReadSingle();
							General.Dodgethreatchance = field.Reader.ReadSingle();
							General.Evadethreatchance = field.Reader.ReadSingle();
							break;
						}
					case "CSME":
						{
							Melee = new MeleeStruct();
							Melee.Attackstaggeredmult = field.Reader.ReadSingle();
							Melee.Powerattackstaggeredmult = field.Reader.ReadSingle();
							Melee.Powerattackblockedmult = field.Reader.ReadSingle();
							Melee.Bashmult = field.Reader.ReadSingle();
							Melee.Bashrecoiledmult = field.Reader.ReadSingle();
							Melee.Bashattackmult = field.Reader.ReadSingle();
							Melee.Bashpowerattackmult = field.Reader.ReadSingle();
							Melee.Specialattackmult = field.Reader.ReadSingle();
							Melee.Blockwhenstaggeredmult = field.Reader.ReadSingle();
							// After nine singles the position is 36, so a 36-byte CSME leaves
							// Attackwhenstaggeredmult at 0, while a 40-byte one fills it.
							if (field.Reader.BaseStream.Position < field.Length)
							{
								Melee.Attackwhenstaggeredmult = field.Reader.ReadSingle();
							}
							break;
						}
					case "CSRA":
						{
							Rangedaccuracymult = field.Reader.ReadSingle();
							break;
						}
					case "CSCR":
						{
							Closerange = new CloserangeStruct();
							// The reads run unconditionally, so CSCR must hold ten singles and one
							// uint32, 44 bytes in all.
							Closerange.Duelingcirclemult = field.Reader.ReadSingle();
							Closerange.Duelingfallbackmult = field.Reader.ReadSingle();
							Closerange.Flankingflankdistance = field.Reader.ReadSingle();
							Closerange.Flankingstalktime = field.Reader.ReadSingle();
							Closerange.Chargingchargedistance = field.Reader.ReadSingle();
							Closerange.Chargingthrowprobability = field.Reader.ReadSingle();
							Closerange.Chargingsprintfastprobability = field.Reader.ReadSingle();
							Closerange.Chargingsideswipeprobability = field.Reader.ReadSingle();
							Closerange.Chargingdisengageprobability = field.Reader.ReadSingle();
							Closerange.Chargingthrowmaxtargets = field.Reader.ReadUInt32();
							Closerange.Flankvariance = field.Reader.ReadSingle();
							break;
						}
					case "CSLR":
						{
							Longrange = new LongrangeStruct();
							Longrange.Strafemult = field.Reader.ReadSingle();
							Longrange.Adjustrangemult = field.Reader.ReadSingle();
							Longrange.Croucemult = field.Reader.ReadSingle();
							// The first three singles take 12 bytes; a 16-byte CSLR fills Waitmult
							// and leaves Rangemult at 0, and a 20-byte one fills both.
							if (field.Reader.BaseStream.Position < field.Length)
							{
								Longrange.Waitmult = field.Reader.ReadSingle();
							}
							if (field.Reader.BaseStream.Position < field.Length)
							{
								Longrange.Rangemult = field.Reader.ReadSingle();
							}
							break;
						}
					case "CSCV":
						{
							Coversearchdistancemult = field.Reader.ReadSingle();
							break;
						}
					case "CSFL":
						{
							Flight = new FlightStruct();
							// CSFL is read as eight singles, 32 bytes, followed by one single and
							// two uint32 values, each read only while the position is below the
							// field length.
							Flight.Hoverchance = field.Reader.ReadSingle();
							Flight.Divebombchance = field.Reader.ReadSingle();
							Flight.Groundattackchance = field.Reader.ReadSingle();
							Flight.Hovertime = field.Reader.ReadSingle();
							Flight.Groundattacktime = field.Reader.ReadSingle();
							Flight.Perchattackchance = field.Reader.ReadSingle();
							Flight.Perchattacktime = field.Reader.ReadSingle();
							Flight.Flyingattackchance = field.Reader.ReadSingle();
							// For example, a 36-byte CSFL fills Unknown1 but leaves both altitude
							// values at 0, and a 44-byte one fills all three.
							if (field.Reader.BaseStream.Position < field.Length)
							{
								Flight.Unknown1 = field.Reader.ReadSingle();
							}
							if (field.Reader.BaseStream.Position < field.Length)
							{
								// Read as unsigned integers, unlike the singles before them.
								Flight.Strafeattackaltitudemin = field.Reader.ReadUInt32();
							}
							if (field.Reader.BaseStream.Position < field.Length)
							{
								Flight.Strafeattackaltitudemax = field.Reader.ReadUInt32();
							}
							break;
						}
					case "DATA":
						{
							// Stored as a raw uint32; no bits are interpreted here.
							Flags = field.Reader.ReadUInt32();
							break;
						}
					default:
						{
							// Reporting does not stop loading; the record keeps whatever the other
							// subrecords supplied.
							ESMImporter.ReportMissingField(field.Signature, Signature);
							// Consumes and discards field.Length bytes so the reader has passed
							// over the unknown data before field.Check runs.
							field.Reader.ReadBytes(field.Length);
							break;
						}
				}
				// Runs after every case, including ones that skipped optional trailing values.
				field.Check();
			}
		}
	}
}
