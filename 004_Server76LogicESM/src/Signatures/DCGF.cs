/*
 * Reads a damage category global factor record: the editor ID plus one unsigned 32-bit value each
 * from DCGQ and DCGL. Other subrecords are reported and skipped.
 */
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures
{
	/// <summary>
	/// Damage Category Global Factor
	/// </summary>
	public class DCGF : TESForm
	{
		public uint Dcgq { get; set; }

		public uint Dcgl { get; set; }

		public DCGF() { }

		public DCGF(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

		public override void Load()
		{
			foreach (var field in GetFields())
			{
				switch (field.Signature)
				{
					case "EDID":
						{
							EditorId = field.Reader.ReadNullTerminatedString();
							break;
						}
					case "DCGQ":
						{
							// Four bytes read as unsigned; a later DCGQ overwrites the earlier
							// one.
							Dcgq = field.Reader.ReadUInt32();
							break;
						}
					case "DCGL":
						{
							// Same handling as DCGQ, stored separately.
							Dcgl = field.Reader.ReadUInt32();
							break;
						}
					default:
						{
							ESMImporter.ReportMissingField(field.Signature, Signature);
							field.Reader.ReadBytes(field.Length);
							break;
						}
				}
				field.Check();
			}
		}
	}
}
