/*
 * Parses and serializes an archive-validation challenge request: a fixed 32-byte build string, a
 * master CRC, a registered-archive count, then two count-prefixed lists of archive entries. The
 * BitStream constructor reads fields in the same order GetBytes writes them, and each nested entry
 * class reads and writes its own fields on the shared stream. Reading and writing must keep the
 * same field order.
 */
using System.Text;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
	[MessageTypeId(MessageType.ArchiveValidation_ChallengeRequestMsg)]
	public class ArchiveValidationChallengeRequestMsg : BaseGameNetworkMessage
	{
		public string BuildVersion { get; set; } = string.Empty;
		public uint MasterFileCRC { get; set; }
		public byte NumRegisteredArchives { get; set; }
		public ushort ArchiveStatsCount { get; set; }
		public List<ArchiveData> ArchiveStats { get; set; } = new List<ArchiveData>();
		public ushort UnrecognizedCount { get; set; }
		public List<UnrecognizedArchiveData> Unrecognized { get; set; } = new List<UnrecognizedArchiveData>();

		public ArchiveValidationChallengeRequestMsg(BitStream reader) : base(reader)
		{
			// The build version takes exactly 32 bytes on the wire, the same width that GetBytes
			// pads to.
			uint fixedlen = 32;
			BuildVersion = reader.ReadString(fixedlen);
			MasterFileCRC = reader.ReadUInt32();
			NumRegisteredArchives = reader.ReadByte();
			ArchiveStatsCount = reader.ReadUInt16();

			// Each entry takes 8 bytes (two uints), so a count of 3 reads 24 bytes before the next
			// count.
			for (int i = 0; i < ArchiveStatsCount; i++)
			{
				ArchiveStats.Add(new ArchiveData(reader));
			}

			UnrecognizedCount = reader.ReadUInt16();

			for (int i = 0; i < UnrecognizedCount; i++)
			{
				Unrecognized.Add(new UnrecognizedArchiveData(reader));
			}
		}

		public ArchiveValidationChallengeRequestMsg() { }

		public override byte[] GetBytes()
		{
			var writer = CreateStream();
			var chars = System.Text.Encoding.ASCII.GetBytes(BuildVersion);
			// For example, "1.0" gives 3 ASCII bytes followed by 29 zero bytes.
			var padding = new byte[32 - chars.Length];
			writer.WriteBytes(chars, true);
			writer.WriteBytes(padding, true);
			writer.WriteUInt32(MasterFileCRC);
			writer.WriteByte(NumRegisteredArchives);
			// The counts written come from the list sizes, not from ArchiveStatsCount or
			// UnrecognizedCount, which only hold the values that were parsed.
			writer.WriteUInt16((ushort)ArchiveStats.Count);

			foreach (var archive in ArchiveStats)
			{
				archive.WriteBytes(writer);
			}

			writer.WriteUInt16((ushort)Unrecognized.Count);

			foreach (var archive in Unrecognized)
			{
				archive.WriteBytes(writer);
			}

			return writer.GetBytes();
		}

		public class ArchiveData : Common.ObjectToStringBase
		{
			public uint FilenameCRC { get; set; }
			public uint FileSize { get; set; }

			public ArchiveData(BitStream reader)
			{
				FilenameCRC = reader.ReadUInt32();
				FileSize = reader.ReadUInt32();
			}

			public ArchiveData() { }

			public void WriteBytes(BitStream writer)
			{
				writer.WriteUInt32(FilenameCRC);
				writer.WriteUInt32(FileSize);
			}
		}

		public class UnrecognizedArchiveData : Common.ObjectToStringBase
		{
			public uint FilenameCRC { get; set; }
			public string FileName { get; set; }

			public UnrecognizedArchiveData(BitStream reader) 
			{
				FilenameCRC = reader.ReadUInt32();
				// The name has no fixed length, so the offset of each later entry depends on the
				// lengths of the names before it.
				FileName = reader.ReadNullTerminatedString();
			}

			public UnrecognizedArchiveData() { }

			public void WriteBytes(BitStream writer)
			{
				writer.WriteUInt32(FilenameCRC);
				writer.WriteBitMsgStringAligned(FileName);
			}
		}
	}
}
