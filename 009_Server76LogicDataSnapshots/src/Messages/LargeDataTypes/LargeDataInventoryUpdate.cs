/*
 * Encodes inventory changes for several entities in one message. The message holds a
 * variable-length entity count. Each InventoryUpdateEntity holds an entity id and a
 * variable-length list of Operations. Each operation is a one-byte OperationTypes code followed by
 * a payload chosen by that code: Searched carries only a perk index (OpTypeSearchedData), and
 * every other code carries a full InventoryItemNetworkData (OpTypeItemData). Writing walks the
 * same tree in the same order as the reading constructors.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Utilities;
using System;
using System.Collections.Generic;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes
{
    public class LargeDataInventoryUpdate : LargeDataStreamBase
    {
        public uint numEntities {  get; set; }
        public List<InventoryUpdateEntity> InventoryUpdateEntities { get; set; }
        public LargeDataInventoryUpdate(BitStream reader)
        {
            // Entity counts and operation counts both use the dynamic reverse-terminated encoding.
            // numEntities is set only when reading, because WriteBytes uses the list's Count.
            numEntities = BinaryReaderExtensions.ReadDynamicUIntReverseTerminated(reader);
            InventoryUpdateEntities = new List<InventoryUpdateEntity>();
            for (int i  = 0; i < numEntities; i++)
                InventoryUpdateEntities.Add(new InventoryUpdateEntity(reader));
        }
        public LargeDataInventoryUpdate() : base()
        {
            InventoryUpdateEntities = new List<InventoryUpdateEntity>();
        }

        public override void WriteBytes(BitStream bs)
        {
            BinaryReaderExtensions.WriteDynamicUIntReverseTerminated(bs, (uint)InventoryUpdateEntities.Count);
            for (int i = 0; i < InventoryUpdateEntities.Count; i++)
            {
                InventoryUpdateEntities[i]?.WriteBytes(bs);
            }
        }

        /// <summary>
        /// Each value is stored as one byte on the wire. The implicit values run from 0 for Change
        /// to 6 for EquipState, so reordering the members changes the wire codes.
        /// </summary>
        public enum OperationTypes : byte
        {
            Change,
            Add,
            Remove,
            Clear,
            UpdateWeight,
            Searched,
            EquipState,
            /// <summary>
            /// Spellings other code uses for members above.
            /// </summary>
            Update = Change,
            Equip = EquipState
        }
        public class Operations : ObjectToStringBase
        {
            public OperationTypes OperationType { get; set; }
            public OpTypeDataBase OperationData { get; set; }
            public Operations(BitStream reader)
            {
                // Any byte other than Searched, including a value outside the enum, is parsed as
                // item data. The cast does not check the byte.
                OperationType = (OperationTypes)reader.ReadByte();
                if (OperationType == OperationTypes.Searched)
                {
                    OperationData = new OpTypeSearchedData(reader);
                }
                else
                {
                    OperationData = new OpTypeItemData(reader);
                }
            }
            public Operations() : base() { }
            public void WriteBytes(BitStream bs)
            {
                bs.WriteByte((byte)OperationType);
                // OperationData must be the payload type that matches OperationType. The type byte
                // written just before it decides how the reader parses the bytes that follow.
                OperationData.WriteBytes(bs);
            }
        }
        /// <summary>
        /// A common base lets Operations hold either payload and write it without knowing which one
        /// it has.
        /// </summary>
        public abstract class OpTypeDataBase : ObjectToStringBase
        {
            public abstract void WriteBytes(BitStream bs);
        }
        public class OpTypeItemData : OpTypeDataBase
        {
            public InventoryItemNetworkData inventoryItem { get; set; }
            public OpTypeItemData(BitStream reader) 
            {
                inventoryItem = new InventoryItemNetworkData(reader);
            }
            /// <summary>
            /// The parameterless form starts with an empty item, so a new operation can be filled
            /// in and written without a null item.
            /// </summary>
            public OpTypeItemData() : base() 
            { 
                inventoryItem = new InventoryItemNetworkData();
            }
            public override void WriteBytes(BitStream bs)
            {
                inventoryItem.WriteBytes(bs);
            }
        }
        public class OpTypeSearchedData : OpTypeDataBase
        {
            public uint Perk { get; set; }
            public OpTypeSearchedData(BitStream reader) 
            {
                // The perk index is read with the same helper that LargeDataInventorySync uses for
                // its searched perk.
                Perk = reader.ReadPerkIndex();
            }
            public OpTypeSearchedData() : base()
            {
            }
            public override void WriteBytes(BitStream bs)
            {
                bs.WritePerkIndex(Perk);
            }
        }

        public class InventoryUpdateEntity
        {
            public uint entityID { get; set; }
            public uint numOperations { get; set; }
            public List<Operations> operations { get; set; }
            public InventoryUpdateEntity(BitStream reader)
            {
                entityID = reader.ReadUInt32();
                // The operation count follows the entity id. The loop then reads exactly that many
                // operations, and each one consumes its type byte and its payload.
                numOperations = BinaryReaderExtensions.ReadDynamicUIntReverseTerminated(reader);
                operations = new List<Operations>();
                for (int i = 0; i < numOperations; i++)
                    operations.Add(new Operations(reader));
            }
            public InventoryUpdateEntity() : base()
            {
                operations = new List<Operations>();
            }

            public override string ToString()
            {
                return ObjectToString.ToString(this);
            }

            public void WriteBytes(BitStream bs)
            {
                bs.WriteUInt32(entityID);
                BinaryReaderExtensions.WriteDynamicUIntReverseTerminated(bs, (uint)operations.Count);
                for (int i = 0; i < operations.Count; i++)
                {
                    operations[i].WriteBytes(bs);
                }
            }
        }
    }
}
