/*
 * Byte codes for rejected or dropped connections, numbered 2 to 12. The values 0, 1 and 9 have no
 * name, including the default value 0.
 */
namespace Server76.Logic.Data.Snapshots.Structs
{
    public enum InvalidPacketType : byte
    {
        ConnectionNotSet = 2,
        TooManyPendingConnections = 3,
        ConnectionExpired = 4,
        PeerNotAdded = 5,
        ServerNotAcceptingConnections = 6,
        ConnectionClosedLocally = 7,
        TimedOut = 8,
        ConectionUnresponsive = 10,
        RejectedInvalidReason = 11,
        RejectedUnknownReason = 12
    }
}
