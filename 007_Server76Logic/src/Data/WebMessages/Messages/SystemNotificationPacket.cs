
/*
 * Value-type message shape carrying a system id, an API version, and integer arrays of added and
 * removed entries.
 */
namespace Server76.Logic.Data.WebMessages.Messages;

public struct SystemNotificationPacket
{
    public int system_id { get; set; }
    public int api_version { get; set; }
    public int[] add { get; set; } // int_array
    public int[] remove { get; set; } // int_array
}
