/*
 * Top-level v2 MOTD envelope whose only member is the platform block.
 */
namespace Server76.Logic.Data.WebMessages.Messages
{
    public class CMSV2Object
    {
        public CMSV2Platform platform { get; set; }
    }
}
