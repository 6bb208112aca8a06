/*
 * Reads and writes a player core snapshot: five 32-bit tutorial flag words, then three enums
 * packed with bit widths from Exponents.GetBitSizeForMaxValue. The reading constructor and
 * GetBytes use the same order and the same width calls, so a change on one side must be mirrored
 * on the other.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components
{
    [ComponentTypeId(ComponentType.ClientPlayerCoreSnapshotComponent)]
    public class ClientPlayerCoreSnapshotComponent : Component
    {
        public uint[] TutorialFlagsA { get; set; }

        public VivoxChannelType VivoxChannelType { get; set; }
        public VivoxChatStatus VivoxChatStatus { get; set; }

        public LoadingScreenWaitStates LoadingScreenWaitState { get; set; }

        public ClientPlayerCoreSnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
        {
            // Fixed at five words, with no length prefix in the stream.
            TutorialFlagsA = new uint[5];
            for (int i = 0; i < 5; i++)
            {
                TutorialFlagsA[i] = reader.ReadUInt32();
            }
            // The write side uses the same width call; changing the first argument on only one
            // side misaligns every later bit.
            VivoxChannelType = reader.ReadEnum<VivoxChannelType>(Exponents.GetBitSizeForMaxValue(4f, 23));
            VivoxChatStatus = reader.ReadEnum<VivoxChatStatus>(Exponents.GetBitSizeForMaxValue(4f, 23));
            LoadingScreenWaitState = reader.ReadEnum<LoadingScreenWaitStates>(Exponents.GetBitSizeForMaxValue(11f, 23));
        }

        public ClientPlayerCoreSnapshotComponent(ComponentActions action, uint entity, uint resource)
        {
            // Unlike the reading path, this fills the header from the arguments, with a fixed
            // value in the third slot.
            Header.SetValues(action, entity, 79, resource, this);
            // Five zero words, so GetBytes, which indexes 0 to 4, has data to write.
            TutorialFlagsA = new uint[5];
        }

        public override byte[] GetBytes()
        {
            var writer = new BitStream(false);
            for (int i = 0; i < 5; i++)
            {
                // Indexes 0 to 4, so the array must hold at least five entries.
                writer.WriteUInt32(TutorialFlagsA[i]);
            }
            writer.WriteEnum(VivoxChannelType, Exponents.GetBitSizeForMaxValue(4f, 23));
            writer.WriteEnum(VivoxChatStatus, Exponents.GetBitSizeForMaxValue(4f, 23));
            writer.WriteEnum(LoadingScreenWaitState, Exponents.GetBitSizeForMaxValue(11f, 23));
            return writer.GetBytes();
        }
    }
}
