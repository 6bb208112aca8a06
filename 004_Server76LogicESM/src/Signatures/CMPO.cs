/*
 * Parses a component record: editor id, object bounds, display name, two variable-length scrap
 * lists, and several single uint32 values. CVPA and ILAC are arrays packed into one field; both
 * loops read fixed-shape entries until the reader reaches the field's end offset. The two lists
 * are created along with the object and never reset in Load, so repeated CVPA or ILAC fields
 * append rather than replace. Unknown signatures are reported and skipped.
 */
using System.Collections.Generic;
using System.IO;
using Server76.Logic.Services.ServiceClasses.ESMProcessor.Extensions;
using Server76.Common;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.ESM.ESMProcessor;
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.ESM.Signatures
{
	public class CMPO : TESForm
	{
		public ObjectboundsStruct Objectbounds { get; set; }
		public string Name { get; set; }
		public List<JunkscrapquantityStruct> Junkscrapquantities { get; set; } = new List<JunkscrapquantityStruct>();
		public List<ItemscrapquantityStruct> Itemscrapquantities { get; set; } = new List<ItemscrapquantityStruct>();
		public uint Craftingsound { get; set; }
		public uint Virtualcurrency { get; set; }
		public uint Data { get; set; }
		public uint Mnam { get; set; }
		public uint Gnam { get; set; }

		public CMPO() : base()
		{
		}

		public CMPO(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
		{
		}

		public override void Load()
		{
			foreach (var subField in GetFields())
			{
				switch (subField.Signature)
				{
					case "EDID":
						EditorId = subField.Reader.ReadNullTerminatedString();
						break;
					case "OBND":
						Objectbounds = subField.ReadObjectBounds();
						break;
					case "FULL":
						Name = subField.ReadDisplayString();
						break;
					case "CVPA":
						// The end offset is taken before reading so the loop stops at the field
						// boundary. Each CVPA entry is 12 bytes (keyword, count, curve table), so
						// a 24-byte field produces two entries.
						var endposition = subField.Reader.BaseStream.Position + subField.Length;
						while (subField.Reader.BaseStream.Position < endposition)
						{
							var junkscrapquantity = new JunkscrapquantityStruct();
							junkscrapquantity.Keyword = subField.Reader.ReadUInt32();
							junkscrapquantity.Count = subField.Reader.ReadUInt32();
							junkscrapquantity.Curvetable = subField.Reader.ReadUInt32();
							Junkscrapquantities.Add(junkscrapquantity);
						}
						break;
					case "ILAC":
						// Each ILAC entry is a record signature followed by a uint32 curve table,
						// read repeatedly until the field's end offset.
						var endposition2 = subField.Reader.BaseStream.Position + subField.Length;
						while (subField.Reader.BaseStream.Position < endposition2)
						{
							var itemscrapquantity = new ItemscrapquantityStruct();
							// Stored as the string ReadSignature returns, not as a form id.
							itemscrapquantity.Recordsig = subField.Reader.ReadSignature();
							itemscrapquantity.Curvetable = subField.Reader.ReadUInt32();
							Itemscrapquantities.Add(itemscrapquantity);
						}
						break;
					case "CUSD":
						Craftingsound = subField.Reader.ReadUInt32();
						break;
					case "VCRY":
						Virtualcurrency = subField.Reader.ReadUInt32();
						break;
					case "DATA":
						Data = subField.Reader.ReadUInt32();
						break;
					case "MNAM":
						Mnam = subField.Reader.ReadUInt32();
						break;
					case "GNAM":
						Gnam = subField.Reader.ReadUInt32();
						break;
					default:
						ESMImporter.ReportMissingField(subField.Signature, Signature);
						subField.Reader.ReadBytes(subField.Length); break;
				}
				subField.Check();
			}
		}

		public class ItemscrapquantityStruct
		{
			[Key]
			public uint FormID { get; set; }
			public string Recordsig { get; set; }
			public uint Curvetable { get; set; }
		}

		public class JunkscrapquantityStruct
		{
			[Key]
			public uint FormID { get; set; }
			/// <summary>
			/// The setters are internal, so these values can only be assigned from within this
			/// assembly, as Load does.
			/// </summary>
			public uint Keyword { get; internal set; }
			public uint Count { get; internal set; }
			public uint Curvetable { get; internal set; }
		}
	}

}
