/*
 * Holds small body-customization records that each read themselves from a BitStream in a
 * constructor and write back through WriteBytes with the same fields, order and widths, so a value
 * that is read and then written reproduces the same bits. Tint and TintPalette carry an 8-wide ID
 * and a 7-wide value, and the palette adds a 5-wide color index. MorphSliderValue reads its value
 * with the default byte width. FacialBoneRegionSliderValue nests a fixed nine FacialBoneRegion
 * entries, and each entry holds an optional byte gated by a presence bit.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common;
using System.Collections.Generic;

namespace Server76.Logic.Data.Snapshots.Models;

public class Tint : ObjectToStringBase
{
    /// <summary>
    /// Storage key only: neither the stream constructor nor WriteBytes reads or writes Id, in this
    /// class or in the classes below.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Key]
    public uint Id { get; set; }
    public uint uiID { get; set; }
    public byte ucValue { get; set; }

    public Tint(BitStream reader)
    {
        this.uiID = reader.ReadUInt(8);
        this.ucValue = reader.ReadByte(7);
    }

    public Tint()
    {

    }

    public void WriteBytes(BitStream bs)
    {
        // Order and widths must match the reading constructor exactly, because a change here
        // shifts every later field in the stream.
        bs.WriteUInt(this.uiID, 8);
        bs.WriteByte(this.ucValue, 7);
    }
}

public class TintPalette : ObjectToStringBase
{
    [System.ComponentModel.DataAnnotations.Key]
    public uint Id { get; set; }
    public uint uiID { get; set; }
    public byte ucValue { get; set; }
    public byte ucColorIndex { get; set; }

    public TintPalette(BitStream reader)
    {
        this.uiID = reader.ReadUInt(8);
        this.ucValue = reader.ReadByte(7);
        this.ucColorIndex = reader.ReadByte(5);
    }

    public TintPalette()
    {

    }

    public void WriteBytes(BitStream bs)
    {
        bs.WriteUInt(this.uiID, 8);
        bs.WriteByte(this.ucValue, 7);
        bs.WriteByte(this.ucColorIndex, 5);
    }
}

public class MorphSliderValue : ObjectToStringBase
{
    [System.ComponentModel.DataAnnotations.Key]
    public uint Id { get; set; }
    public uint uiID { get; set; }
    public byte ucValue { get; set; }
    public MorphSliderValue(BitStream reader)
    {
        this.uiID = reader.ReadUInt(8);
        // Uses the no-argument overload rather than a 7 width like Tint, so the reader and
        // WriteBytes must both keep the default width.
        this.ucValue = reader.ReadByte();
    }

    public MorphSliderValue()
    {

    }

    public void WriteBytes(BitStream bs)
    {
        bs.WriteUInt(this.uiID, 8);
        bs.WriteByte(this.ucValue);
    }
}

public class FacialBoneRegionSliderValue : ObjectToStringBase
{
    [System.ComponentModel.DataAnnotations.Key]
    public uint Id { get; set; }
    public byte Key { get; set; }
    public List<FacialBoneRegion> FacialBoneRegions { get; set; }

    public FacialBoneRegionSliderValue(BitStream reader)
    {
        this.Key = reader.ReadByte(6);
        // The stream carries no count, so exactly nine regions always follow the 6-wide key.
        this.FacialBoneRegions = new List<FacialBoneRegion>(9);
        for (int i = 0; i < 9; i++)
        {
            FacialBoneRegions.Add(new FacialBoneRegion(reader));
        }
    }

    public FacialBoneRegionSliderValue()
    {
        // Fills nine default regions so that WriteBytes, which indexes 0 through 8, also works on
        // an object built without a stream.
        this.FacialBoneRegions = new List<FacialBoneRegion>(9);
        for (int i = 0; i < 9; i++)
        {
            FacialBoneRegions.Add(new FacialBoneRegion());
        }
    }

    public void WriteBytes(BitStream bs)
    {
        bs.WriteByte(Key, 6);
        // Writes exactly nine regions whatever the list's length, so a list with fewer than nine
        // entries throws when it is indexed.
        for (int i = 0; i < 9; i++)
        {
            FacialBoneRegions[i].WriteBytes(bs);
        }
    }
}

public class FacialBoneRegion : ObjectToStringBase
{
    [System.ComponentModel.DataAnnotations.Key]
    public uint Id { get; set; }
    public bool First { get; set; }
    public byte Second { get; set; }

    public FacialBoneRegion(BitStream reader)
    {
        this.First = reader.ReadBit();
        // Second is on the stream only when First is set. Otherwise it stays 0 on read and is not
        // written.
        if (First)
        {
            this.Second = reader.ReadByte();
        }
    }

    public FacialBoneRegion()
    {

    }

    public void WriteBytes(BitStream bs)
    {
        bs.WriteBit(this.First);
        if (First)
        {
            bs.WriteByte(this.Second);
        }
    }
}
