/*
 * Two uint-backed enums number quest events and quest instance events; each also has a member
 * sharing an existing value, so the two names compare equal.
 */
namespace Server76.Logic
{
    public enum TESQuestEventType : uint
    {
        ValueUpdate = 0,
        Notify      = 1,

        // Other spellings the callers use; the wire carries only 0 and 1.
        arrived = Notify,
    }

    public enum TESQuestInstanceEventType : uint
    {
        None                  = 0,
        ActiveStateChanged    = 1,
        InstanceCompleted     = 2,
        InstanceStarted       = 3,
        DisplayStateChanged   = 4,
        Unused5               = 5,
        InstanceUpdated       = 6,
        InstanceStopped       = 7,
        InstanceAssigned      = 8,
        Unused9               = 9,
        TransferableQuestCompleted = 10,
        Unused11              = 11,
        Unused12              = 12,
        Unused13              = 13,
        /// <summary>
        /// Value 14 is distinct from ActiveStateChanged at 1, so a comparison or switch case on one
        /// name does not match the other.
        /// </summary>
        ActiveStateChangedAlt = 14,
        DisplayStateChangedAlt = 15,

        // Other spellings the callers use.
        numetwork_QuestStageChanged = InstanceUpdated,
    }
}
