/*
 * Reads a debris record whose content apart from the editor ID is passed to a MODL model group.
 * Subrecords that are neither MODL tags nor DATA are reported and skipped.
 */
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures
{
	/// <summary>
	///  Debris
	/// </summary>
	public class DEBR : TESForm
	{
		/// <summary>
		/// Created up front so Load can pass subrecords to it without a null check.
		/// </summary>
		public MODL Modelgroup { get; set; } = new();

		public DEBR() { }

		public DEBR(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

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
					default:
						{
							// Any signature listed in MODL.Tags is handed to the model group
							// together with this form.
							if (MODL.Tags.Contains(field.Signature))
							{
								Modelgroup.Load(field.Reader, field.Signature, this);
							}

							else if (field.Signature == "DATA")
							{
								// DATA is not matched by the MODL.Tags test above but is also
								// handed to the model group, which receives the signature to tell
								// the cases apart.
								Modelgroup.Load(field.Reader, field.Signature, this);
							}
							else
							{
								ESMImporter.ReportMissingField(field.Signature, Signature);
								field.Reader.ReadBytes(field.Length);
							}
							break;
						}
				}
				field.Check();
			}
		}
	}
}
