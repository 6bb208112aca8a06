/*
 * Decodes and encodes a component's actor values on a bit stream, each one typed and laid out
 * according to the flags of its entry in a list picked by component id. ProcessData walks that
 * list in order, builds a Bool, Float or Short value per entry, either reading it from the stream
 * or seeding it from the entry's default, and stores it in ActorVals under the entry's list
 * position. WriteBytes later emits the stored values in sequence, each calling its own WriteBytes
 * with the matching layout. The float kind quantizes to bytes or 16-bit integers with paired read
 * and write scale factors, clamping on write.
 */
using System.Collections.Concurrent;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Models.ESMModels.FormTypes;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Common;

namespace Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;

/// <summary>
/// Holds the decoded values of one actor-value component, keyed by their position in the list for
/// its component id.
/// </summary>
public class ActorValueBaseComponent : Component
{
    /// <summary>
    /// Converts the hex string to bytes and decodes them through the stream overload.
    /// </summary>
    public void ProcessData(string buffer, uint componentType)
    {
        BitStream b = new(buffer.HexStringToBytes());
        ProcessData(b, componentType);
    }

    /// <summary>
    /// With a reader, the list comes from componentType and every value is read from the stream in
    /// list order; with null, the list comes from Header.ComponentId and every value takes its
    /// entry's default, so the header must be set before a null call.
    /// </summary>
    public void ProcessData(BitStream? reader, uint componentType)
    {
        var z = reader != null ? ActorValueComponentLists.GetListFromComponentInfo(componentType)
            : ActorValueComponentLists.GetListFromComponentInfo(Header.ComponentId);
        for (int i = 0; i < z.Count; i++)
        {
            ActorValue val;
            ActorValueInfoForm avif = z[i];
            var IsBoolAv = (avif.Flags & ActorValueFlags.Boolean) != 0;
            var isPercentAv = (avif.Flags & (ActorValueFlags.Percentage | ActorValueFlags.MultiplyBy100)) != 0;
            var networkFloat = (avif.NetworkingFlags & ActorValueNetworkingFlags.NetworkFloatValue) != 0;
            var modifiedValOnly = (avif.NetworkingFlags & ActorValueNetworkingFlags.ModifiedValueOnly) != 0;
            // A value carries modifier fields only when the entry allows modifiers and is not sent
            // as modified value only; either flag drops the three trailing modifiers from the wire
            // layout.
            var hasModifiers = ((avif.Flags & ActorValueFlags.NoModifiers) == 0) && !modifiedValOnly;

            // The checks run in priority order: the boolean flag wins over the network-float flag,
            // which wins over the percent flags, so an entry flagged both Boolean and Percentage
            // is still read as one bit.
            if (IsBoolAv)
            {
                if (reader == null)
                {
                    val = new BoolActorValue(avif);
                }
                else
                {
                    val = new BoolActorValue(reader, avif);
                }
            }
            else if (networkFloat)
            {
                if (reader == null)
                {
                    val = new FloatActorValue(avif, ActorValueComponentValueType.Float);
                }
                else
                {
                    val = new FloatActorValue(reader, avif, modifiedValOnly, hasModifiers, ActorValueComponentValueType.Float);
                }
            }
            else if (isPercentAv)
            {
                if (reader == null)
                {
                    val = new FloatActorValue(avif, ActorValueComponentValueType.Byte);
                }
                else
                {
                    val = new FloatActorValue(reader, avif, modifiedValOnly, hasModifiers, ActorValueComponentValueType.Byte);
                }
            }
            else
            {
                // The larger magnitude of min and max picks the encoding, e.g. min -5 and max 200
                // give 200, over 100, so the value is kept as a raw 16-bit integer; min 0 and max
                // 8 give 8 and a scaled 16-bit float.
                float absMaxValue = MathF.Abs(avif.MaxValue);
                absMaxValue = MathF.Max(MathF.Abs(avif.MinValue), absMaxValue);
                if (reader == null)
                {
                    if (absMaxValue <= 100)
                    {
                        val = new FloatActorValue(avif, ActorValueComponentValueType.Short);
                    }
                    else
                    {
                        val = new ShortActorValue(avif);
                    }
                }
                else
                {
                    if (absMaxValue <= 100)
                    {
                        // Only this path passes absMaxValue, which the float value needs to choose
                        // between its scale for magnitudes up to 10 and its scale for up to 100.
                        val = new FloatActorValue(reader, avif, modifiedValOnly, hasModifiers, ActorValueComponentValueType.Short, absMaxValue);
                    }
                    else
                    {
                        val = new ShortActorValue(reader, modifiedValOnly, hasModifiers, avif);
                    }
                }
            }
            // Keyed by list position, so processing the same component again overwrites each slot
            // in place instead of adding new entries.
            ActorVals.AddOrUpdate(i, val, (k, i) => i = val);
        }
    }

