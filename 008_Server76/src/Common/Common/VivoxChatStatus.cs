/*
 * Voice chat status, Unavailable (0) to Unknown (4).
 */
namespace Server76.Common.Common;

public enum VivoxChatStatus : uint
{
    Unavailable = 0,
    Available,
    Talking,
    Muted,
    Unknown
}
