/*
 * Serializes a response holding a byte count of archives, each with a filename CRC and a
 * byte-counted list of chunk CRCs. Both read loops stop once the stream position reaches its bit
 * length. A short message therefore yields fewer entries than its counts declare, rather than
 * reading past the end.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
	[MessageTypeId(MessageType.ArchiveValidation_ChallengeResponseMsg)]
	public class ArchiveValidationChallengeResponseMsg : BaseGameNetworkMessage
	{
		/// <summary>
		/// Holds the count as read. Archives may end up shorter, and GetBytes writes Archives.Count
		/// instead of this value.
		/// </summary>
		public byte NumSerializedArchives { get; set; }
		public List<Archive> Archives { get; set; } = new List<Archive>();

		public ArchiveValidationChallengeResponseMsg(BitStream reader) : base(reader)
		{
			NumSerializedArchives = reader.ReadByte();

			for (int i = 0; i < NumSerializedArchives; i++)
			{
				if (reader.Position >= reader.BitLength)
					break;

				Archives.Add(new Archive(reader));
			}
		}

		public ArchiveValidationChallengeResponseMsg() { }

		public override byte[] GetBytes()
		{
			var writer = CreateStream();
			
			// The byte cast wraps, so 256 archives would be written as a count of 0.
			writer.WriteByte((byte)Archives.Count);

			foreach (var archive in Archives)
			{
				archive.WriteBytes(writer);
			}

			return writer.GetBytes();
		}

		public class Archive : Common.ObjectToStringBase
		{
			public uint FilenameCRC { get; set; }
			public byte numChunks { get; set; }

			public List<uint> ChunkCRCs { get; set; }

			public Archive(BitStream reader)
			{
				FilenameCRC = reader.ReadUInt32();
				numChunks = reader.ReadByte();
				// Capacity is taken from the declared count, but the list can hold fewer items if
				// the data runs out.
				ChunkCRCs = new List<uint>(numChunks);

				for (int i = 0; i < numChunks; i++)
				{
					if (reader.Position >= reader.BitLength)
						break;

					ChunkCRCs.Add(reader.ReadUInt32());
				}
			}

			public Archive()
			{
				ChunkCRCs = new List<uint>();
			}

			public void WriteBytes(BitStream bs)
			{
				bs.WriteUInt32(FilenameCRC);
				// Written from the list size, not numChunks, so the two stay consistent on output.
				bs.WriteByte((byte)(ChunkCRCs.Count));

				foreach (var crc in ChunkCRCs)
				{
					bs.WriteUInt32(crc);
				}
			}
		}
	}
}
