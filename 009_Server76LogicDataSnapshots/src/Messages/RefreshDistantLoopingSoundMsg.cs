/*
 * Carries a single sound id, read with ReadUInt16 in the constructor and written with WriteUInt16
 * in GetBytes.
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
    [MessageTypeId(MessageType.RefreshDistantLoopingSoundMsg)]
    public class RefreshDistantLoopingSoundMsg : BaseGameNetworkMessage {
        /// <summary>
        /// Declared as ushort to match ReadUInt16 and WriteUInt16, so neither direction needs a
        /// cast.
        /// </summary>
        public ushort uiSoundId { get; set; }

        public RefreshDistantLoopingSoundMsg(BitStream reader) : base(reader) {
            uiSoundId = reader.ReadUInt16();
        }

        public RefreshDistantLoopingSoundMsg() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            w.WriteUInt16(uiSoundId);
            return w.GetBytes();
        }
    }
}
