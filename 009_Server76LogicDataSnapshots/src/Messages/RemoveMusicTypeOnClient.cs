/*
 * Carries one music type value, read by ReadMusicTypeIndex in the constructor and written by
 * WriteMusicTypeIndex in GetBytes.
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
    [MessageTypeId(MessageType.RemoveMusicTypeOnClient)]
    public class RemoveMusicTypeOnClient : BaseGameNetworkMessage {
        public uint MusicType { get; set; }

        public RemoveMusicTypeOnClient(BitStream reader) : base(reader) {
            MusicType = reader.ReadMusicTypeIndex();
        }

        /// <summary>
        /// Leaves MusicType at zero; GetBytes writes it through the same index helper pair that the
        /// reading constructor uses.
        /// </summary>
        public RemoveMusicTypeOnClient() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            w.WriteMusicTypeIndex(MusicType);
            return w.GetBytes();
        }
    }
}
