namespace Server76.Common.Common;

/// <summary>
/// Transport state a client reports in 3 bits (the members up to Max); the server also keeps its
/// own states for actors in the same field.
/// </summary>
public enum ClientStates : uint
{
    None,
    TransitionTo0x1,
    CellLoad,
    Edm,
    Exploring,
    Max,
    EstablishingVisibilityPlayerActor,
    Loading,
    InWorld,
    InGameReady,
}
