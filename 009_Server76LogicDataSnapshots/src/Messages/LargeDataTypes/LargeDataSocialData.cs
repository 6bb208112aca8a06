/*
 * Holds a table of social records keyed by a 32-bit id. The table is serialized as a 16-bit count
 * followed by key and record pairs. Each record carries an avatar form id, a Guid, a game account
 * id and name, a platform account id, a lobby id and a char-gen flag written as one bit.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using System;
using System.Collections.Concurrent;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;

public class LargeDataSocialData : LargeDataStreamBase
{
    public ushort size { get; set; }
    public ConcurrentDictionary<uint, SocialData> socialDataList { get; set; } = [];

    public LargeDataSocialData(BitStream reader)
    {
        size = reader.ReadUInt16();
        for (int i = 0; i < size; i++)
            _ = socialDataList.TryAdd(reader.ReadUInt32(), new(reader));
    }

    public LargeDataSocialData()
    {
    }

    public override void WriteBytes(BitStream bs)
    {
        // The count and key order come from the dictionary. Enumeration order need not match the
        // order in which the entries were read.
        bs.WriteUInt16((ushort)socialDataList.Count);
        foreach (var kvp in socialDataList)
        {
            bs.WriteUInt32(kvp.Key);
            kvp.Value.WriteBytes(bs);
        }
    }

    public class SocialData
    {
        public uint AvatarFormID { get; set; }
        public Guid BNETCompressedID { get; set; }
        public ulong GameAccountID { get; set; }
        public string GameAccountName { get; set; }
        public string PlatformAccountId { get; set; }
        public ulong LobbyId { get; set; }
        public bool IsInCharGen { get; set; }
        public SocialData(BitStream reader)
        {
            AvatarFormID = reader.ReadUInt32();
            BNETCompressedID = reader.ReadGuid();
            GameAccountID = reader.ReadUInt64(false);
            GameAccountName = reader.ReadCString();
            PlatformAccountId = reader.ReadCString();
            LobbyId = reader.ReadUInt64(false);
            IsInCharGen = reader.ReadBit();
        }
        public SocialData()
        {
        }
        public override string ToString() => ObjectToString.ToString(this);
        public void WriteBytes(BitStream bs)
        {
            bs.WriteUInt32(AvatarFormID);
            bs.WriteGuid(BNETCompressedID);
            bs.WriteUInt64(GameAccountID);
            bs.WriteCString(GameAccountName, 64);
            bs.WriteCString(PlatformAccountId, 64);
            bs.WriteUInt64(LobbyId);
            bs.WriteBit(IsInCharGen);
        }
    }
}
