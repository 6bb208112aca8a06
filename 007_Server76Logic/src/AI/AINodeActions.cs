/*
 * Lists the events and states an AI actor can report, from movement and detection through combat
 * moves to death.
 */
namespace Server76.Logic.AI;

public enum AINodeActions
{
    PositionReached,
    Died,
    GotHurt,
    Attack,
    Flee,
    Greet,
    Idle,
    Walking,
    LostTarget,
    Seeking,
    Detected,
    CombatEnter,
    CombatExit,
    PowerAttack,
    Bash,
    Bleedout,
    CrippledLimb,
    Taunt,
    CombatGrunt,
    AllyKilled,
    DetectFriendDie,
    Retreat,
    Block,
    AvoidThreat,
}
