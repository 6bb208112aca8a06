/*
 * Names six body regions: head, torso, and each arm and leg.
 */
namespace Server76.Logic.AI;

public enum LimbType
{
    Head,
    Torso,
    LeftArm,
    RightArm,
    LeftLeg,
    RightLeg,
}
