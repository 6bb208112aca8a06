namespace Server76.Common.Common;

/// <summary>
/// Values are implicit, Torso 0 through FaceTargetSource 25, so a member inserted anywhere
/// renumbers everything after it.
/// </summary>
public enum LimbEnum
{
    Torso,
    Head1,
    Eye,
    LookAt,
    FlyGrab,
    Head2,
    LeftArm1,
    LeftArm2,
    RightArm1,
    RightArm2,
    LeftLeg1,
    LeftLeg2,
    LeftLeg3,
    RightLeg1,
    RightLeg2,
    RightLeg3,
    Brain,
    Weapon,
    Root,
    COM,
    Pelvis,
    Camera,
    OffsetRoot,
    LeftFoot,
    RightFoot,
    FaceTargetSource,

    // Other spellings the callers use; LL_None (no limb) is 26, the last value the wire carries,
    // and Default and Teeth, which the hit switch maps apart from the rest, come after it.
    Head = Head1,
    LeftArm = LeftArm1,
    RightArm = RightArm1,
    LeftLeg = LeftLeg1,
    RightLeg = RightLeg1,
    LL_None = 26,
    Unkown = LL_None,
    Default = 27,
    Teeth = 28
}