    /// <summary>
    /// Keys match positions in the list for this component id; UpdateActorVal and ProcessData both
    /// rely on that mapping.
    /// </summary>
    public ConcurrentDictionary<int, ActorValue> ActorVals { get; set; } = new();

    public ActorValueBaseComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        ProcessData(reader, header.ComponentId);
    }

    public ActorValueBaseComponent(ComponentHeader header, string buffer) : base(header)
    {
        ProcessData(buffer, header.ComponentId);
    }

    /// <summary>
    /// Starts with no values; nothing is read or defaulted until ProcessData or ProcessBuffer runs.
    /// </summary>
    public ActorValueBaseComponent(ComponentHeader header) : base(header)
    {
        ActorVals = new ConcurrentDictionary<int, ActorValue>();
    }

    /// <summary>
    /// The header is set first because the null-reader call below looks up the list through
    /// Header.ComponentId and ignores the 0 passed as component type.
    /// </summary>
    public ActorValueBaseComponent(ComponentActions action, uint entity, uint resource, uint componentId)
    {
        Header.SetValues(action, entity, componentId, resource, this);
        ProcessData((BitStream?)null, 0);
    }

    /// <summary>
    /// Re-decodes a hex buffer against this component's own header id.
    /// </summary>
    public void ProcessBuffer(string buffer)
    {
        ProcessData(buffer, Header.ComponentId);
    }

    /// <summary>
    /// The slot comes from looking the value up in the component lists, and the indexer adds the
    /// entry if that slot is empty.
    /// </summary>
    public void UpdateActorVal(ActorValue av)
    {
        int index = ActorValueComponentLists.GetActorValueIndexFromList(av);
        ActorVals[index] = av;
    }

    /// <summary>
    /// Only the values are written, with no count or ids, so a reader must rebuild the same list
    /// from the component id to decode them.
    /// </summary>
    public void WriteBytes(BitStream writer)
    {
        foreach (var i in ActorVals.Values)
        {
            i.WriteBytes(writer);
        }
    }

    /// <summary>
    /// Serialization goes through WriteBytes with a BitStream; this override always throws.
    /// </summary>
    public override byte[] GetBytes()
    {
        throw new Exception("Do not use");
    }
}

/// <summary>
/// Base for one networked actor value: it inherits the entry's form data and subclasses supply the
/// wire layout in WriteBytes, whose base version writes nothing.
/// </summary>
public abstract class ActorValue : ActorValueInfoForm
{
    /// <summary>
    /// Records which value class holds the data; for FloatActorValue it is always Float and the
    /// actual wire layout is kept in ValueType instead.
    /// </summary>
    public ActorValueComponentValueType ComponentValueType { get; set; }
    public ActorValue(ActorValueInfoForm AVF) : base(AVF)
    {

    }

    public ActorValue()
    {

    }
    public virtual void WriteBytes(BitStream writer)
    {

    }
}

public class BoolActorValue : ActorValue
{
    public bool Value { get; set; }

    public BoolActorValue(BitStream reader, ActorValueInfoForm AVF) : base(AVF)
    {
        ComponentValueType = ActorValueComponentValueType.Boolean;
        // Takes exactly one bit from the stream, with no modifiers.
        Value = reader.ReadBit();
    }

    public BoolActorValue(ActorValueInfoForm AVF) : base(AVF)
    {
        ComponentValueType = ActorValueComponentValueType.Boolean;
        // True only when the default is exactly 1; any other default, such as 2 or -1, gives
        // false.
        Value = DefaultValue == 1;
    }

    public override void WriteBytes(BitStream writer)
    {
        writer.WriteBit(Value);
    }
}

/// <summary>
/// Keeps an actor value as a float but transmits it as a 32-bit float, a scaled byte or a scaled
/// 16-bit integer, chosen by ValueType.
/// </summary>
public class FloatActorValue : ActorValue
{
    public ActorValueComponentValueType ValueType { get; set; }
    public float Value { get; set; }
    public ActorValueValues valueData { get; set; }
    /// <summary>
    /// Used only by the Short layout, to choose between the factor pair for magnitudes up to 10 and
    /// the pair for up to 100.
    /// </summary>
    public float AbsMaxValue { get; set; }

