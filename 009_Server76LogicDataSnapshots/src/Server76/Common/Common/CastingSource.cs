namespace Server76.Common.Common;

/// <summary>
/// Where a magic effect was cast from. The callers use several spellings for one source; each
/// spelling here is an alias of that source.
/// </summary>
public enum CastingSource : uint
{
    Other,
    OTHER = Other,
    Instant,
    Spell,
    Script,
    SCRIPT = Script,
    Scripted = Script,
    FROM_WORLD_SCRIPT = Script,
    ACTIVE_MAGIC_EFFECT,
    Trigger,
    Powder,
    LeftHand,
    EffectItemEx,
}
