/*
 * Parses a UTIL record by walking the subrecords returned by GetFields and storing each one's
 * payload in a matching property. Load must run on an instance built with the reader constructor
 * before the properties hold data. Model tags go to the shared MODL loader and keyword tags to the
 * KSIZ loader, and both loaders are given this form as owner. Unrecognized tags are reported
 * through ESMImporter and their bytes consumed, so the reader lines up with the next field.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

public class UTIL : TESForm
{
	public UTIL()
	{
	}

	public UTIL(string signature, BinaryReader reader, long baseOffset)
		: base(signature, reader, baseOffset)
	{
	}

	/// <summary>
	/// Created up front so the default branch can route any MODL tag into it without a null check;
	/// Keywordslist follows the same pattern.
	/// </summary>
	public SubSignatures.MODL Modelgroup { get; set; } = new();

	public ObjectboundsStruct Objectbounds { get; set; }
	public uint Previewtransform { get; set; }
	public ATXFLAG Atxflags { get; set; }
	public string Name { get; set; }
	public uint Pickupsound { get; set; }
	public uint Putdownsound { get; set; }
	public SubSignatures.KSIZ Keywordslist { get; set; } = new();
	public uint Virtualcurrency { get; set; }
	public ValueWeightStruct Data { get; set; }
	public int Utilityitemeffect { get; set; }
	public int Utilityeffectoperator { get; set; }
	public float Utilityeffectvalue { get; set; }
	public uint Flags { get; set; }
	public uint Consumesound { get; set; }

	public override void Load()
	{
		foreach (FieldData? field in GetFields())
		{
			switch (field.Signature)
			{
				case "AQIC":
					// AQIC's payload is skipped rather than stored, so no property reflects it.
					field.Reader.Skip();
					break;

				case "EDID":
					EditorId = field.Reader.ReadNullTerminatedString();
					break;

				case "OBND":
					Objectbounds = field.ReadObjectBounds();
					break;

				case "PTRN":
					Previewtransform = field.Reader.ReadUInt32();
					break;

				case "XALG":
					// The read width comes from the field's own length, so the flag value is taken
					// at whatever size the subrecord declares before being cast to ATXFLAG.
					Atxflags = (ATXFLAG) field.Reader.ReadULong(field.Length);
					break;

				case "FULL":
					Name = field.ReadDisplayString();
					break;

				case "YNAM":
					Pickupsound = field.Reader.ReadUInt32();
					break;

				case "ZNAM":
					Putdownsound = field.Reader.ReadUInt32();
					break;

				case "KSIZ":
				case "KWDA":
					// Both keyword tags go to the same loader, which is passed the signature so it
					// can handle each tag.
					Keywordslist.Load(field.Reader, field.Signature, this);
					break;

				case "VCRY":
					Virtualcurrency = field.Reader.ReadUInt32();
					break;

				case "DATA":
					// A fresh struct is built for each DATA field; the uint value is read first
					// and the float weight second, in payload order.
					Data = new ValueWeightStruct();
					Data.Value = field.Reader.ReadUInt32();
					Data.Weight = field.Reader.ReadSingle();
					break;

				case "UITE":
					Utilityitemeffect = field.Reader.ReadInt32();
					break;

				case "UITO":
					Utilityeffectoperator = field.Reader.ReadInt32();
					break;

				case "UITV":
					Utilityeffectvalue = field.Reader.ReadSingle();
					break;

				case "UIFL":
					Flags = field.Reader.ReadUInt32();
					break;

				case "UIUS":
					Consumesound = field.Reader.ReadUInt32();
					break;

				default:
				{
					// Any tag in the MODL tag set is treated as part of the model group, whichever
					// of its tags it is.
					if (SubSignatures.MODL.Tags.Contains(field.Signature))
					{
						Modelgroup.Load(field.Reader, field.Signature, this);
					}
					else
					{
						ESMImporter.ReportMissingField(field.Signature, Signature);

						// Reporting alone would leave the stream mid-field, so the payload is also
						// read off to keep the next field aligned.
						field.Reader.ReadBytes(field.Length);
					}

					break;
				}
			}

			// Runs after every field, whichever branch handled it, including skipped and unknown
			// ones.
			field.Check();
		}
	}
}