    public FloatActorValue(BitStream reader, ActorValueInfoForm AVF, bool isModifiedValue, bool hasModifiers, ActorValueComponentValueType type, float absMaxValue = 0)
        : base(AVF)
    {
        ComponentValueType = ActorValueComponentValueType.Float;
        ValueType = type;
        AbsMaxValue = absMaxValue;
        // The holder type must match hasModifiers, because later code casts valueData to the float
        // modifier class whenever HasModifiers is true.
        if (hasModifiers)
        {
            valueData = new ActorValueFloatModifierValues();
        }
        else
        {
            valueData = new ActorValueValues();
        }
        valueData.IsModifiedValue = isModifiedValue;
        valueData.HasModifiers = hasModifiers;
        // Each read factor is about the reciprocal of the matching write factor in WriteBytes, so
        // a round trip returns the value within one quantization step.
        switch (ValueType)
        {
            case ActorValueComponentValueType.Short:
                // With modifiers the base value is unsigned at half the step of the signed form:
                // 65535 × 0.00015260186 and 32767 × 0.00030525032 both reach about 10.0, the range
                // an absolute max of at most 10 needs.
                if (absMaxValue <= 10)
                {
                    float m = valueData.HasModifiers ? 0.00015260186f : 0.00030525032f;
                    // The decoded base value is raised to at least the entry's MinValue; the
                    // modifiers read after it are not clamped.
                    Value = Math.Max(((valueData.HasModifiers ? reader.ReadUInt16() : reader.ReadInt16(16)) * m), AVF.MinValue);
                    if (valueData.HasModifiers)
                    {
                        ActorValueFloatModifierValues val = (ActorValueFloatModifierValues)valueData;
                        val.PermanentMod = reader.ReadInt16(16) * 0.00030525032f;
                        val.TempMod = reader.ReadInt16(16) * 0.00030525032f;
                        val.DamageMod = reader.ReadInt16(16) * 0.00030525032f;
                    }
                }
                else
                {
                    // Same scheme for magnitudes up to 100: 65535 × 0.0015267176 is about 100.05
                    // and 32767 × 0.003058104 is about 100.2.
                    float m = valueData.HasModifiers ? 0.0015267176f : 0.003058104f;
                    Value = Math.Max(((valueData.HasModifiers ? reader.ReadUInt16() : reader.ReadInt16(16)) * m), AVF.MinValue);
                    if (valueData.HasModifiers)
                    {
                        ActorValueFloatModifierValues val = (ActorValueFloatModifierValues)valueData;
                        val.PermanentMod = reader.ReadInt16(16) * 0.003058104f;
                        val.TempMod = reader.ReadInt16(16) * 0.003058104f;
                        val.DamageMod = reader.ReadInt16(16) * 0.003058104f;
                    }
                }
                break;
            case ActorValueComponentValueType.Float:
                Value = reader.ReadFloat();
                if (valueData.HasModifiers)
                {
                    ActorValueFloatModifierValues val = (ActorValueFloatModifierValues)valueData;
                    val.PermanentMod = reader.ReadFloat();
                    val.TempMod = reader.ReadFloat();
                    val.DamageMod = reader.ReadFloat();
                }
                break;
            case ActorValueComponentValueType.Byte:
                // An unsigned byte with modifiers covers 0 to 1 in 255 steps; a signed byte covers
                // -1 to 1 in 127 steps, e.g. raw 64 reads as about 0.504.
                Value = (valueData.HasModifiers ? reader.ReadByte() : reader.ReadSByte()) * (valueData.HasModifiers ? 0.003921569f : 0.007874016f);
                if (valueData.HasModifiers)
                {
                    ActorValueFloatModifierValues val = (ActorValueFloatModifierValues)valueData;
                    val.PermanentMod = reader.ReadSByte() * 0.007874016f;
                    val.TempMod = reader.ReadSByte() * 0.007874016f;
                    val.DamageMod = reader.ReadSByte() * 0.007874016f;
                }
                break;
        }
    }

