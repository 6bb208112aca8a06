/*
 * Staging area states stored as uint values 0 to 7; None is zero, so default(QPStagingAreaState)
 * reads as None.
 */
namespace Server76.Logic.Data.Snapshots.Components
{
    public enum QPStagingAreaState : uint
    {
        None                = 0,

        WaitingForPlayers   = 1,
        WaitingInStaging    = 2,
        PickingInStaging    = 3,
        
        StormIdle           = 4,
        StormShrinking      = 5,

        Shutdown            = 6,
        NukeLaunched        = 7
    }
}
