/*
 * Tells the client to add a music type, sent as a single index through the BitStream music-type
 * helpers; these are the whole payload, so the read and write helpers must agree on the index
 * encoding.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.AddMusicTypeOnClient)]
    public class AddMusicTypeOnClient : BaseGameNetworkMessage
    {
        public uint MusicType { get; set; }

        public AddMusicTypeOnClient(BitStream reader) : base(reader)
        {
            MusicType = reader.ReadMusicTypeIndex();
        }
        public AddMusicTypeOnClient() : base()
        {
        }

        public override byte[] GetBytes()
        {
            BitStream b = CreateStream();
            b.WriteMusicTypeIndex(MusicType);
            return b.GetBytes();
        }
    }
}