    /// <summary>
    /// Builds a default value from the entry alone, deriving the modifier flags the same way
    /// ProcessData does and computing AbsMaxValue itself.
    /// </summary>
    public FloatActorValue(ActorValueInfoForm AVF, ActorValueComponentValueType type) : base(AVF)
    {
        ComponentValueType = ActorValueComponentValueType.Float;
        ValueType = type;
        AbsMaxValue = MathF.Max(MathF.Abs(AVF.MinValue), MathF.Abs(AVF.MaxValue));
        if ((AVF.Flags & ActorValueFlags.NoModifiers) == 0 && (AVF.NetworkingFlags & ActorValueNetworkingFlags.ModifiedValueOnly) == 0)
        {
            valueData = new ActorValueFloatModifierValues();
        }
        else
        {
            valueData = new ActorValueValues();
        }

        valueData.IsModifiedValue = (AVF.NetworkingFlags & ActorValueNetworkingFlags.ModifiedValueOnly) != 0;
        valueData.HasModifiers = ((AVF.Flags & ActorValueFlags.NoModifiers) == 0) && !valueData.IsModifiedValue;
        Value = DefaultValue;
    }

    /// <summary>
    /// Same defaulting as above, but from this object's own inherited fields rather than a passed
    /// entry.
    /// </summary>
    public FloatActorValue()
    {
        ComponentValueType = ActorValueComponentValueType.Float;
        AbsMaxValue = MathF.Max(MathF.Abs(MinValue), MathF.Abs(MaxValue));
        if ((Flags & ActorValueFlags.NoModifiers) == 0 && (NetworkingFlags & ActorValueNetworkingFlags.ModifiedValueOnly) == 0)
        {
            valueData = new ActorValueFloatModifierValues();
        }
        else
        {
            valueData = new ActorValueValues();
        }

        valueData.IsModifiedValue = (NetworkingFlags & ActorValueNetworkingFlags.ModifiedValueOnly) != 0;
        valueData.HasModifiers = ((Flags & ActorValueFlags.NoModifiers) == 0) && !valueData.IsModifiedValue;
        Value = DefaultValue;
    }

    public override void WriteBytes(BitStream writer)
    {
        switch (ValueType)
        {
            case ActorValueComponentValueType.Short:
                // AbsMaxValue must match the one used on read, otherwise the value would be scaled
                // by the other factor pair and decode wrongly.
                if (this.AbsMaxValue <= 10.0f)
                {
                    if (valueData.HasModifiers)
                    {
                        var z = ((ActorValueFloatModifierValues)valueData);
                        // Example: Value 2.5 times 6553 is 16382.5, cast to 16382, which reads
                        // back as about 2.4999; each result is clamped to its type's range before
                        // the cast.
                        writer.WriteUInt16((ushort)MathF.Max(MathF.Min(65535f, Value * 6553f), 0f));
                        // Signed fields clamp to -32767 rather than -32768, keeping the range
                        // symmetric around zero.
                        writer.WriteInt16((short)MathF.Max(MathF.Min(32767f, z.PermanentMod * 3276f), -32767f));
                        writer.WriteInt16((short)MathF.Max(MathF.Min(32767f, z.TempMod * 3276f), -32767f));
                        writer.WriteInt16((short)MathF.Max(MathF.Min(32767f, z.DamageMod * 3276f), -32767f));
                    }
                    else
                    {
                        writer.WriteInt16((short)MathF.Max(MathF.Min(32767f, Value * 3276f), -32767f));
                    }
                }
                else
                {
                    if (valueData.HasModifiers)
                    {
                        var z = ((ActorValueFloatModifierValues)valueData);
                        writer.WriteUInt16((ushort)MathF.Max(MathF.Min(65535f, Value * 655f), 0f));
                        writer.WriteInt16((short)MathF.Max(MathF.Min(32767f, z.PermanentMod * 327f), -32767f));
                        writer.WriteInt16((short)MathF.Max(MathF.Min(32767f, z.TempMod * 327f), -32767f));
                        writer.WriteInt16((short)MathF.Max(MathF.Min(32767f, z.DamageMod * 327f), -32767f));
                    }
                    else
                    {
                        writer.WriteInt16((short)MathF.Max(MathF.Min(32767f, Value * 327f), -32767f));
                    }
                }

                break;
            case ActorValueComponentValueType.Float:
                writer.WriteFloat(Value);
                if (valueData.HasModifiers)
                {
                    var z = ((ActorValueFloatModifierValues)valueData);
                    writer.WriteFloat(z.PermanentMod);
                    writer.WriteFloat(z.TempMod);
                    writer.WriteFloat(z.DamageMod);
                }
                break;
            case ActorValueComponentValueType.Byte:
                if (valueData.HasModifiers)
                {
                    var z = ((ActorValueFloatModifierValues)valueData);
                    // Example: Value 0.5 times 255 is 127.5, cast to 127, which reads back as 127
                    // × 0.003921569, about 0.498.
                    writer.WriteByte((byte)MathF.Max(MathF.Min(255f, Value * 255f), 0f));
                    writer.WriteSByte((sbyte)MathF.Max(MathF.Min(127f, z.PermanentMod * 127f), -127f));
                    writer.WriteSByte((sbyte)MathF.Max(MathF.Min(127f, z.TempMod * 127f), -127f));
                    writer.WriteSByte((sbyte)MathF.Max(MathF.Min(127f, z.DamageMod * 127f), -127f));
                }
                else
                {
                    writer.WriteSByte((sbyte)MathF.Max(MathF.Min(127f, Value * 127f), -127f));
                }
                break;
        }
    }
}

