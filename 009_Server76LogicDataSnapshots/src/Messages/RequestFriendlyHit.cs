/*
 * Carries an entity id and a weapon server id as two UInt32 values, entity first, in the same
 * order for reading and writing.
 */
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;
using Server76.Common.Common;
using Server76.Common;
using System.Numerics;
using Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestFriendlyHit)]
    public class RequestFriendlyHit : BaseGameNetworkMessage {
        public uint EntityId { get; set; }
        public uint WeaponServerID { get; set; }

        public RequestFriendlyHit(BitStream reader) : base(reader) {
            EntityId = reader.ReadUInt32();
            WeaponServerID = reader.ReadUInt32();
        }

        /// <summary>
        /// Leaves both ids at zero; GetBytes writes them unchanged, so unset fields go out as zero.
        /// </summary>
        public RequestFriendlyHit() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            w.WriteUInt32(EntityId);
            w.WriteUInt32(WeaponServerID);
            return w.GetBytes();
        }
    }
}
