/*
 * Sends a 16-bit count, then that many book values through BitStream's book index helpers.
 */
using System.Collections.Generic;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.SyncBooksReadMessage)]
public class SyncBooksReadMessage : BaseGameNetworkMessage
{
    /// <summary>
    /// Used only when decoding. GetBytes writes Books.Count cast to ushort instead.
    /// </summary>
    public ushort BookCount { get; set; }

    public List<uint> Books { get; set; } = [];

    public SyncBooksReadMessage(BitStream reader)
        : base(reader)
    {
        BookCount = reader.ReadUInt16();
        // Replaces the initialized list with one whose capacity is the decoded count, so the list
        // does not need to grow while entries are added.
        Books = new List<uint>(BookCount);
        for (var i = 0; i < BookCount; i++)
        {
            Books.Add(reader.ReadBookIndex());
        }
    }

    public SyncBooksReadMessage()
    {
    }

    public override byte[] GetBytes()
    {
        var message = CreateStream();
        message.WriteUInt16((ushort)Books.Count);
        foreach (var book in Books)
        {
            message.WriteBookIndex(book);
        }

        return message.GetBytes();
    }
}
