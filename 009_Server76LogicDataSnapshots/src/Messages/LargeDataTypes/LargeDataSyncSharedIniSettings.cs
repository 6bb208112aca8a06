/*
 * Reads and writes a list of shared INI settings over a BitStream. A one-byte count comes first,
 * then each entry: a fixed 64-character key, a type tag packed into a computed bit width, and a
 * value whose layout depends on that tag. The reading constructors consume fields in exactly the
 * order WriteBytes emits them, so both sides must change together. The parameterless constructor
 * and Add build the list in memory for later writing.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using System.Collections.Generic;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;

public class LargeDataSyncSharedIniSettings : LargeDataStreamBase
{
    public byte sharedINISettingCount { get; set; }
    public List<IniSettingData> sharedINISettings { get; set; }

    public LargeDataSyncSharedIniSettings(BitStream reader)
    {
        // The stored count is used only while reading; WriteBytes takes the count from the list
        // instead, so on a list built with Add this property stays 0.
        sharedINISettingCount = reader.ReadByte();
        sharedINISettings = [];
        for (int i = 0; i < sharedINISettingCount; i++)
            sharedINISettings.Add(new IniSettingData(reader));
    }

    public LargeDataSyncSharedIniSettings()
    {
        sharedINISettings = [];
    }

    public override void WriteBytes(BitStream bs)
    {
        // The count occupies one byte, so this layout carries 0 to 255 entries.
        bs.WriteByte((byte)sharedINISettings.Count);
        for (int i = 0; i < sharedINISettings.Count; i++)
            sharedINISettings[i].WriteBytes(bs);
    }

    /// <summary>
    /// The caller must pass a valueType matching the SettingVal subclass, because WriteBytes emits
    /// that tag and the reader picks the value class from it.
    /// </summary>
    public void Add<T>(string key, SettingType valueType, T value) where T : SettingVal
    {
        sharedINISettings.Add(new IniSettingData { settingKey = key, settingType = valueType, Val = value });
    }

    /// <summary>
    /// The parameterless constructor leaves Val null, so it must be set, as Add does, before
    /// WriteBytes is called.
    /// </summary>
    public class IniSettingData : ObjectToStringBase
    {
        public string settingKey { get; set; }
        public SettingType settingType { get; set; }
        public SettingVal Val { get; set; }
        public IniSettingData(BitStream reader)
        {
            // The key always takes a fixed 64-character field, whatever its length, matching the
            // width WriteBytes uses.
            settingKey = reader.ReadFixedString(64);
            // WriteBytes computes the tag width with the identical call; changing one call without
            // the other shifts every later field in the stream.
            settingType = (SettingType)reader.ReadUInt(Exponents.GetBitSizeForMaxValue(9f, 23));
            // A tag outside 0 to 6 matches no case, leaving Val null and consuming no value bits
            // before the next entry is read.
            switch (settingType)
            {
                case SettingType.boolValue:
                    Val = new SettingBoolVal(reader);
                    break;
                case SettingType.charValue:
                    Val = new SettingCharVal(reader);
                    break;
                case SettingType.ucharValue:
                    Val = new SettingUCharVal(reader);
                    break;
                case SettingType.intValue:
                    Val = new SettingIntVal(reader);
                    break;
                case SettingType.uintValue:
                    Val = new SettingUIntVal(reader);
                    break;
                case SettingType.floatValue:
                    Val = new SettingFloatVal(reader);
                    break;
                case SettingType.stringValue:
                    Val = new SettingStringVal(reader);
                    break;
            }
        }

        public IniSettingData()
        {
        }

        public void WriteBytes(BitStream bs)
        {
            bs.WriteFixedString(settingKey, 64);
            bs.WriteUInt((uint)settingType, Exponents.GetBitSizeForMaxValue(9f, 23));
            Val.WriteBytes(bs);
        }
    }

    /// <summary>
    /// Each subclass pairs a stream constructor with WriteBytes, and the two must read and write
    /// the same fields at the same widths.
    /// </summary>
    public abstract class SettingVal : ObjectToStringBase
    {
        public abstract void WriteBytes(BitStream bs);
    }

    public class SettingBoolVal : SettingVal
    {
        public bool Value { get; set; }
        public SettingBoolVal(BitStream reader)
        {
            // A bool takes a single bit rather than a byte, so the fields that follow need not
            // start on a byte boundary.
            Value = reader.ReadBit();
        }

        public SettingBoolVal(bool value)
        {
            Value = value;
        }

        public override void WriteBytes(BitStream bs)
        {
            bs.WriteBit(Value);
        }
    }

    public class SettingCharVal : SettingVal
    {
        public char Value { get; set; }
        public SettingCharVal(BitStream reader)
        {
            Value = reader.ReadChar();
        }

        public SettingCharVal(char value)
        {
            Value = value;
        }

        public override void WriteBytes(BitStream bs)
        {
            bs.WriteChar(Value);
        }
    }

    public class SettingUCharVal : SettingVal
    {
        public byte Value { get; set; }
        public SettingUCharVal(BitStream reader)
        {
            Value = reader.ReadByte();
        }

        public SettingUCharVal(byte value)
        {
            Value = value;
        }

        public override void WriteBytes(BitStream bs)
        {
            bs.WriteByte(Value);
        }
    }

    public class SettingIntVal : SettingVal
    {
        public int Value { get; set; }
        public SettingIntVal(BitStream reader)
        {
            Value = reader.ReadInt32();
        }

        public SettingIntVal(int value)
        {
            Value = value;
        }

        public override void WriteBytes(BitStream bs)
        {
            bs.WriteInt32(Value);
        }
    }

    public class SettingUIntVal : SettingVal
    {
        public uint Value { get; set; }
        public SettingUIntVal(BitStream reader)
        {
            Value = reader.ReadUInt32();
        }

        public SettingUIntVal(uint value)
        {
            Value = value;
        }

        public override void WriteBytes(BitStream bs)
        {
            bs.WriteUInt32(Value);
        }
    }

    public class SettingFloatVal : SettingVal
    {
        public float Value { get; set; }
        public SettingFloatVal(BitStream reader)
        {
            Value = reader.ReadFloat();
        }

        public SettingFloatVal(float value)
        {
            Value = value;
        }

        public override void WriteBytes(BitStream bs)
        {
            bs.WriteFloat(Value);
        }
    }

    public class SettingStringVal : SettingVal
    {
        /// <summary>
        /// StrLen is the length read from the stream and passed to ReadCString. WriteBytes instead
        /// writes StringVal.Length, so reassigning StringVal without updating StrLen still writes a
        /// consistent pair: for "abc", it writes 3 and then three characters.
        /// </summary>
        public uint StrLen { get; set; }
        public string StringVal { get; set; }
        public SettingStringVal(BitStream reader)
        {
            StrLen = reader.ReadUInt32();
            StringVal = reader.ReadCString(StrLen);
        }

        public SettingStringVal(string value)
        {
            StringVal = value;
            StrLen = (uint)StringVal.Length;
        }

        public override void WriteBytes(BitStream bs)
        {
            bs.WriteUInt32((uint)StringVal.Length);
            bs.WriteCString(StringVal, StringVal.Length);
        }
    }

    /// <summary>
    /// Values 0 to 6 are the tags on the wire. Bool, UInt and Float share values with boolValue,
    /// uintValue and floatValue, so either name writes the same tag; for example, SettingType.UInt
    /// is 4.
    /// </summary>
    public enum SettingType : uint
    {
        boolValue = 0,
        charValue = 1,
        ucharValue = 2,
        intValue = 3,
        uintValue = 4,
        floatValue = 5,
        stringValue = 6,
        // Names the server's shared INI table uses.
        Bool = boolValue,
        UInt = uintValue,
        Float = floatValue
    }
}
