using System;

namespace Server76.Logic.ESM.Raw
{
    // Per-member metadata of a field definition: name, value type, fixed
    // length, flag handling and the minimum version where the member exists.
    public sealed class EsmMember
    {
        public readonly string              Name;
        public readonly EsmVT               Type;   // value type of the member
        public readonly int                 Len;    // fixed byte length, 0 = n/a
        public readonly bool                Flags;
        public readonly ushort              MinVer;   // min version where present
        /// <summary>
        /// Optional and null by default; turns a raw flag value, widened to ulong, into display
        /// text.
        /// </summary>
        public readonly Func<ulong, string> FlagNames;

        /// <summary>
        /// Only name and type are required; the other settings default to 0, false or null.
        /// </summary>
        public EsmMember(string name, EsmVT type, int len = 0,
                         bool flags = false, ushort minVer = 0,
                         Func<ulong, string> flagNames = null)
        {
            Name = name; Type = type; Len = len;
            Flags = flags; MinVer = minVer; FlagNames = flagNames;
        }
    }

    // Top-level field definition inside a record (e.g. TES4.HEDR, PERK.CTDA).
    public sealed class EsmFieldDef
    {
        public readonly string                  Name;
        /// <summary>
        /// Holds the array passed in without copying it, so later writes to that array show through
        /// here.
        /// </summary>
        public readonly System.Collections.Generic.IReadOnlyList<EsmMember> Members;
        public readonly bool                    IsArray;

        public EsmFieldDef(string name, EsmMember[] members, bool isArray = false)
        {
            Name = name; Members = members; IsArray = isArray;
        }
    }
}
