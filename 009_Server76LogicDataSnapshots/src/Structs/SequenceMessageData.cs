using System;
using System.IO;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Utilities;

namespace Server76.Logic.Data.Snapshots.Structs;

public class SequenceMessageData : ObjectToStringBase
{

    public byte[] UncompressedMessageData { get; set; } = null;
    public int Size { get; set; } = 0;
    public ushort Count { get; set; } = 0;
    public byte[] CompressedMessageData { get; set; } = null;
    public byte[] TotalMessageData { get; set; } = null;
    public byte[] LeftoverMessageData { get; set; } = null;

    public SequenceMessageData()
    {
    }

    /// <summary>
    /// The top bit of size is a flag and is masked off. Two is then subtracted and the result is
    /// floored at zero. For example, 0x8010 gives 0x10 - 2 = 14 body bytes, and 1 gives 0.
    /// </summary>
    private void ProcessSequenceMessageData(ushort size, ushort count, byte[] compressedMessageData)
    {
        //Calculate size of body
        //NOTE: When composing them further up, HCU makes them into ".length", we're undoing this here
        Size = Math.Max(0, (size & 0x7FFF) - 2);
        Count = count;
        
        // Copies the input so later changes to the caller's array do not reach this object.
        var tdBytes = new byte[compressedMessageData.Length];
        Buffer.BlockCopy(compressedMessageData, 0, tdBytes, 0, compressedMessageData.Length);
        CompressedMessageData = tdBytes;
        
        // Total message data is Header (4) + Actual Data Size
        TotalMessageData = new byte[Size + 4];

        // The header keeps the raw size with its flag bit, in machine byte order, so it can differ
        // from Size.
        Buffer.BlockCopy(BitConverter.GetBytes(size), 0, TotalMessageData, 0, 2);
        Buffer.BlockCopy(BitConverter.GetBytes(count), 0, TotalMessageData, 2, 2);
        
        if (Size > 0)
        {
            // Copies at most Size bytes; if fewer arrived, the rest of TotalMessageData stays
            // zero.
            Buffer.BlockCopy(CompressedMessageData, 0, TotalMessageData, 4, Math.Min(CompressedMessageData.Length, Size));
        }

        // Passed by ref, so ReadToEnd may replace this array with one of another length.
        var leftoverMessageDataSlice = new byte[50];

        var unc = new LightweightCompression();
        unc.Start(CompressedMessageData, CompressedMessageData.Length, false);
        unc.ReadToEnd(ref leftoverMessageDataSlice);
        unc.End();

        UncompressedMessageData = leftoverMessageDataSlice;
    }

    public SequenceMessageData(BinaryReader reader)
    {
        //Grab the size of the augment data
        ushort magicSize = reader.ReadUInt16();
        // Uses the same masking as ProcessSequenceMessageData, so the bytes read match Size.
        // ReadBytes returns fewer bytes at the end of the stream.
        ushort adjustedSize = (ushort)Math.Max(0, (magicSize & 0x7FFF) - 2);
        
        //Store the number of messages in this sequence
        ushort count = reader.ReadUInt16();
        
        //Meat and potatoes to compression, this must be done before decompression
        byte[] compressedMessageData = reader.ReadBytes(adjustedSize);

        ProcessSequenceMessageData(magicSize, count, compressedMessageData);
    }

    public SequenceMessageData(ushort size, ushort count, byte[] compressedMessageData)
    {
        ProcessSequenceMessageData(size, count, compressedMessageData);
    }
}
