/*
 * Requests loading a holotape, sent as one value through BitStream's holotape index helpers.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.TerminalNet_RequestLoadHolotapeMessage)]
public class TerminalNetRequestLoadHolotapeMessage : BaseGameNetworkMessage
{
    /// <summary>
    /// The private setter means only the reader constructor assigns this, so a message built with
    /// the parameterless constructor writes a zero index value.
    /// </summary>
    public uint HoloTapeIndex { get; private set; }

    public TerminalNetRequestLoadHolotapeMessage(BitStream reader)
        : base(reader)
    {
        HoloTapeIndex = reader.ReadHolotapeIndex();
    }

    public TerminalNetRequestLoadHolotapeMessage()
    {
    }

    public override byte[] GetBytes()
    {
        var message = CreateStream();
        message.WriteHolotapeIndex(HoloTapeIndex);
        return message.GetBytes();
    }
}
