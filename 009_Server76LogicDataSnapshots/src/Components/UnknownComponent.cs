/*
 * Fallback for components with no dedicated decoder: it keeps the reader's bytes as a raw buffer
 * and logs a warning with the header fields and a hex dump. On encoding it emits the serialized
 * header followed by that buffer.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

public class UnknownComponent : Component
{
    public UnknownComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        SetComponentBuffer(reader.GetBytes());
        // A DeleteEntity action gets its own warning text; every other action is logged as an
        // unknown component.
        if (Header.Action == ComponentActions.DeleteEntity)
        {
            Logging.Write(LogLevel.Warning, $"No component. Action: Delete Entity - EntityId: {Header.EntityId:X}, resourceId: {Header.ResourceId:X}, componentSize: {Header.ComponentSize}, componentId: {Header.ComponentId}, componentBuffer: {ComponentBuffer.ToHex(false)}");
        }
        else
        {
            Logging.Write(LogLevel.Warning, $"Unknown component - Action: {Header.Action}, EntityId: {Header.EntityId:X}, resourceId: {Header.ResourceId:X}, componentSize: {Header.ComponentSize}, componentId: {Header.ComponentId}, componentBuffer: {ComponentBuffer.ToHex(false)}");
        }
    }
    public UnknownComponent() : base()
    {

    }

    public override byte[] GetBytes()
    {
        // Unlike the other components shown, this output includes the header, so the result is the
        // header bytes followed directly by the raw buffer.
        byte[] header = ComponentHeader.SerializeComponentHeader(Header);
        byte[] buffer = ComponentBuffer;
        int offset = 0;
        byte[] combined = new byte[header.Length + buffer.Length];
        header.AsSpan().CopyTo(combined.AsSpan(offset, header.Length));
        offset += header.Length;
        buffer.AsSpan().CopyTo(combined.AsSpan(offset, buffer.Length));
        offset += buffer.Length;
        return combined;
        
    }
}
