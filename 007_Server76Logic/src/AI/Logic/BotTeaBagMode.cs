namespace Server76.Logic.AI.Logic;

/// <summary>
/// How much an aggressor with the tuber persona teabags.
/// </summary>
public enum BotTeaBagMode
{
    /// <summary>
    /// Off is the zero value, so an unset mode means no teabagging.
    /// </summary>
    Off,

    Normal,

    Always,
}
