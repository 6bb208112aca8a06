/*
 * Eight quad settings numbered 0 to 7, not bits; HideQuad1 is 0.
 */
namespace Server76.Common.Common;

public enum LandFlags
{
    HideQuad1,
    HideQuad2,
    HideQuad3,
    HideQuad4,

    NoCollisionQuad1,
    NoCollisionQuad2,
    NoCollisionQuad3,
    NoCollisionQuad4
}
