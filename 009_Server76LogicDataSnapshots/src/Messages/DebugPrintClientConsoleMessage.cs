/*
 * Sends a 16-bit count followed by that many strings. Both constructors create StringList, so it
 * is never null unless a caller assigns null.
 */
using System;
using System.Collections.Generic;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.DebugPrintClientConsoleMessage)]
public class DebugPrintClientConsoleMessage : BaseGameNetworkMessage
{
    /// <summary>
    /// StringsCount is set only when reading, while GetBytes takes the count from StringList. A
    /// list over 65535 entries would be cut short by the ushort cast.
    /// </summary>
    public ushort StringsCount { get; set; }
    public List<String> StringList { get; set; }

    public DebugPrintClientConsoleMessage(BitStream reader) : base(reader)
    {
        StringsCount = reader.ReadUInt16();
        StringList = new List<string>();
        for (int i = 0; i < StringsCount; i++)
        {
            StringList.Add(reader.ReadNullTerminatedString());
        }
    }

    public DebugPrintClientConsoleMessage()
    {
        StringList = new List<string>();
    }

    public override byte[] GetBytes()
    {
        BitStream b = CreateStream();
        b.WriteUInt16((ushort) StringList.Count);
        foreach (String s in StringList)
        {
            b.WriteBitMsgStringAligned(s);
        }

        return b.GetBytes();
    }
}
