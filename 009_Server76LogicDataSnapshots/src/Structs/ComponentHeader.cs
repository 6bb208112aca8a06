/*
 * Decodes and encodes the header that precedes each snapshot component. A flag byte gives the
 * action in its top two bits, then an entity id follows, and a component id, resource id and
 * component size follow only when the action uses them, each stored in one to four bytes.
 * ParseHeaderFromByte takes the already-read flag byte and reads the rest from a BinaryReader.
 * SerializeComponentHeader rebuilds the flag byte through HeaderToByte and writes the fields to a
 * BitStream in the same order. On the write side, field widths come from the values through
 * GetFormIDLength, not from the stored length properties.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace Server76.Logic.Data.Snapshots.Structs
{
    public class ComponentHeader
    {

        /// <summary>
        /// Maps to bit 0 of the flag byte.
        /// </summary>
        public bool IsUncompressed { get; set; } = false;

        /// <summary>
        /// Field widths in bytes. On parse, ResourceIdLength is flag bits 1-2 plus one, and
        /// EntityIdLength is bits 4-5 plus one.
        /// </summary>
        public int ResourceIdLength { get; set; } = 0;
        /// <summary>
        /// Flag bit 3. When set, the parser reads the component id as two bytes instead of one.
        /// </summary>
        public bool IsLargeComponentIdLength { get; set; } = false;
        public int EntityIdLength { get; set; } = 0;
        public int ComponentSizeLength { get; set; } = 0;
        public int ComponentIdLength { get; set; } = 0;

        /// <summary>
        /// Reference Id for the parent of an entity
        /// </summary>
        public uint EntityId { get; set; } = 0x0;

        /// <summary>
        /// Declares the component type
        /// </summary>
        public uint ComponentId { get; set; } = 0x0;

        /// <summary>
        /// The length of the Compenent body
        /// </summary>
        public uint ComponentSize { get; set; } = 0;
        /// <summary>
        /// Carried only by UpdateFromDefault headers; the other actions leave it at zero.
        /// </summary>
        public uint ResourceId { get; set; } = 0x0;

        /// <summary>
        /// The action of the package. Defines the operation that should be applied to the component.
        /// </summary>
        public ComponentActions Action { get; set; }

        /// <summary>
        /// Sets ids and their byte widths but not ComponentSize or ComponentSizeLength, which
        /// SetComponentSize fills. The large flag is true once the component id needs more than one
        /// byte, e.g. 300 needs two.
        /// </summary>
        public void SetValues(ComponentActions action, uint entityId, uint componentId, uint resourceId, Component componentReference)
        {
            this.Action = action;
            this.EntityId = entityId;
            this.ComponentId = componentId;
            this.ResourceId = resourceId;

            this.EntityIdLength = ObjectSize.GetBytesUsed(this.EntityId);
            this.ResourceIdLength = ObjectSize.GetBytesUsed(this.ResourceId);
            this.ComponentIdLength = ObjectSize.GetBytesUsed(this.ComponentId);

            this.IsLargeComponentIdLength = ComponentIdLength > 1;
        }

        /// <summary>
        /// Header is the flag byte, already consumed by the caller. For example, 0x36 gives entity
        /// id length ((0x36 &gt;&gt; 4) &amp; 3) + 1 = 4, bit 3 clear so a one-byte component id,
        /// and bits 1-2 equal to 3, giving a four-byte resource id if the action is
        /// UpdateFromDefault.
        /// </summary>
        public static ComponentHeader ParseHeaderFromByte(byte Header, BinaryReader reader)
        {
            var newComponentHeader = new ComponentHeader()
            {
                ComponentSizeLength = 0,
                ResourceIdLength = 0,
                ComponentIdLength = 0,
                Action = (ComponentActions)((Header) >> 6),
                IsUncompressed = (Header & 1) != 0,
                EntityIdLength = ((Header >> 4) & 3) + 1,
                IsLargeComponentIdLength = (Header & 8) != 0
            };

            switch (newComponentHeader.Action)
            {
                case ComponentActions.UpdateFromDefault:
                    // Bits 1-2 store the length minus one, so values 0 to 3 mean 1 to 4 bytes.
                    newComponentHeader.ResourceIdLength = ((Header >> 1) & 3) + 1;
                    // On read, the size is always one byte wide.
                    newComponentHeader.ComponentSizeLength = 1;
                    newComponentHeader.ComponentIdLength = newComponentHeader.IsLargeComponentIdLength ? 2 : 1;
                    break;
                case ComponentActions.UpdateFromPrevious:
                case ComponentActions.DeleteComponent:
                    // DeleteComponent shares the component id handling but carries no size.
                    if (newComponentHeader.Action == ComponentActions.UpdateFromPrevious)
                    {
                        newComponentHeader.ComponentSizeLength = 1;
                    }
                    newComponentHeader.ComponentIdLength = newComponentHeader.IsLargeComponentIdLength ? 2 : 1;

                    break;
                case ComponentActions.DeleteEntity:
                    break;
                default:
                    Logging.Write(LogLevel.Debug, "Error: Action is invalid. Action: {0} (0x{1})", newComponentHeader.Action.ToString(), ((int)newComponentHeader.Action).ToString("X2"));
                    break;
            }
            // The read order of entity, component, resource, then size must match the write order
            // in SerializeComponentHeader. EntityIdLength is always 1 to 4 here, so the entity id
            // is always read.
            if (newComponentHeader.EntityIdLength != 0)
            {
                newComponentHeader.EntityId = reader.ReadBytes(newComponentHeader.EntityIdLength).ToUInt32();
            }
            if (newComponentHeader.ComponentIdLength != 0)
            {
                newComponentHeader.ComponentId = reader.ReadBytes(newComponentHeader.ComponentIdLength).ToUInt32();
            }
            if (newComponentHeader.ResourceIdLength != 0)
            {
                newComponentHeader.ResourceId = reader.ReadBytes(newComponentHeader.ResourceIdLength).ToUInt32();
            }
            if (newComponentHeader.ComponentSizeLength != 0)
            {
                newComponentHeader.ComponentSize = reader.ReadBytes(newComponentHeader.ComponentSizeLength).ToUInt32();
            }
            return newComponentHeader;
        }

        /// <summary>
        /// Copies every property, including the byte widths, so the clone serializes the same way.
        /// </summary>
        public ComponentHeader Clone()
        {
            return new ComponentHeader { Action = Action, ComponentId = ComponentId, ComponentIdLength = ComponentIdLength, ComponentSize = ComponentSize, ComponentSizeLength = ComponentSizeLength, EntityId = EntityId, EntityIdLength = EntityIdLength, IsLargeComponentIdLength = IsLargeComponentIdLength, IsUncompressed = IsUncompressed, ResourceId = ResourceId, ResourceIdLength = ResourceIdLength };
        }

        public override string ToString()
        {
            return $"Action = {Action},\r\nComponentId = {ComponentId.ToString()},\r\nComponentIdLength = {ComponentIdLength},\r\nComponentSize = {ComponentSize},\r\nComponentSizeLength = {ComponentSizeLength},\r\nEntityId = {EntityId.ToHex()},\r\nEntityIdLength = {EntityIdLength},\r\nIsLargeComponentIdLength = {IsLargeComponentIdLength},\r\nIsUncompressed = {IsUncompressed},\r\nResourceId = {ResourceId.ToString()},\r\nResourceIdLength = {ResourceIdLength}";
        }

        /// <summary>
        /// Identity is only the entity id plus component id; action, resource id and size are
        /// ignored, so two headers for the same component of one entity compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return (obj as ComponentHeader) is ComponentHeader objHeader && objHeader.EntityId == EntityId && objHeader.ComponentId == ComponentId;
        }

        public bool Equals(ComponentHeader obj)
        {
            return obj is not null && obj.EntityId == EntityId && obj.ComponentId == ComponentId;
        }

        /// <summary>
        /// Hashes the same two ids that Equals compares, keeping dictionary and set lookups
        /// consistent.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(ComponentId, EntityId);
        }

        /// <summary>
        /// Each width is the smallest byte count that holds the value, chosen per action just as
        /// the parser expects; DeleteEntity writes only the flag byte and entity id.
        /// </summary>
        public static byte[] SerializeComponentHeader(ComponentHeader Header)
        {
            var entityIdLength = GetFormIDLength(Header.EntityId);
            var componentSizeLength = 0;
            var componentIdLength = 0;
            var resourceIdLength = 0;

            switch (Header.Action)
            {
                case ComponentActions.UpdateFromDefault:
                    componentSizeLength = GetFormIDLength(Header.ComponentSize);
                    resourceIdLength = GetFormIDLength(Header.ResourceId);
                    componentIdLength = GetFormIDLength(Header.ComponentId);
                    break;
                case ComponentActions.UpdateFromPrevious:
                case ComponentActions.DeleteComponent:
                    if (Header.Action == ComponentActions.UpdateFromPrevious)
                    {
                        componentSizeLength = GetFormIDLength(Header.ComponentSize);
                    }
                    componentIdLength = GetFormIDLength(Header.ComponentId);
                    break;
                case ComponentActions.DeleteEntity:
                    break;
                default:
                    Logging.Write(LogLevel.Debug, "Error: Action is invalid. Action: {0} (0x{1})", Header.Action.ToString(), ((int)Header.Action).ToString("X2"));
                    break
               ;
            }

            var headerBytes = new BitStream(false);
            // The flag byte goes first, then the fields in the order the parser reads them.
            headerBytes.WriteByte(HeaderToByte(Header));
            if (entityIdLength > 0)
                headerBytes.WriteUInt(Header.EntityId, entityIdLength * 8);
            if (componentIdLength > 0)
                headerBytes.WriteUInt(Header.ComponentId, componentIdLength * 8);
            if (resourceIdLength > 0)
                headerBytes.WriteUInt(Header.ResourceId, resourceIdLength * 8);
            if (componentSizeLength > 0)
                headerBytes.WriteUInt(Header.ComponentSize, componentSizeLength * 8);
            return headerBytes.GetBytes();
        }

        /// <summary>
        /// Packs the flag byte: bit 0 uncompressed, bits 1-2 resource id width minus one
        /// (UpdateFromDefault only), bit 3 large component id, bits 4-5 entity id width minus one,
        /// and bits 6-7 the action.
        /// </summary>
        private static byte HeaderToByte(ComponentHeader Header)
        {
            var b = 0;
            if (Header.IsUncompressed)
            {
                b |= 1;
            }
            if (Header.Action == ComponentActions.UpdateFromDefault)
            {
                b |= ((GetFormIDLength(Header.ResourceId) - 1) << 1);
            }
            // Matches the serializer, which writes two or more bytes once the id exceeds 255.
            if (Header.ComponentId > 255)
            {
                b |= 8;
            }
            // E.g. entity id 0x1234 needs two bytes, so (2 - 1) << 4 sets 0x10.
            b |= ((GetFormIDLength(Header.EntityId) - 1) << 4);
            b |= ((int)Header.Action << 6);
            return (byte)b;
        }

        /// <summary>
        /// Smallest byte count holding the value: 0 and 255 give 1, 300 gives 2, 70000 gives 3, and
        /// anything above 16777215 gives 4.
        /// </summary>
        public static int GetFormIDLength(uint value)
        {
            if (value <= 16777215U)
            {
                if (value <= 65535U)
                {
                    if (value <= 255U)
                    {
                        return 1;
                    }
                    return 2;
                }
                else
                {
                    return 3;
                }
            }
            else
            {
                return 4;
            }
        }

        /// <summary>
        /// E.g. length 300 gives a two-byte size field.
        /// </summary>
        public void SetComponentSize(int length)
        {
            ComponentSize = (uint)length;
            ComponentSizeLength = GetFormIDLength(ComponentSize);
        }
    }
}
