/*
 * Top-level v1 MOTD envelope whose only member is the platform block.
 */
namespace Server76.Logic.Data.WebMessages.Messages
{
    public class CMSObject
    {
        public CMSPlatform platform { get; set; }
    }
}