/// <summary>
/// Keeps an actor value whose range exceeds 100 as a raw 16-bit integer with no scaling, plus three
/// raw 16-bit modifiers when the entry has them.
/// </summary>
public class ShortActorValue : ActorValue
{
    public short Value { get; set; }
    public ActorValueValues valueData { get; set; }

    public ShortActorValue(BitStream reader, bool isModifiedValue, bool hasModifiers, ActorValueInfoForm AVF) : base(AVF)
    {
        ComponentValueType = ActorValueComponentValueType.Short;
        if (hasModifiers)
        {
            valueData = new ActorValueShortModifierValues();
        }
        else
        {
            valueData = new ActorValueValues();
        }
        valueData.IsModifiedValue = isModifiedValue;
        valueData.HasModifiers = hasModifiers;

        // Read order is value first, then permanent, temporary and damage modifiers, the same
        // order WriteBytes uses.
        Value = reader.ReadInt16(16);
        if (hasModifiers)
        {
            var z = (ActorValueShortModifierValues)valueData;
            z.PermanentMod = reader.ReadInt16(16);
            z.TempMod = reader.ReadInt16(16);
            z.DamageMod = reader.ReadInt16(16);
        }
    }

    public ShortActorValue(ActorValueInfoForm AVF) : base(AVF)
    {
        ComponentValueType = ActorValueComponentValueType.Short;
        if ((AVF.Flags & ActorValueFlags.NoModifiers) == 0 && (AVF.NetworkingFlags & ActorValueNetworkingFlags.ModifiedValueOnly) == 0)
        {
            valueData = new ActorValueShortModifierValues();
        }
        else
        {
            valueData = new ActorValueValues();
        }
        valueData.IsModifiedValue = (AVF.NetworkingFlags & ActorValueNetworkingFlags.ModifiedValueOnly) != 0;
        valueData.HasModifiers = ((AVF.Flags & ActorValueFlags.NoModifiers) == 0) && !valueData.IsModifiedValue;
        Value = (short)DefaultValue;
    }

    public override void WriteBytes(BitStream writer)
    {
        writer.WriteInt16(Value);
        if (valueData.HasModifiers)
        {
            var z = (ActorValueShortModifierValues)valueData;
            writer.WriteInt16(z.PermanentMod);
            writer.WriteInt16(z.TempMod);
            writer.WriteInt16(z.DamageMod);
        }
    }
}

/// <summary>
/// Carries the two layout flags shared by all non-boolean values; the subclasses below add the
/// three modifier fields, which start at zero until read.
/// </summary>
public class ActorValueValues : ObjectToStringBase
{
    public bool IsModifiedValue { get; set; }
    public bool HasModifiers { get; set; }
    public ActorValueValues()
    {

    }
}

public class ActorValueShortModifierValues : ActorValueValues
{
    public short PermanentMod { get; set; }
    public short TempMod { get; set; }
    public short DamageMod { get; set; }

    public ActorValueShortModifierValues()
    {
        PermanentMod = 0;
        TempMod = 0;
        DamageMod = 0;
    }
}

public class ActorValueFloatModifierValues : ActorValueValues
{
    public float PermanentMod { get; set; }
    public float TempMod { get; set; }
    public float DamageMod { get; set; }

    public ActorValueFloatModifierValues()
    {
        PermanentMod = 0;
        TempMod = 0;
        DamageMod = 0;
    }
}
