namespace Server76.Launcher.Bridge;

public partial class CreationKitApi : IBridgeApi
{
    /// <summary>A MSWP substitution pair: replace one material with another.</summary>
    public sealed class MswpSubDto { public string? Original { get; set; } public string? Replacement { get; set; } }

    /// <summary>One TERM menu item: the item text, the response shown after it, its type, ItemID and
    /// sub-menu TERM form id (all resolved into the plugin's localized string tables / FormIDs on save).</summary>
    public sealed class TermMenuItemDto
    {
        public string? ItemText { get; set; }
        public string? ResponseText { get; set; }
        public int Type { get; set; }
        public int ItemId { get; set; }
        public string? Submenu { get; set; }
    }

    public sealed class ContItemDto { public string? Item { get; set; } public int Count { get; set; } }

    /// <summary>One leveled-list entry (LVLO).</summary>
    public sealed class LvlEntryDto { public string? Reference { get; set; } public int Level { get; set; } public int Count { get; set; } public int ChanceNone { get; set; } }

    public sealed class CobjComponentDto { public string? Component { get; set; } public int Count { get; set; } }

    public sealed class StoryQuestDto { public string? Quest { get; set; } public int Priority { get; set; } public long Flags { get; set; } }

    /// <summary>Create Content object-edit payload — the union of the per-type editable fields.
    /// <c>null</c> means "leave that field in place", so a caller can edit one field without restating every other.</summary>
    public sealed partial class ObjectEditDto
    {
        // SPEL
        public int? SpellTargetType { get; set; }
        public float? SpellCastDuration { get; set; }
        public float? SpellRange { get; set; }
        public string? SpellCastingPerk { get; set; }
        // MGEF
        public long? MgefFlags { get; set; }
        public string? MgefDescription { get; set; }
        // LIGH — light source
        public int? LightRadius { get; set; }
        public string? LightColor { get; set; }
        public float? LightFalloff { get; set; }
        public float? LightFov { get; set; }
        public long? LightFlags { get; set; }
        public int? LightValue { get; set; }
        public float? LightWeight { get; set; }
        // IDLE — idle animation
        public int? IdleFlags { get; set; }
        public float? IdleTimer { get; set; }
        public string? IdleKeyword { get; set; }
        public List<string>? IdleAnims { get; set; }
        // FURN — furniture
        public long? FurnFlags { get; set; }
        public string? FurnQuest { get; set; }
        public string? FurnTerminal { get; set; }
        public string? FurnWaterType { get; set; }
        public string? FurnActivateText { get; set; }
        // EXPL — explosion
        public float? ExplForce { get; set; }
        public float? ExplDamage { get; set; }
        public float? ExplInnerRadius { get; set; }
        public float? ExplOuterRadius { get; set; }
        public long? ExplFlags { get; set; }
        public int? ExplSoundLevel { get; set; }
        // HAZD — hazard
        public int? HazdLimit { get; set; }
        public float? HazdRadius { get; set; }
        public float? HazdLifetime { get; set; }
        public float? HazdTargetInterval { get; set; }
        public long? HazdFlags { get; set; }
        public string? HazdEffect { get; set; }
        public string? HazdSound { get; set; }
        public string? SoundDescriptor { get; set; }
        // MUSC — music type
        public long? MuscFlags { get; set; }
        public int? MuscPriority { get; set; }
        public float? MuscFade { get; set; }
        public List<string>? MuscTracks { get; set; }
        // LCRT — location reference type
        public string? LcrtColor { get; set; }
        // CSTY — combat style
        public float? CstyOffensive { get; set; }
        public float? CstyDefensive { get; set; }
        public float? CstyGroupOffensive { get; set; }
        public long? CstyFlags { get; set; }
        // PROJ — projectile
        public long? ProjFlags { get; set; }
        public int? ProjType { get; set; }
        public float? ProjGravity { get; set; }
        public float? ProjSpeed { get; set; }
        public float? ProjRange { get; set; }
        public string? ProjExplosion { get; set; }
        // SNDR — category, output model, sound files, notes
        public string? SndrCategory { get; set; }
        public string? SndrOutputModel { get; set; }
        public string? SndrSoundFiles { get; set; }
        public string? SndrNotes { get; set; }
        // LCTN — parent location, music type
        public string? LocParent { get; set; }
        public string? LocMusic { get; set; }
        // GMST — value and string
        public string? GmstValue { get; set; }
        public string? GmstString { get; set; }
        // HDPT — part type, texture set, color, valid races, extra parts
        public int? HdptType { get; set; }
        public string? HdptTextureSet { get; set; }
        public string? HdptColor { get; set; }
        public string? HdptValidRaces { get; set; }
        public string? HdptExtraParts { get; set; }
        // ACTI — flags, quest, interaction keyword, terminal, looping sound
        public long? ActiFlags { get; set; }
        public string? ActiQuest { get; set; }
        public string? ActiInteractionKeyword { get; set; }
        public string? ActiTerminal { get; set; }
        public string? ActiLoopSound { get; set; }
        // DOOR — flags, terminal, open/close/loop sounds
        public int? DoorFlags { get; set; }
        public string? DoorTerminal { get; set; }
        public string? DoorOpenSound { get; set; }
        public string? DoorCloseSound { get; set; }
        public string? DoorLoopSound { get; set; }
        // STAT
        public string? StatMaterial { get; set; }
        // TACT — talking activator
        public long? TactFlags { get; set; }
        public string? TactQuest { get; set; }
        public string? TactLoopSound { get; set; }
        public string? TactVoice { get; set; }
        // FLOR — flora flags, quest, ingredient, harvest sound
        public long? FlorFlags { get; set; }
        public string? FlorQuest { get; set; }
        public string? FlorIngredient { get; set; }
        public string? FlorHarvestSound { get; set; }
        // CMPO — scrap item, craft sound
        public string? CmpoScrapItem { get; set; }
        public string? CmpoCraftSound { get; set; }
        // TXST — texture-set paths
        public string? TxstDiffuse { get; set; }
        public string? TxstNormal { get; set; }
        public string? TxstGlow { get; set; }
        public string? TxstHeight { get; set; }
        public string? TxstSpecular { get; set; }
        public List<MswpSubDto>? MswpSubs { get; set; }
        public List<string>? Keywords { get; set; }
        public long? HeaderFlags { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
    }

    /// <summary>One typed condition row — mirrors a single CTDA.</summary>
    public sealed class ConditionDto
    {
        public int Type { get; set; }
        public int Function { get; set; }
        public float Comparison { get; set; }
        public string? Param1 { get; set; }
        public int RunOn { get; set; }
    }

    private sealed class ObtsView {
        public byte[]? Header;
        public List<uint> Keywords = new();
        public List<(uint formId, sbyte minLevel, byte noneIncluded, byte noneExcluded)> Includes = new();
        public byte[] PropertyTail = Array.Empty<byte>();
    }

    public sealed class FactionRelationDto
    {
        public string? Faction { get; set; }
        public int Modifier { get; set; }
        public int Reaction { get; set; }
    }

    public sealed class ResistanceDto
    {
        public string? Type { get; set; }
        public int Value { get; set; }
        public string? CurveTable { get; set; }
    }
}
