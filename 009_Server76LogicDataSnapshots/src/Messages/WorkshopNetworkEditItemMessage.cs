/*
 * Serializes an edit request: five 32-bit ids, then a nested WorkshopObjectLocationData block. The
 * constructor reads the ids and then hands the same reader to the location data. GetBytes writes
 * the ids and then lets the location data append itself to the same stream, so the nested block
 * always comes last.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages.Models;
using Server76.Logic.Data.Snapshots.Structs;
using System.Text;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkshopNetwork_EditItemMessage)]
    public class WorkshopNetworkEditItemMessage : BaseGameNetworkMessage
    {
        public uint WorkshopID { get; set; }
        public uint ServerItemID { get; set; }
        public uint ParentReferenceFormID { get; set; }
        public uint NewVariantFormID { get; set; }
        public uint TempRefID { get; set; }
        /// <summary>
        /// Starts as an empty instance so that a message built with the parameterless constructor
        /// can still call LocationData.WriteBytes in GetBytes without a null check.
        /// </summary>
        public WorkshopObjectLocationData LocationData { get; set; } = new WorkshopObjectLocationData();

        public WorkshopNetworkEditItemMessage(BitStream reader) : base(reader) {
            WorkshopID = reader.ReadUInt32();
            ServerItemID = reader.ReadUInt32();
            ParentReferenceFormID = reader.ReadUInt32();
            NewVariantFormID = reader.ReadUInt32();
            TempRefID = reader.ReadUInt32();
            LocationData = new WorkshopObjectLocationData(reader);
        }

        public WorkshopNetworkEditItemMessage()
        {

        }
        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            bitStream.WriteUInt32(WorkshopID);
            bitStream.WriteUInt32(ServerItemID);
            bitStream.WriteUInt32(ParentReferenceFormID);
            bitStream.WriteUInt32(NewVariantFormID);
            bitStream.WriteUInt32(TempRefID);
            LocationData.WriteBytes(bitStream);

            return bitStream.GetBytes();
        }
    }
}
