/*
 * Sub-connection kinds as a uint, from None (0) through Unknown (12).
 */
namespace Server76.Common.Common;

public enum SubConnectionType : uint
{
    None,
    AppGeneral,
    AppMatchmake,
    AppCharacter,
    AppSocial,
    AppLogin,
    BPSGateway,
    BPSGatewayReg,
    BPSLoginQueue,
    BPSPushy,
    BPSTSSConfig,
    BPSMMFailure,
    Unknown
}
