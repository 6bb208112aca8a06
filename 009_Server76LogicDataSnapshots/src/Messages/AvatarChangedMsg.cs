/*
 * Carries one avatar index, read and written through the stream's ReadAvatarIndex and
 * WriteAvatarIndex helpers instead of a plain fixed-width integer call.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
	[MessageTypeId(MessageType.AvatarChangedMsg)]
	public class AvatarChangedMsg : BaseGameNetworkMessage
	{
		public uint AvatarIndex { get; set; }

		public AvatarChangedMsg(BitStream reader) : base(reader)
		{
			AvatarIndex = reader.ReadAvatarIndex();
		}

		public AvatarChangedMsg()
		{
		}

		public override byte[] GetBytes()
		{
			var writer = CreateStream();
			writer.WriteAvatarIndex(AvatarIndex);
			return writer.GetBytes();
		}
	}
}
