/*
 * Pairs a topic ID with a dialog ID; NPCDefinition keeps a list of these.
 */
namespace Server76.Logic.World.Helpers;

public class ActorDialog
{
    public uint TopicID { get; set; }
    public uint DialogID { get; set; }
}
