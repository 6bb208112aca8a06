/*
 * Computes byte offsets of fields for a given form version. Higher versions insert extra 4-byte
 * slots, and weight, value and base damage stay -1 below version 54.
 */
namespace Server76.Logic.ESM.Raw;

public readonly struct WeapDnamLayout
{
    public readonly int Speed;
    public readonly int Reach;
    public readonly int MinRange;
    public readonly int MaxRange;
    public readonly int Flags;
    public readonly int Weapontype;
    public readonly int Secondary;
    public readonly int Weight;
    public readonly int Value;
    public readonly int BaseDamage;

    private WeapDnamLayout(int speed, int reach, int minRange, int maxRange,
        int flags, int weaponType, int secondary, int weight, int value, int baseDamage)
    {
        Speed = speed;
        Reach = reach;
        MinRange = minRange;
        MaxRange = maxRange;
        Flags = flags;
        Weapontype = weaponType;
        Secondary = secondary;
        Weight = weight;
        Value = value;
        BaseDamage = baseDamage;
    }

    /// <summary>
    /// Walks a running cursor over fixed widths. Version 0 gives speed 4, reach 8, min range 12,
    /// max range 16, flags 44, weapon type 50 and secondary 51. Version 200 passes every check:
    /// reach 16, min range 24, max range 28, flags 60, weapon type 66, secondary 67, weight 71,
    /// value 75 and base damage 79.
    /// </summary>
    public static WeapDnamLayout ForVersion(int fv)
    {
        var cursor = 0;
        cursor += 4;
        var speed = cursor;
        cursor += 4;
        if (fv >= 61) cursor += 4;
        if (fv >= 177) cursor += 4;
        var reach = cursor;
        cursor += 4;
        if (fv >= 140) cursor += 4;
        var minRange = cursor;
        cursor += 4;
        var maxRange = cursor;
        cursor += 4;
        if (fv >= 139) cursor += 4;
        cursor += 4;
        cursor += 4;
        cursor += 4;
        cursor += 4;
        cursor += 4;
        cursor += 4;
        var flags = cursor;
        cursor += 4;
        cursor += 2;
        var weaponType = cursor;
        cursor += 1;
        var secondary = cursor;
        cursor += 4;
        var weight = -1;
        var value = -1;
        var baseDamage = -1;
        if (fv >= 54)
        {
            weight = cursor;
            cursor += 4; // weight
            value = cursor;
            cursor += 4; // value
            baseDamage = cursor;
            cursor += 2; // baseDamage
        }
        return new WeapDnamLayout(speed, reach, minRange, maxRange,
            flags, weaponType, secondary, weight, value, baseDamage);
    }
}
