namespace Server76.Logic.ESM.Signatures
{
    /// <summary>
    /// The quest type byte of a QUST record's DATA (QuestGeneral.QuestType), with the codes the
    /// quest-type names of EsmSchemas give.
    /// </summary>
    public enum QuestType
    {
        Server = 4,
        PublicEvents = 6,
        Miscellaneous = 7,
        Event = 8,

        // Other names the server uses: the public events are its world events, and the events
        // of type 8 the ones players share.
        WorldEvent = PublicEvents,
        ShareableEvent = Event,

        // Session-only quest types whose code is not known. They sit past the byte a record
        // stores, so no record reads as one of them.
        Script = 0x100,
        DialogueC1,
        DialogueC2,
        DialogueC3,
        Repeatable
    }
}
