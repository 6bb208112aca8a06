/*
 * Asks the client to center on a cell, sent as a form id, a cell id string and a numeric cell id.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.Transporting_CenterOnCellMsg)]
public class TransportingCenterOnCellMsg : BaseGameNetworkMessage
{
    public uint FormID { get; set; }
    public string CellIDStr { get; set; } = "";
    public uint CellID { get; set; }

    public TransportingCenterOnCellMsg(BitStream reader) : base(reader)
    {
        FormID = reader.ReadUInt32();
        CellIDStr = reader.ReadBitMsgString();
        CellID = reader.ReadUInt32();
    }

    public TransportingCenterOnCellMsg() { }

    public override byte[] GetBytes()
    {
        var b = CreateStream();

        b.WriteUInt32(FormID);
        // The string goes out through WriteCString with a limit argument of 64. It sits between
        // the two uint fields, in the same position where the reading constructor takes it.
        b.WriteCString(CellIDStr, 64);
        b.WriteUInt32(CellID);

        return b.GetBytes();
    }
}
