/*
 * Carries one 32-bit workbench id. The constructor and GetBytes keep it as the only field after
 * whatever the base class reads or CreateStream writes.
 */
using Server76.Logic.Common.BitStream;
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkshopNetwork_RequestRecipeConditionsMessage)]
    public class WorkshopNetworkRequestRecipeConditionsMessage : BaseGameNetworkMessage
    {
        public uint WorkbenchID { get; set; }

        public WorkshopNetworkRequestRecipeConditionsMessage(BitStream reader) : base(reader) {
            WorkbenchID = reader.ReadUInt32();
        }
            
        public WorkshopNetworkRequestRecipeConditionsMessage()
        {

        }
        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            bitStream.WriteUInt32(WorkbenchID);

            return bitStream.GetBytes();
        }
    }
}
