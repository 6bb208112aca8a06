using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using System.Numerics;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.Blueprints_PlaceBlueprintMessage)]
    public class BlueprintsPlaceBlueprintMessage : BaseGameNetworkMessage
    {
        public ulong BlueprintID { get; set; }
        public Vector3 Position { get; set; }
        public float ZRotation { get; set; }
        public float Scale { get; set; }
        public uint TemplateFormID { get; set; }
        public uint ParentCellFormID { get; set; }
        public uint WorldSpaceFormID { get; set; }
        public uint WorkshopID { get; set; }
        public uint ClientReferenceFormID { get; set; }
        public bool bIsInstanced { get; set; }

        public BlueprintsPlaceBlueprintMessage(BitStream reader)
            : base(reader)
        {
            BlueprintID = reader.ReadUInt64();
            Position = new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
            ZRotation = reader.ReadFloat();
            Scale = reader.ReadFloat();
            TemplateFormID = reader.ReadUInt32();
            ParentCellFormID = reader.ReadUInt32();
            WorldSpaceFormID = reader.ReadUInt32();
            WorkshopID = reader.ReadUInt32();
            ClientReferenceFormID = reader.ReadUInt32();
            bIsInstanced = reader.ReadBit();
        }

        public BlueprintsPlaceBlueprintMessage()
        {

        }

        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteUInt64(BlueprintID);
            writer.WriteVector3(Position);
            writer.WriteFloat(ZRotation);
            writer.WriteFloat(Scale);
            writer.WriteUInt32(TemplateFormID);
            writer.WriteUInt32(ParentCellFormID);
            writer.WriteUInt32(WorldSpaceFormID);
            writer.WriteUInt32(WorkshopID);
            writer.WriteUInt32(ClientReferenceFormID);
            writer.WriteBit(bIsInstanced);
            return writer.GetBytes();
        }
    }
}
