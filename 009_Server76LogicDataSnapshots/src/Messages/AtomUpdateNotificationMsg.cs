/*
 * Serializes two signed 64-bit counts, current then previous, followed by a platform name written
 * with WriteBitMsgString.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
	[MessageTypeId(MessageType.AtomUpdateNotificationMsg)]
	public class AtomUpdateNotificationMsg : BaseGameNetworkMessage
	{
		public long iCurrentAtomCount { get; set; }
		public long iPreviousAtomCount { get; set; }
		public string PlatformName { get; set; }

		public AtomUpdateNotificationMsg(BitStream reader) : base(reader)
		{
			iCurrentAtomCount = reader.ReadInt64();
			iPreviousAtomCount = reader.ReadInt64();
			PlatformName = reader.ReadBitMsgString();
		}

		/// <summary>
		/// Sets the name to empty so a default-built message still has a string for GetBytes to
		/// write.
		/// </summary>
		public AtomUpdateNotificationMsg()
		{
			PlatformName = string.Empty;
		}

		public override byte[] GetBytes()
		{
			var writer = CreateStream();
			writer.WriteInt64(iCurrentAtomCount);
			writer.WriteInt64(iPreviousAtomCount);
			writer.WriteBitMsgString(PlatformName);
			return writer.GetBytes();
		}
	}
}
