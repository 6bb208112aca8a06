/*
 * Networking flags for actor values, one bit each in bits 0 to 7; for example ReplicateAll |
 * LowPriority is 2 + 128 = 130.
 */
using System;

namespace Server76.Logic.Data.Models.ESMModels.FormTypes
{
    [Flags]
    public enum ActorValueNetworkingFlags : uint
    {
        Unknown0            = 1u << 0,
        ReplicateAll        = 1u << 1,
        ReplicateOne        = 1u << 2,
        NetworkFloatValue   = 1u << 3,
        ModifiedValueOnly   = 1u << 4,
        Unknown5            = 1u << 5,
        BaseValueOnly       = 1u << 6,
        LowPriority         = 1u << 7,
    }
}
