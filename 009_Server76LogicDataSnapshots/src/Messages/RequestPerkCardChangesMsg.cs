/*
 * Describes a batch of perk card changes as three ushort-prefixed lists: card values, cards to
 * scrap, and pairs of cards to combine. The constructor reads the lists in that order and GetBytes
 * writes them back the same way. A list read with the wrong length misaligns all that follow.
 */
using System;
using System.Collections.Generic;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestPerkCardChangesMsg)]
    public class RequestPerkCardChangesMsg : BaseGameNetworkMessage
    {
        /// <summary>
        /// The three Count properties are filled only when reading. GetBytes writes each list's own
        /// Count cast to ushort, so a list above 65,535 entries would wrap.
        /// </summary>
        public ushort PerkCardListCount { get; set; }
        public List<ushort> PerkCardList { get; set; } = new List<ushort>();
        public ushort PerkCardToScrapCount { get; set; }
        public List<ushort> PerkCardToScrap { get; set; } = new List<ushort>();
        public ushort PerkCardToCombineCount { get; set; }
        public List<Tuple<ushort, ushort>> PerkCardToCombine { get; set; } = new List<Tuple<ushort, ushort>>();

        public RequestPerkCardChangesMsg(BitStream reader) : base(reader)
        {
            PerkCardListCount = reader.ReadUInt16();
            for (int i = 0; i < PerkCardListCount; i++)
            {
                PerkCardList.Add(reader.ReadUInt16());
            }
            
            PerkCardToScrapCount = reader.ReadUInt16();
            for (int i = 0; i < PerkCardToScrapCount; i++)
            {
                PerkCardToScrap.Add(reader.ReadUInt16());
            }
            
            PerkCardToCombineCount = reader.ReadUInt16();
            for (int i = 0; i < PerkCardToCombineCount; i++)
            {
                // C# evaluates arguments left to right, so Item1 gets the first ushort and Item2
                // the second. For example, a stream holding 12 then 40 yields the pair (12, 40).
                PerkCardToCombine.Add(new Tuple<ushort, ushort>(reader.ReadUInt16(), reader.ReadUInt16()));
            }
        }
        
        public RequestPerkCardChangesMsg() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            
            writer.WriteUInt16((ushort)PerkCardList.Count);
            foreach (var card in PerkCardList)
            {
                writer.WriteUInt16(card);
            }
            
            writer.WriteUInt16((ushort)PerkCardToScrap.Count);
            foreach (var card in PerkCardToScrap)
            {
                writer.WriteUInt16(card);
            }
            
            writer.WriteUInt16((ushort)PerkCardToCombine.Count);
            foreach (var combine in PerkCardToCombine)
            {
                // Writes Item1 before Item2 to mirror the read order. Each pair takes four bytes.
                writer.WriteUInt16(combine.Item1);
                writer.WriteUInt16(combine.Item2);
            }
            
            return writer.GetBytes();
        }
    }
}
