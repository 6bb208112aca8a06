/*
 * Carries one sound category value, read and written through the
 * ReadSoundCategoryIndex/WriteSoundCategoryIndex pair rather than a plain integer call.
 */
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;
using Server76.Common.Common;
using Server76.Common;
using System.Numerics;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RemoveCategorySnapshotOnClient)]
    public class RemoveCategorySnapshotOnClient : BaseGameNetworkMessage {
        public uint SoundCategory { get; set; }

        public RemoveCategorySnapshotOnClient(BitStream reader) : base(reader) {
            // Whatever encoding that helper uses, GetBytes goes through its matching writer, so
            // the value round-trips through the same format.
            SoundCategory = reader.ReadSoundCategoryIndex();
        }

        public RemoveCategorySnapshotOnClient() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            w.WriteSoundCategoryIndex(SoundCategory);
            return w.GetBytes();
        }
    }
}
