namespace Server76.Common.Common;

/// <summary>
/// Life state of an actor as carried by its core snapshot in GetBitSizeForMaxValue(10) bits.
/// The callers use several spellings for one state; each spelling here is an alias of that state.
/// </summary>
public enum ActorLifeState : uint
{
    Alive,
    Normal = Alive,
    LifeStateAlive = Alive,
    ACTOR_LIFE_STATE_DYING,
    Dead,
    ACTOR_LIFE_STATE_DEAD = Dead,
    LifeStateDead = Dead,
    Unconscious,
    Restrained,
    ACTOR_LIFE_STATE_BLEEDOUT,
    ACTOR_LIFE_STATE_DOWNED,
    ACTOR_LIFE_STATE_DOWN = ACTOR_LIFE_STATE_DOWNED,
    ACTOR_LIFE_STATE_RECYCLE,
}
