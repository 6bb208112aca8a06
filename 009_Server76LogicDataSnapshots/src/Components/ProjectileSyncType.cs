/*
 * Byte-sized projectile sync modes numbered 0 to 3, with None as the default.
 */
namespace Server76.Logic.Data.Snapshots.Components
{
    public enum ProjectileSyncType : byte
    {
        None            = 0,
        InitialOnly     = 1,
        OnDeactivate    = 2,
        PerFrame        = 3
    }
}
