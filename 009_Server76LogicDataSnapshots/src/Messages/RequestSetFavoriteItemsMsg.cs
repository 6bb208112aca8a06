/*
 * Carries two ushort-prefixed lists: 32-bit item values, then one-byte quick key entries. The
 * constructor reads them in that order and GetBytes writes them the same way.
 */
using System.Collections.Generic;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestSetFavoriteItemsMsg)]
    public class RequestSetFavoriteItemsMsg : BaseGameNetworkMessage
    {
        /// <summary>
        /// itemCount and keybindCount are filled only when reading. GetBytes writes each list's
        /// Count instead, cast to ushort.
        /// </summary>
        public ushort itemCount { get; set; }
        public List<uint> itemList { get; set; } = new List<uint>();
        public ushort keybindCount { get; set; }
        public List<byte> quickKeyList { get; set; } = new List<byte>();

        public RequestSetFavoriteItemsMsg(BitStream reader) : base(reader)
        {
            itemCount = reader.ReadUInt16();
            for (int i = 0; i < itemCount; i++)
            {
                itemList.Add(reader.ReadUInt32());
            }
            
            // The second count is read right after the last item value, so a wrong item count
            // shifts this prefix. For example, 2 items and 3 keys take 2 + 8 + 2 + 3 = 15 bytes.
            keybindCount = reader.ReadUInt16();
            for (int i = 0; i < keybindCount; i++)
            {
                quickKeyList.Add(reader.ReadByte());
            }
        }
        
        public RequestSetFavoriteItemsMsg() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            
            writer.WriteUInt16((ushort)itemList.Count);
            foreach (var item in itemList)
            {
                writer.WriteUInt32(item);
            }
            
            writer.WriteUInt16((ushort)quickKeyList.Count);
            foreach (var keybind in quickKeyList)
            {
                writer.WriteByte(keybind);
            }
            
            return writer.GetBytes();
        }
    }
}
