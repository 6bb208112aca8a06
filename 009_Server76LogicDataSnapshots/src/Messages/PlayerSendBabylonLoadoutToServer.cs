/*
 * Sends a list of 32-bit entitlement ids prefixed by a 16-bit count. The reader constructor reads
 * the count and then exactly that many ids, so a count of zero leaves the list empty.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages; 

[MessageTypeId(MessageType.PlayerSendBabylonLoadoutToServer)]
public class PlayerSendBabylonLoadoutToServer : BaseGameNetworkMessage {

	public ushort EntitlementCount { get; set; }
	public List<uint> Entitlements { get; set; } = new();


	public PlayerSendBabylonLoadoutToServer(BitStream reader) : base(reader) {
		EntitlementCount = reader.ReadUInt16();
		for (int i = 0; i < EntitlementCount; i++) {
			Entitlements.Add(reader.ReadUInt32());
		}
	}

	public PlayerSendBabylonLoadoutToServer() {
	}

	public override byte[] GetBytes() {
		var stream = CreateStream();
		// The prefix is taken from Entitlements.Count, not from EntitlementCount, so only the list
		// decides what is written.
		stream.WriteUInt16((ushort)Entitlements.Count);
		foreach (var entitlementId in Entitlements) {
			stream.WriteUInt32(entitlementId);
		}

		return stream.GetBytes();
	}
}
