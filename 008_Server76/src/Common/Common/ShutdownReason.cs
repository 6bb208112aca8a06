/*
 * Shutdown reasons numbered from 1; 0, 6 and 8 have no name.
 */
namespace Server76.Common.Common;

public enum ShutdownReason : uint
{
    BaseMalfuction = 1,
    WorldTypeDisabled,
    BaseMalfuction3,
    BaseMalfuction4,
    PrivateNoFO1Members = 7,
    BaseStale = 9,
    BaseMaintenence = 5
}
