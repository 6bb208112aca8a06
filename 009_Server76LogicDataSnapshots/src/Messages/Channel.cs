namespace Server76.Logic.Data.Snapshots.Messages
{
    /// <summary>
    /// Reliable message channels, 1 to 8 (0 ends a message block). Default is the channel
    /// MessageTransformer.New gives a message; Events is 2, the channel the transport also falls
    /// back to for a channel out of range.
    /// </summary>
    public enum Channel : byte
    {
        Default = 1,
        Events = 2,
    }
}
