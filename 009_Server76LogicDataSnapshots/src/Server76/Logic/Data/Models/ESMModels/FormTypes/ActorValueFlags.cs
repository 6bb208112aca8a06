/*
 * Flags enum for actor value properties. Each member takes one distinct bit of a uint, covering
 * bits 0 through 31, so values combine with | and are tested with & or HasFlag. No member is zero,
 * so an empty set prints as 0.
 */
using System;

namespace Server76.Logic.Data.Models.ESMModels.FormTypes
{
    /// <summary>
    /// With [Flags], ToString lists the set members; Skill | Boolean is 2 + 524288 = 524290
    /// (0x80002) and prints as "Skill, Boolean".
    /// </summary>
    [Flags]
    public enum ActorValueFlags : uint
    {
        Unknown0                = 1u << 0,
        Skill                   = 1u << 1,
        UsesEnum                = 1u << 2,
        DontAllowScriptEdits    = 1u << 3,
        IsFullAVCached          = 1u << 4,
        IsPermanentAVCached     = 1u << 5,
        NoModifiers             = 1u << 6,
        Unknown7                = 1u << 7,
        Unknown8                = 1u << 8,
        Unknown9                = 1u << 9,
        /// <summary>
        /// Defaultto0, Defaultto1f and Defaultto100f are separate bits, and nothing in the type
        /// stops more than one of them being set.
        /// </summary>
        Defaultto0              = 1u << 10,
        Defaultto1f             = 1u << 11,
        Defaultto100f           = 1u << 12,
        IgnoreDefaultValue      = 1u << 13,
        Unknown14               = 1u << 14,
        ContainsList            = 1u << 15,
        Unknown16               = 1u << 16,
        Unknown17               = 1u << 17,
        Unknown18               = 1u << 18,
        Boolean                 = 1u << 19,
        Minimum1                = 1u << 20,
        Maximum10               = 1u << 21,
        Maximum100              = 1u << 22,
        MultiplyBy100           = 1u << 23,
        Percentage              = 1u << 24,
        Condition               = 1u << 25,
        DamageIsPositive        = 1u << 26,
        GodModeImmune           = 1u << 27,
        AppliesToArmor          = 1u << 28,
        Unknown29               = 1u << 29,
        Unknown30               = 1u << 30,
        /// <summary>
        /// Bit 31 is 0x80000000, which is above int.MaxValue and so needs the uint underlying type.
        /// </summary>
        Hardcoded               = 1u << 31,
    }
}
