/*
 * Which parts an actor takes from its template, one bit each from 0 to 13; every alias names a
 * single one of these bits, Race and SpellList beside the UseTemplate names.
 */
namespace Server76.Common.Common;

[Flags]
public enum UseTemplateActors : int
{
    /// <summary>
    /// Traits | Stats is 3.
    /// </summary>
    Traits = 1 << 0,
    Stats = 1 << 1,
    Factions = 1 << 2,
    ActorEffects = 1 << 3,
    AIData = 1 << 4, // ???
    AIPackages = 1 << 5,
    ModelAnimation = 1 << 6, // ???
    BaseData = 1 << 7,
    Inventory = 1 << 8, // ???
    Script = 1 << 9,
    DefPackList = 1 << 10,
    AttackData = 1 << 11,
    Keywords = 1 << 12,
    /// <summary>
    /// ObjectTemplate is bit 13, so all fourteen bits together make 16383.
    /// </summary>
    ObjectTemplate = 1 << 13,

    // Other spellings the callers use.
    UseTraits = Traits,
    Race = Traits,
    UseTemplateStats = Stats,
    UseTemplateFactions = Factions,
    UseTemplateActorSpellList = ActorEffects,
    SpellList = ActorEffects,
    UseTemplateAIData = AIData,
    UseTemplateAIPackages = AIPackages,
    UseModelAnimation = ModelAnimation,
    UseTemplateData = BaseData,
    UseTemplateInventory = Inventory,
    UseTemplateScript = Script,
    UseTemplateDefaultPKG = DefPackList,
    UseTemplateAttackData = AttackData,
    UseTemplateKeywords = Keywords,
    UseTemplateTemplate = ObjectTemplate
}
