/*
 * Reads race attack entries from ESM subrecords and decides which attack variants fit the current
 * situation. ParseEntries walks the fields in order: each ATKD starts a new entry, and the ATKE,
 * ATKW, CTDA, CIS1 and CIS2 fields that follow fill that entry, with CIS strings attached to its
 * latest condition. EventFitsLoadout filters event names by armed and sneaking state.
 * EvaluateConditions checks an entry's conditions through a caller-supplied resolver, using
 * Compare for each operator.
 */
using Server76.Logic.ESM.Raw;

namespace Server76.Logic.AI.Logic;

/// <summary>One ATKD entry of a race attack set.</summary>
public sealed class RaceAttackEntry
{
    public string? EventName { get; set; }
    public uint SpellFormId { get; set; }
    public uint Flags { get; set; }
    public float AttackAngle { get; set; }
    public float Stagger { get; set; }
    public float Knockdown { get; set; }
    public float RecoveryTime { get; set; }
    public uint WeaponSlotFormId { get; set; }
    public uint Aact { get; set; }

    // CTDA conditions scoping this variant.
    public List<RaceAttackCondition> Conditions { get; } = new();

    /// <summary>
    /// Only flag bits 0x2, 0x4 and 0x10 are named; other bits stay in Flags without a property.
    /// </summary>
    public bool IsBashAttack => (Flags & 0x2) != 0;
    public bool IsPowerAttack => (Flags & 0x4) != 0;
    public bool IsRotatingAttack => (Flags & 0x10) != 0;
    /// <summary>
    /// These defaults survive when the ATKD data is under 28 bytes, because ReadAttackData then
    /// returns the entry untouched.
    /// </summary>
    public float DamageMult { get; set; } = 1.0f;
    public float Chance { get; set; } = 1.0f;
    public float StrikeAngle { get; set; } = 35f;
    // -1: none
    public int AnimEventId { get; set; } = -1;
}

/// <summary>One CTDA subrecord, decoded.</summary>
public sealed class RaceAttackCondition
{
    public byte Type { get; set; }
    public float ComparisonValue { get; set; }
    public int Function { get; set; }
    public uint ParamOne { get; set; }
    public uint ParamTwo { get; set; }
    public int RunOn { get; set; }
    public string? ParamOneString { get; set; }
    public string? ParamTwoString { get; set; }

    /// <summary>
    /// With this bit set, the condition joins an OR group with the following conditions in
    /// EvaluateConditions.
    /// </summary>
    public bool OrWithNext => (Type & 1) != 0;

    // CTDA type bits 5-7: 0 eq, 1 ne, 2 gt, 3 ge, 4 lt, 5 le
    public int Operator => (Type >> 5) & 0x7;
}

/// <summary>Race-level attack/block/bash animation set (ATKR subset).</summary>
public sealed class RaceAttackSet
{
    public uint RaceFormId { get; set; }
    public string? BehaviorGraph { get; set; }
    public List<RaceAttackEntry> Entries { get; set; } = new();

    /// <summary>
    /// Each tag is packed by Sig so it can be compared against EsmField.Type as a single uint.
    /// </summary>
    private static readonly uint ATKD = Sig("ATKD");
    private static readonly uint ATKE = Sig("ATKE");
    private static readonly uint ATKW = Sig("ATKW");
    private static readonly uint CTDA = Sig("CTDA");
    private static readonly uint CIS1 = Sig("CIS1");
    private static readonly uint CIS2 = Sig("CIS2");

    /// <summary>
    /// Packs the first four characters little-endian: for "ATKD", 'A' goes in bits 0-7 and 'D' in
    /// bits 24-31; a string shorter than four characters throws.
    /// </summary>
    private static uint Sig(string s) => (uint)(s[0] | (s[1] << 8) | (s[2] << 16) | (s[3] << 24));

    /// <summary>
    /// Parses attack entries from the ATKD/ATKE subrecords of an ATKR record.
    /// </summary>
    public static List<RaceAttackEntry> ParseEntries(IEnumerable<EsmField> fields)
    {
        var entries = new List<RaceAttackEntry>();
        RaceAttackEntry? cur = null;
        foreach (var f in fields)
        {
            // Fields that come before the first ATKD have no entry to attach to and are dropped,
            // so field order decides ownership.
            if (f.Type == ATKD)
            {
                cur = ReadAttackData(f.Data);
                entries.Add(cur);
            }
            else if (cur != null)
            {
                // A later ATKE replaces an earlier one. Below this line, an ATKW under 4 bytes or
                // a CTDA under 32 bytes is ignored. CTDA takes its type from byte 0, a float at 4,
                // a 16-bit function at 8, params at 12 and 16, and run-on at 20. A CIS string with
                // no prior condition is dropped.
                if (f.Type == ATKE) cur.EventName = ReadString(f.Data);
                else if (f.Type == ATKW && f.Data.Length >= 4)
                    cur.WeaponSlotFormId = BitConverter.ToUInt32(f.Data, 0);
                else if (f.Type == CTDA && f.Data.Length >= 32)
                    cur.Conditions.Add(new RaceAttackCondition
                    {
                        Type = f.Data[0],
                        ComparisonValue = BitConverter.ToSingle(f.Data, 4),
                        Function = BitConverter.ToInt16(f.Data, 8),
                        ParamOne = BitConverter.ToUInt32(f.Data, 12),
                        ParamTwo = BitConverter.ToUInt32(f.Data, 16),
                        RunOn = BitConverter.ToInt32(f.Data, 20),
                    });
                else if (f.Type == CIS1 && cur.Conditions.Count > 0)
                    cur.Conditions[^1].ParamOneString = ReadString(f.Data);
                else if (f.Type == CIS2 && cur.Conditions.Count > 0)
                    cur.Conditions[^1].ParamTwoString = ReadString(f.Data);
            }
        }
        return entries;
    }

