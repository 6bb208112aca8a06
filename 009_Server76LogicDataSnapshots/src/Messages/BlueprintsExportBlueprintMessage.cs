using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.Blueprints_ExportBlueprintMessage)]
    public class BlueprintsExportBlueprintMessage : BaseGameNetworkMessage
    {
        public ulong BlueprintID { get; set; }

        public BlueprintsExportBlueprintMessage(BitStream reader)
            : base(reader)
        {
            BlueprintID = reader.ReadUInt64();
        }

        public BlueprintsExportBlueprintMessage()
        {

        }

        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteUInt64(BlueprintID);
            return writer.GetBytes();
        }
    }
}
