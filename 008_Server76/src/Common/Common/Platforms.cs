/*
 * Platform identifiers numbered from GooglePlay (0) to MicrosoftStore (10).
 */
namespace Server76.Common.Common;

public enum Platforms
{
    GooglePlay,
    XboxLive,
    PlaystationNetwork,
    Windows,
    IOS,
    Linux,
    BNET,
    NintendoNSA,
    Steam,
    Stadia,
    MicrosoftStore
}
