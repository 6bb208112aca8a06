using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using System.Numerics;

namespace Server76.Logic.Data.Snapshots.Messages
{
    public class MapVendingCategories
    {
        public uint ArmorCount { get; set; }
        public uint WeaponCount { get; set; }
        public uint ModsCount { get; set; }
        public uint StimpakCount { get; set; }
        public uint MedsCount { get; set; }
        public uint FoodCount { get; set; }
        public uint DrinkCount { get; set; }
        public uint AmmoCount { get; set; }
        public uint ExplosiveCount { get; set; }
        public uint JunkCount { get; set; }
        public uint PlanCount { get; set; }
        public uint MiscCount { get; set; }

        public MapVendingCategories(BitStream reader)
        {
            ArmorCount = reader.ReadUInt32();
            WeaponCount = reader.ReadUInt32();
            ModsCount = reader.ReadUInt32();
            StimpakCount = reader.ReadUInt32();
            MedsCount = reader.ReadUInt32();
            FoodCount = reader.ReadUInt32();
            DrinkCount = reader.ReadUInt32();
            AmmoCount = reader.ReadUInt32();
            ExplosiveCount = reader.ReadUInt32();
            JunkCount = reader.ReadUInt32();
            PlanCount = reader.ReadUInt32();
            MiscCount = reader.ReadUInt32();
        }

        public MapVendingCategories()
        {
            
        }

        public void WriteBytes(BitStream writer)
        {
            writer.WriteUInt32(ArmorCount);
            writer.WriteUInt32(WeaponCount);
            writer.WriteUInt32(ModsCount);
            writer.WriteUInt32(StimpakCount);
            writer.WriteUInt32(MedsCount);
            writer.WriteUInt32(FoodCount);
            writer.WriteUInt32(DrinkCount);
            writer.WriteUInt32(AmmoCount);
            writer.WriteUInt32(ExplosiveCount);
            writer.WriteUInt32(JunkCount);
            writer.WriteUInt32(PlanCount);
            writer.WriteUInt32(MiscCount);
        }
    }

    [MessageTypeId(MessageType.CampMarkerChangeMsg)]
    public class CampMarkerChangeMsg : BaseGameNetworkMessage
    {
        public MapMarkerTypes MarkerType { get; set; }
        public uint MarkerRefID { get; set; }
        public uint MarkerOwnerRefID { get; set; }
        public Vector3 MarkerPosition { get; set; }
        public bool IsTeammateCamp { get; set; }
        public bool IsVending { get; set; }
        public bool ShouldRemoveMarker { get; set; }
        public MapVendingCategories ItemCategoryCounts { get; set; }

        public CampMarkerChangeMsg(BitStream reader) : base(reader)
        {
            MarkerType = reader.ReadEnum<MapMarkerTypes>(Exponents.GetBitSizeForMaxValue(138f, 23));
            MarkerRefID = reader.ReadUInt32();
            MarkerOwnerRefID = reader.ReadUInt32();
            MarkerPosition = new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
            IsTeammateCamp = reader.ReadBit();
            IsVending = reader.ReadBit();
            ShouldRemoveMarker = reader.ReadBit();
            ItemCategoryCounts = new MapVendingCategories(reader);
        }

        public CampMarkerChangeMsg()
        {
            ItemCategoryCounts = new MapVendingCategories();
        }

        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteEnum(MarkerType, Exponents.GetBitSizeForMaxValue(138f, 23));
            writer.WriteUInt32(MarkerRefID);
            writer.WriteUInt32(MarkerOwnerRefID);
            writer.WriteVector3(MarkerPosition);
            writer.WriteBit(IsTeammateCamp);
            writer.WriteBit(IsVending);
            writer.WriteBit(ShouldRemoveMarker);
            ItemCategoryCounts.WriteBytes(writer);
            return writer.GetBytes();
        }
    }
}
