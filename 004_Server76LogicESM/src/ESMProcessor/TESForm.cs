/*
 * Reads one record from a binary stream: the header fields, then the payload, inflating it with
 * zlib when the record's compressed flag is set. GetFields later splits that payload into
 * subrecords and then clears ByteData, so a form's fields can be extracted once per load. GetValue
 * reads any property by name through reflection, and SetParent stores the chain of parent form
 * IDs. Header version data, the payload and the shared string helper are kept out of JSON and
 * storage by their attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Server76.Logic.ESM.Signatures;
using System.Text.Json.Serialization;
using System.Runtime.Serialization;
using Server76.Common.Storage;

namespace Server76.Logic.ESM.ESMProcessor
{
	public class TESForm : BaseFormComponent
	{
		private List<uint> _parentFormIDs;

		private List<GRUP> _childGRUPs;

		public int FormFlags { get; set; }

		[PrimaryKey]
		public uint FormID { get; set; }

		[Index]
		public string EditorId { get; set; }

		[JsonIgnore]
		[IgnoreDataMember]
		[Ignore]
		public ushort TimeStamp { get; set; }

		[JsonIgnore]
		[IgnoreDataMember]
		[Ignore]
		public ushort VersionControlInfo { get; set; }

		[JsonIgnore]
		[IgnoreDataMember]
		[Ignore]
		public ushort FormVersion { get; set; }

		[JsonIgnore]
		[IgnoreDataMember]
		[Ignore]
		public ushort VersionControlVersion { get; set; }

		[JsonIgnore]
		[IgnoreDataMember]
		[Ignore]
		public byte[] ByteData { get; set; }

		[JsonIgnore]
		[IgnoreDataMember]
		[Ignore]
		public bool IsCompressed { get; set; }

		[JsonIgnore]
		[IgnoreDataMember]
		[Ignore]
		public static BA2StringHelper StringHelper { get; set; }

		public uint ParentFormID { get; set; }

		public List<uint> ParentFormIDs
		{
			get
			{
				// Lazily creates an empty list, so the getter never returns null even after a null
				// was assigned.
				return _parentFormIDs ?? (_parentFormIDs = new List<uint>());
			}
			set
			{
				_parentFormIDs = value;
			}
		}

		public List<GRUP> ChildGRUPs
		{
			get
			{
				return _childGRUPs ?? (_childGRUPs = new List<GRUP>());
			}
			set
			{
				_childGRUPs = value;
			}
		}

		[JsonIgnore]
		[IgnoreDataMember]
		[Ignore]
		public bool HasChildGRUPs
		{
			get
			{
				// Reads the backing field rather than the property so that checking does not
				// allocate an empty list.
				List<GRUP> childGRUPs = _childGRUPs;
				return childGRUPs != null && childGRUPs.Count > 0;
			}
		}

		public TESForm()
		{
		}

		public TESForm(string signature, BinaryReader reader, long baseOffset = 0L)
		{
			// The caller has already consumed the four-byte signature, so it is subtracted; e.g.
			// stream position 104 with baseOffset 0 gives Offset 100.
			base.Offset = baseOffset + reader.BaseStream.Position - 4;
			base.Signature = signature;
			base.Length = reader.ReadUInt32();
			FormFlags = reader.ReadInt32();
			FormID = reader.ReadUInt32();
			TimeStamp = reader.ReadUInt16();
			VersionControlInfo = reader.ReadUInt16();
			FormVersion = reader.ReadUInt16();
			VersionControlVersion = reader.ReadUInt16();
			IsCompressed = (FormFlags & Raw.EsmSig.RecordFlagCompressed) != 0;
			if (IsCompressed)
			{
				// A compressed payload begins with its uncompressed size, so the zlib data is the
				// remaining Length minus 4 bytes.
				uint originalSize = reader.ReadUInt32();
				byte[] compressedData = reader.ReadBytes((int)base.Length - 4);
				using MemoryStream memoryStream = new MemoryStream(compressedData);
				using MemoryStream memoryStream2 = new MemoryStream();
				using (ZLibStream zLibStream = new ZLibStream(memoryStream, CompressionMode.Decompress, leaveOpen: true))
				{
					byte[] buffer = new byte[originalSize];
					int bytesRead;
					// Copies decompressed chunks until Read returns 0.
					while ((bytesRead = zLibStream.Read(buffer, 0, buffer.Length)) > 0)
					{
						memoryStream2.Write(buffer, 0, bytesRead);
					}
					ByteData = memoryStream2.ToArray();
				}
				// Length becomes the decompressed size, which GetFields uses as its end bound.
				base.Length = originalSize;
			}
			else
			{
				ByteData = reader.ReadBytes((int)base.Length);
			}
		}

		public virtual void Load()
		{
		}

		public List<FieldData> GetFields()
		{
			List<FieldData> results = new List<FieldData>();
			using (MemoryStream memoryStream = new MemoryStream(ByteData))
			{
				using BinaryReader binaryReader = new BinaryReader(memoryStream);
				bool isExtended = false;
				int extendedLength = 0;
				while (binaryReader.BaseStream.Position < base.Length)
				{
					RecordField recordField = new RecordField(binaryReader);
					// An XXXX marker reads no data itself; its extended length replaces the length
					// of the next field, which is then read with that size.
					if (recordField.Signature == "XXXX" && recordField.ExtendedLength > 0)
					{
						extendedLength = recordField.ExtendedLength;
						isExtended = true;
					}
					else if (isExtended)
					{
						results.Add(new FieldData(recordField.Signature, extendedLength, binaryReader.ReadBytes(extendedLength), Signature));
						isExtended = false;
						extendedLength = 0;
					}
					else
					{
						results.Add(new FieldData(recordField.Signature, recordField.Length, binaryReader.ReadBytes(recordField.Length), Signature));
					}
				}
			}
			ByteData = null;
			return results;
		}

		public T GetValue<T>(string field)
		{
			// The lookup ignores case and includes non-public properties; an unknown name yields
			// default(T).
			PropertyInfo property = GetType().GetProperty(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
			if (property != null)
			{
				return (T)property.GetValue(this);
			}
			return default(T);
		}

		public void SetParent(List<uint> parents)
		{
			// Copies the list, so later changes to the caller's list do not alter this form;
			// ParentFormID is the last entry, or 0 when the list is empty.
			ParentFormIDs = parents.Select((uint item) => item).ToList();
			ParentFormID = parents.LastOrDefault();
		}
	}
}
