namespace Server76.Logic.Data.WebMessages.Messages
{
    /// <summary>
    /// Route class of the character endpoints that WebRoutingService scans. Characters are listed
    /// and chosen over the game session, so it serves no web route of its own.
    /// </summary>
    internal class Character
    {
    }
}
