/*
 * Reads a door record. A plain switch handles the scalar and reference subrecords, and shared
 * sub-structures are passed to MODL, DEST and KSIZ helpers. A second switch in the default branch
 * handles the door-specific sounds, texts and attach slots. The loop uses an index because the
 * destructible helper receives the field list and the index by reference.
 */
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures
{
    /// <summary>
    /// Door
    /// </summary>
    public class DOOR : TESForm
	{
		/// <summary>
		/// Reinterprets the inherited FormFlags as DOORFlags, computed on each access and not
		/// stored.
		/// </summary>
		public DOORFlags DoorFlags => (DOORFlags)FormFlags;

		public string Durl { get; set; }

		public VMAD Virtualmachineadapter { get; set; }

		public ObjectboundsStruct Objectbounds { get; set; }

		public OPDSStruct Objectplacementdefaults { get; set; }

		public uint Previewtransform { get; set; }

		public uint Defaultlayer { get; set; }

		public uint Snaptemplate { get; set; }

		public ATXFLAG Atxflags { get; set; }

		public string Name { get; set; }

		public uint Nativeterminal { get; set; }

		/// <summary>
		/// Null until an APPR subrecord is read; each APPR replaces the list.
		/// </summary>
		public List<uint> Attachparentslots { get; set; }

		public uint Opensound { get; set; }

		public uint Closesound { get; set; }

		public uint Loopsound { get; set; }

		public byte Flags { get; set; }

		public string Alternateopentext { get; set; }

		public string Alternateclosetext { get; set; }

		/// <summary>
		/// These three helpers are created up front so Load can pass subrecords to them without
		/// null checks.
		/// </summary>
		public MODL Modelgroup { get; set; } = new();

		public DEST Destructible { get; set; } = new();

		public KSIZ Keywordslist { get; set; } = new();

		public DOOR() { }

		public DOOR(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

		public override void Load()
		{
			var fields = GetFields();
			// Indexed loop rather than foreach, because i is passed by reference to
			// Destructible.Load; any change that call makes to i skips those fields in this loop.
			for (int i = 0; i < fields.Count; i++)
			{
				var field = fields[i];
				switch (field.Signature)
				{
					case "EDID":
						{
							EditorId = field.Reader.ReadNullTerminatedString();
							break;
						}
					case "DURL":
						{
							Durl = field.Reader.ReadNullTerminatedString();
							break;
						}
					case "PAHD":
						{
							// PAHD is passed over with Skip and nothing is stored.
							field.Reader.Skip();
							break;
						}
					case "VMAD":
						{
							Virtualmachineadapter = field.ReadVMAD();
							break;
						}
					case "OBND":
						{
							Objectbounds = field.ReadObjectBounds();
							break;
						}
					case "OPDS":
						{
							// OPDSStruct reads its own payload from the reader in its constructor.
							Objectplacementdefaults = new OPDSStruct(field.Reader);
							break;
						}
					case "PTRN":
						{
							Previewtransform = field.Reader.ReadUInt32();
							break;
						}
					case "DEFL":
						{
							Defaultlayer = field.Reader.ReadUInt32();
							break;
						}
					case "SNTP":
						{
							Snaptemplate = field.Reader.ReadUInt32();
							break;
						}
					case "XALG":
						{
							// XALG is read with a length-dependent width and cast to ATXFLAG.
							Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length);
							break;
						}
					case "FULL":
						{
							Name = field.ReadDisplayString();
							break;
						}
					default:
						{
							if (MODL.Tags.Contains(field.Signature))
							{
								Modelgroup.Load(field.Reader, field.Signature, this);
							}
							else if (DEST.Tags.Contains(field.Signature))
							{
								// Receives the full field list and ref i, so it may read the
								// fields that follow and move the loop past them.
								Destructible.Load(field.Reader, field.Signature, this, fields, ref i);
							}
							else if (field.Signature == "KSIZ")
							{
								// KSIZ and KWDA both go to the same keyword helper, which gets the
								// signature to tell them apart.
								Keywordslist.Load(field.Reader, field.Signature, this);
							}
							else if (field.Signature == "KWDA")
							{
								Keywordslist.Load(field.Reader, field.Signature, this);
							}
							else
							{
								switch (field.Signature)
								{
									case "NTRM":
										{
											Nativeterminal = field.Reader.ReadUInt32();
											break;
										}
									case "APPR":
										// APPR is a packed array of unsigned 32-bit slot values;
										// the end offset is fixed first, so a 12-byte APPR gives
										// three entries.
										Attachparentslots = new List<uint>();
										var endOffsetOfField = field.Reader.BaseStream.Position + field.Length;
										while (field.Reader.BaseStream.Position < endOffsetOfField)
										{
											Attachparentslots.Add(field.Reader.ReadUInt32());
										}
										break;
									case "SNAM":
										Opensound = field.Reader.ReadUInt32();
										break;
									case "ANAM":
										Closesound = field.Reader.ReadUInt32();
										break;
									case "BNAM":
										Loopsound = field.Reader.ReadUInt32();
										break;
									case "FNAM":
										// FNAM holds a single byte, unlike the 32-bit sound
										// references above.
										Flags = field.Reader.ReadByte();
										break;
									case "ONAM":
										// The alternate open and close texts use the
										// display-string reader.
										Alternateopentext = field.ReadDisplayString();
										break;
									case "CNAM":
										Alternateclosetext = field.ReadDisplayString();
										break;
									default:
										ESMImporter.ReportMissingField(field.Signature, Signature);
										field.Reader.ReadBytes(field.Length);
										break;
								}
							}
							break;
						}
				}
				field.Check();
			}
		}

	}
}
