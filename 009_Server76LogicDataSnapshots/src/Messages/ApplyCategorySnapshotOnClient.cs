/*
 * Asks the client to apply a snapshot to a sound category. The category goes through the BitStream
 * sound-category index helpers, followed by the transition time as a 32-bit value, in that order
 * on both read and write.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.ApplyCategorySnapshotOnClient)]
    public class ApplyCategorySnapshotOnClient : BaseGameNetworkMessage
    {
        public uint SoundCategory { get; set; }
        public uint TransitionSecs { get; set; }

        public ApplyCategorySnapshotOnClient(BitStream reader) : base(reader)
        {
            SoundCategory = reader.ReadSoundCategoryIndex();
            TransitionSecs = reader.ReadUInt32();
        }
        public ApplyCategorySnapshotOnClient() : base()
        {
        }

        public override byte[] GetBytes()
        {
            BitStream b = CreateStream();
            b.WriteSoundCategoryIndex(SoundCategory);
            b.WriteUInt32(TransitionSecs);
            return b.GetBytes();
        }
    }
}