    private static RaceAttackEntry ReadAttackData(byte[] d)
    {
        var e = new RaceAttackEntry();
        // Bytes 0-27 cover the fields up to Stagger; Knockdown needs 32 bytes and RecoveryTime 36,
        // so 32-byte data sets Knockdown and leaves RecoveryTime at 0.
        if (d == null || d.Length < 28) return e;
        e.DamageMult = BitConverter.ToSingle(d, 0);
        e.Chance = BitConverter.ToSingle(d, 4);
        e.SpellFormId = BitConverter.ToUInt32(d, 8);
        e.Flags = BitConverter.ToUInt32(d, 12);
        e.AttackAngle = BitConverter.ToSingle(d, 16);
        e.StrikeAngle = BitConverter.ToSingle(d, 20);
        e.Stagger = BitConverter.ToSingle(d, 24);
        if (d.Length >= 32) e.Knockdown = BitConverter.ToSingle(d, 28);
        if (d.Length >= 36) e.RecoveryTime = BitConverter.ToSingle(d, 32);
        return e;
    }

    private static string? ReadString(byte[] data)
    {
        if (data == null || data.Length == 0) return null;
        // Stops at the first zero byte, or uses the whole array if there is none; data starting
        // with a zero byte yields an empty string, not null.
        var end = Array.IndexOf(data, (byte)0);
        return System.Text.Encoding.UTF8.GetString(data, 0, end < 0 ? data.Length : end);
    }

    /// <summary>
    /// Skips behavior events that do not fit the current loadout: gesture and clip
    /// events, stop events, hand-to-hand events while armed, gun and special-weapon
    /// events, and sneak events while not sneaking.
    /// </summary>
    public static bool EventFitsLoadout(string? name, bool armed, bool sneaking)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // A space marks a per-bone gesture name, which is never played here.
        if (name.IndexOf(' ') >= 0) return false;                       // per-bone gesture events
        if (name.Contains(".hkt", StringComparison.OrdinalIgnoreCase)) return false;
        // The match is case-insensitive and anywhere in the name, so longer words that contain
        // "stop" are rejected too.
        if (name.Contains("stop", StringComparison.OrdinalIgnoreCase)) return false;
        // Tested before the weapon words, so a name containing both "H2H" and "Gun" still passes
        // when unarmed.
        if (name.Contains("H2H", StringComparison.OrdinalIgnoreCase)) return !armed;
        if (name.Contains("Gun", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Bayonet", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Shredder", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Synth", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Ripper", StringComparison.OrdinalIgnoreCase)) return false;
        // Tested after the weapon words, so a "Gun" sneak event is still rejected while sneaking.
        if (name.Contains("Sneak", StringComparison.OrdinalIgnoreCase)) return sneaking;
        return true;
    }

    /// <summary>
    /// AND-chain evaluation honouring the OR flags; a condition whose value cannot be
    /// resolved fails.
    /// </summary>
    public static bool EvaluateConditions(IReadOnlyList<RaceAttackCondition> conditions,
        Func<RaceAttackCondition, float?> resolve)
    {
        if (conditions == null || conditions.Count == 0) return true;
        // allPassed collects the OR of the open group's results, and groupOpen records that such a
        // group is pending.
        bool allPassed = false;
        bool groupOpen = false;
        foreach (var cond in conditions)
        {
            // A null from the resolver counts as a failure under every operator, including "ne".
            var value = resolve(cond);
            bool passed = value.HasValue && Compare(cond.Operator, value.Value, cond.ComparisonValue);
            // An OR-flagged condition never fails on its own; its result only feeds the group.
            if (cond.OrWithNext)
            {
                allPassed |= passed;
                groupOpen = true;
                continue;
            }
            // The first non-OR condition closes the group. For example, A(or, false), B(or, true),
            // C(false) passes at C because B passed, and the next condition starts a fresh group.
            if (groupOpen)
            {
                passed |= allPassed;
                allPassed = false;
                groupOpen = false;
            }
            if (!passed) return false;
        }
        // If the last condition carries the OR flag, the still-open group passes only if one of
        // its members passed.
        return !groupOpen || allPassed;
    }

    /// <summary>
    /// Equality uses a 0.001 tolerance, so 1.0005 equals 1; operator codes 6 and 7 always fail.
    /// </summary>
    private static bool Compare(int op, float value, float target) => op switch
    {
        0 => MathF.Abs(value - target) < 0.001f,
        1 => MathF.Abs(value - target) >= 0.001f,
        2 => value > target,
        3 => value >= target,
        4 => value < target,
        5 => value <= target,
        _ => false,
    };
}
