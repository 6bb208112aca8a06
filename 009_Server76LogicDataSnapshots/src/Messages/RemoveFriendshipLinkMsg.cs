/*
 * Serializes an entity id followed by a length-prefixed list of removed friend ids: a UInt16
 * count, then that many UInt32 values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;
using Server76.Common.Common;
using Server76.Common;
using System.Numerics;
using Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RemoveFriendshipLinkMsg)]
    public class RemoveFriendshipLinkMsg : BaseGameNetworkMessage {
        public uint EntityId { get; set; }
        public uint RemovedFriendIDCount { get; set; }
        public List<uint> RemovedFriendIDs { get; set; } = new List<uint>();

        public RemoveFriendshipLinkMsg(BitStream reader) : base(reader) {
            EntityId = reader.ReadUInt32();
            // The count is read as UInt16 but kept in a uint property; it drives the loop and is
            // not consulted again when writing.
            RemovedFriendIDCount = reader.ReadUInt16();
            for (uint i = 0; i < RemovedFriendIDCount; i++) {
                RemovedFriendIDs.Add(reader.ReadUInt32());
            }
        }

        public RemoveFriendshipLinkMsg() {

        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            w.WriteUInt32(EntityId);
            // The prefix is taken from the list's Count, so editing RemovedFriendIDs is enough;
            // the ushort cast keeps only the low 16 bits, so 65,536 ids would be prefixed with 0.
            w.WriteUInt16((ushort)RemovedFriendIDs.Count);
            foreach (uint id in RemovedFriendIDs) {
                w.WriteUInt32(id);
            }
            return w.GetBytes();
        }
    }
}
