/*
 * Plain record classes for game data read from ESM records, each row keyed by a uint FormID marked
 * PrimaryKey, with Index attributes on the fields used for lookups such as reference form, cell
 * grid, location, race and signature. Parent records carry their child rows as List properties
 * (destruction stages, weapon templates, leveled entries, scene lines) instead of pointing to them
 * by key. The only behaviour is in small helpers: position and cell getters on world references, a
 * fixed aggression-to-float mapping, weapon type checks and a shallow clone of NPC base data. Many
 * collections start as empty lists, but several are left null until assigned, so readers must
 * check them.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Common.Storage;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using System.Numerics;

namespace Server76.Logic.Common;

/// <summary>
/// This is the default data loaded on boot for worldspace references, LAND, CELL etc.
/// This means its used for EVERY worldspace but you do not have to construct it yourself
/// as its constructed statically on boot of the server.
/// </summary>
public class WorldSpaceModel
{
    /// <summary>
    /// Unique per placed reference; every other lookup on this type goes through the indexed fields
    /// below.
    /// </summary>
    [PrimaryKey]
    public uint FormID { get; set; }
    public uint layerId { get; set; }

    /// <summary>
    /// Indexed so every placed copy of one base form can be found without scanning all references.
    /// </summary>
    [Index]
    public uint referenceFormID { get; set; }
    /// <summary>
    /// cellGridX and cellGridY are indexed separately, so a lookup can filter on either axis;
    /// GetCell pairs them into one CellGrid.
    /// </summary>
    [Index]
    public int cellGridX { get; set; }
    [Index]
    public int cellGridY { get; set; }
    public uint resourceId { get; set; }
    public string displayName { get; set; }
    public string editorID { get; set; }
    public WorldSpaceSignature signature { get; set; }

    // Placement
    public float positionX { get; set; }
    public float positionY { get; set; }
    public float positionZ { get; set; }

    public float rotationX { get; set; }
    public float rotationY { get; set; }
    public float rotationZ { get; set; }
    public float Scale { get; set; }
    /// <summary>
    /// Indexed so references can be gathered by location.
    /// </summary>
    [Index]
    public uint locationId { get; set; }

    // Lock state
    public bool isLocked { get; set; }

    public uint XACTFlags { get; set; }

    /// <summary>
    /// Unique = false lets many references share one CellId; rows that never get a cell keep the
    /// default 0.
    /// </summary>
    [Index(Unique = false)]
    public uint CellId { get; set; } = 0;

    public ACTI_STAT_SCOL_TREEFlags STATFlags { get; set; } = 0;

    // Lock-related ESM fields
    public LockLevel LockLevel { get; set; } = 0; // None
    public uint LockKeyId { get; set; } = 0;      // LKEY
    /// <summary>
    /// Starts as an empty list, so a reference with no links built in code yields an empty
    /// collection rather than null.
    /// </summary>
    public List<LinkedReference> references { get; set; } = new List<LinkedReference>();

    /// <summary>
    /// Returns a pretty formatted string with all properties and their values.
    /// </summary>
    public override string ToString()
    {
        return ObjectToString.ToString(this, null, "", 0, false);
    }

    /// <summary>
    /// Utility method to get position as a Vector3.
    /// </summary>
    public Vector3 GetPosition() => new Vector3(positionX, positionY, positionZ);

    /// <summary>
    /// Utility method to get rotation as a Vector3.
    /// </summary>
    public Vector3 GetRotation() => new Vector3(rotationX, rotationY, rotationZ);

    /// <summary>
    /// Drops Z and keeps the horizontal plane only, e.g. a position of (100, 200, 50) gives (100,
    /// 200).
    /// </summary>
    public Vector2 GetPositionV2() => new Vector2(positionX, positionY);

    /// <summary>
    /// Builds a new CellGrid from the current cellGridX and cellGridY on every call, so later
    /// changes to those fields show up in the result.
    /// </summary>
    public CellGrid GetCell() => new CellGrid(cellGridX, cellGridY);
}

/// <summary>
/// One link held in a WorldSpaceModel's references list: a keyword value paired with the Reference
/// form id, under its own FormID key.
/// </summary>
public class LinkedReference
{
    [PrimaryKey]
    public uint FormID { get; set; }
    public uint keyword { get; set; }
    public uint Reference { get; set; }
}
/// <summary>
/// This will be the typical markers for a worldspace like the "Marker for this worldspace" when going into say the
/// dungeon baseline door from the regular one.
/// E.g. Flatwoods -> Cave House Interior Worldspace
/// </summary>
public class MapMarkersModel
{
    [PrimaryKey]
    public uint FormID { get; set; }
    /// <summary>
    /// Held as a nullable string, unlike the uint form ids used elsewhere in this file.
    /// </summary>
    public string? ReferenceForm { get; set; }
    public string? EditorID { get; set; }
    public float PositionX { get; set; }
    public float PositionY { get; set; }
    public float PositionZ { get; set; }
    public float RotationX { get; set; }
    public float RotationY { get; set; }
    public float RotationZ { get; set; }
}


public class CellLocationModel
{
    [PrimaryKey]
    public uint FormID { get; set; }
    public int CellGridX { get; set; } // wX
    public int CellGridY { get; set; } // wY
    public CellFlags Flags { get; set; } = CellFlags.None;
    public uint WaterTypeId { get; set; } = 0;
    public float WaterHeight { get; set; }
    /// <summary>
    /// Has no initializer, so it stays null until the loader assigns it; check before iterating.
    /// </summary>
    public List<uint> Regions { get; set; }
}

public class InteriorCellModel
{
    [PrimaryKey]
    public uint FormID { get; set; }
    public CellFlags Flags { get; set; } = CellFlags.None;
}

public class WorldSpaceDataModel
{
    [PrimaryKey]
    public uint FormID { get; internal set; }  // This would be the WorldSpace
    /// <summary>
    /// Collects the per-grid water heights of one worldspace as child rows.
    /// </summary>
    public List<WorldSpaceWaterHeightGrid> WaterHeightGrid { get; set; } = new();

}

public class WorldSpaceWaterHeightGrid
{
    [PrimaryKey]
    public uint FormID { get; set; }
    public int gridX { get; set; }
    public int gridY { get; set; }
    /// <summary>
    /// Kept next to the grid coordinates, so an entry can be matched by position or by its index.
    /// </summary>
    public uint index { get; set; }
    public float WaterHeight { get; set; }
}

public class CellXCRPModel
{
    [PrimaryKey]
    public uint FormID { get; set; }

    /// <summary>
    /// Starts empty, so a cell with no entries reads as an empty list.
    /// </summary>
    public List<uint> References { get; set; } = new();
}

public class ActorLinkedReferenceModel
{
    [PrimaryKey]
    public uint FormID { get; set; }

    public List<uint> LinkedRefFormIDs { get; set; } = new();
}

public class ConstructableIDModel
{
    [PrimaryKey]
    public uint FormID { get; set; }  // BNAM object ID
    /// <summary>
    /// index and cnamID are stored next to the key; nothing in this class ties them together
    /// further.
    /// </summary>
    public uint index { get; set; }
    public uint cnamID { get; set; }
}

public class ResourceIDModel
{
    [PrimaryKey]
    public uint FormID { get; set; }
    public uint index { get; set; }
    public uint resourceID { get; set; }
}

public class ObjectBoundaryModel
{
    [PrimaryKey]
    public uint FormID { get; set; }
    /// <summary>
    /// Reuses WorldSpaceSignature to record which kind of form the bounds belong to; X1..Z2 hold
    /// two points of the box.
    /// </summary>
    public WorldSpaceSignature  formType { get; set; }
    public float X1 { get; set; }
    public float Y1 { get; set; }
    public float Z1 { get; set; }
    public float X2 { get; set; }
    public float Y2 { get; set; }
    public float Z2 { get; set; }
}

public class oModModel
{
    [PrimaryKey]
    public uint FormID { get; set; }
    /// <summary>
    /// A ushort, narrower than the uint index fields elsewhere, so it holds at most 65535.
    /// </summary>
    public ushort index { get; set; }
    public List<oModProperty> properties { get; set; } = new();
}

public class oModProperty
{
    [PrimaryKey]
    public uint FormID { get; set; }
    public uint functionType { get; set; }

    /// <summary>
    /// Typed as a Papyrus ActorProperty enum rather than a raw uint, so only that enum's values can
    /// be assigned without a cast.
    /// </summary>
    public Papyrus.Enums.ActorProperty property { get; set; }

    public uint itemID { get; set; }
    public uint Quantity { get; set; }
}



public class DestructibleModel
{
    [PrimaryKey]
    public uint FormID { get; set; }
    public float Health { get; set; }

    /// <summary>
    /// Each stage carries its own Health alongside this object's Health, so a destructible record
    /// holds one health value plus one per stage.
    /// </summary>
    public List<DestructibleModelStage> Stages { get; set; } = new List<DestructibleModelStage>();

}

public class DestructibleModelStage
{
    [PrimaryKey]
    public uint FormID { get; set; }
    public float Health { get; set; }
    public bool CapDamage { get; set; }
    public bool Disable { get; set; }
    public bool IgnoreExternalDamage { get; set; }
    public float SelfDamagePerSec { get; set; }
    public uint Explosion { get; set; }
    public bool Destroy { get; set; }
}

public class ESMFormIDToSignature
{
    [PrimaryKey]
    public uint FormID { get; set; }
    /// <summary>
    /// Both Signature and Index are indexed, so forms can be listed by type as well as looked up by
    /// FormID.
    /// </summary>
    [Index]
    public WorldSpaceSignature Signature { get; set; }
    [Index]
    public ushort Index { get; set; }
}

public class LeveledItemListModel
{
    [PrimaryKey]
    public uint formID { get; set; }
    /// <summary>
    /// Nullable; a leveled list with no entries may keep it null rather than empty.
    /// </summary>
    public List<WS_LVLI>? LVLIData { get; set; }
    public uint Flags { get; set; } = 0;
    public uint MaxValue { get; set; } = 0;
    public uint MaxCount { get; set; } = 0;
}

public class WS_LVLI
{
    [PrimaryKey]
    public uint FormID { get; set; }
    public uint MaxValue { get; set; } = 0;
    public uint MaxCount { get; set; } = 0;
    public float ChanceNone { get; set; } = 0;
    public uint LVLO_ReferenceId { get; set; } = 0;
    public float LVOV_ChanceNone { get; set; } = 0;
    public uint LVIV_Quantity { get; set; } = 0;
    public uint LVLV_MinLevel { get; set; } = 0;
    public uint LVLO_BaseData_ReferenceId { get; set; } = 0;
    public uint BaseData_Level { get; set; } = 0;
    public uint BaseData_Count { get; set; } = 0;
    public float BaseData_ChanceNone { get; set; } = 0;
    public uint LVMG { get; set; } = 0;
    public uint LVMT { get; set; } = 0;
    public uint LVLG { get; set; } = 0;

    public uint LVSG { get; set; } = 0;

    /// <summary>
    /// Stored as its own column next to the entry fields rather than computed from any list.
    /// </summary>
    public uint TotalLVLIItems { get; set; } = 0;
}

/// <summary>
/// Relates to the LVLO Record on a leveled list.
/// </summary>
public class LeveledItemKeywordModel
{
    [PrimaryKey]
    public uint FormID { get; set; }
    /// <summary>
    /// Has no initializer, so it is null until assigned.
    /// </summary>
    public List<uint> Keywords { get; set; }

}

public class WeaponTemplateKeywordModel
{
    [PrimaryKey]
    public uint FormID { get; set; }
    public List<WeaponTemplateKeyword> Keywords { get; set; }
}

public class WeaponTemplateKeyword
{
    [PrimaryKey]
    public uint FormID { get; set; }
    public uint templateIndex { get; set; }
    /// <summary>
    /// null! lets the non-nullable string start as null without a warning; code must assign it
    /// before reading, or it gets null at run time.
    /// </summary>
    public string templateName { get; set; } = null!;
    public uint Keyword { get; set; }
}

public class WeaponTemplateModel
{
    [PrimaryKey]
    public uint FormID { get; set; }

    public List<WeaponTemplate> Templates { get; set; } = new List<WeaponTemplate>();
    
}

public class WeaponTemplate
{
    [PrimaryKey]
    public uint FormID { get; set; }
    public uint templateIndex { get; set; }
    public string templateName { get; set; } = null!;

    /// <summary>
    /// Plain uint ids; the mod property data for each lives in oModModel rows, not here.
    /// </summary>
    public List<uint> oMods { get; set; } = new();
}

public class PerkCardModel
{
    [PrimaryKey]
    public uint FormID { get; set; }
    public uint RankCost { get; set; }
    public uint MalePerkId { get; set; }
    public uint FemalePerkId { get; set; }
    /// <summary>
    /// Kept alongside the two perk ids as a stored count rather than derived from them.
    /// </summary>
    public uint TotalPerksOnCard { get; set; }
}

public class NPCBaseDataModel
{
    [PrimaryKey]
    public uint FormID { get; set; }
    /// <summary>
    /// RaceID and DefaultTemplateID are indexed so NPCs can be found by race or by template.
    /// </summary>
    [Index]
    public uint RaceID { get; set; }
    public uint DefaultOutfitID { get; set; }
    public uint DeathItemID { get; set; }
    [Index]
    public uint DefaultTemplateID { get; set; }

    public float BaseHealth { get; set; }
    public uint DialogueQuest { get; set; }
    /// <summary>
    /// Has no initializer, unlike Properties, Perks and Keywords below, so it can be null.
    /// </summary>
    public List<Faction> Factions { get; set; }
    public uint namingInstanceId { get; set; }
    public UseTemplateActors templateFlags { get; set; } = 0;
    public string FullName { get; set; }
    public string ShortName { get; set; }
    public uint resourceId { get; set; }
    public AIData AIData { get; set; }
    public uint CombatStyle { get; set; }
    public uint ClassID { get; set; }
    public uint DefaultPackageList { get; set; }
    public List<NPC_Property> Properties { get; set; } = new();
    public uint HealthCurveTable { get; set; }
    public uint XPCurveTable { get; set; }
    public List<uint> Perks { get; set; } = new();
    public List<uint> Keywords { get; set; } = new();
    /// <summary>
    /// The internal setter keeps assignment inside this assembly.
    /// </summary>
    public uint MeleeWeaponID { get; internal set; }
    public NPC_ACBS_Flags ACBS_Flags { get; set; }
    public string? EditorId { get; set; }

    /// <summary>
    /// MemberwiseClone copies only the top level: Factions, Properties, Perks, Keywords and AIData
    /// stay shared with the original, so changing them through the clone also changes the source
    /// object.
    /// </summary>
    public NPCBaseDataModel ShallowClone() => (NPCBaseDataModel)this.MemberwiseClone();
}

public class AIData
{
    public uint formID { get; set; }
    public AIDT_Aggression Aggression { get; set; }
    public AIDT_Confidence Confidence { get; set; }
    public uint EnergyLevel { get; set; }
    public AIDT_Morality Morality { get; set; }
    public AIDT_Mood Mood { get; set; }
    public AIDT_Assistance Assistance { get; set; }
    public AIDT_Aggro Aggro { get; set; }
    public bool NoSlowApproach { get; set; } = false;

    /// <summary>
    /// Maps the aggression enum to a fixed float: Unaggressive gives 0.5, Aggressive 0.75,
    /// VeryAggressive 1.0, and every other value falls through to 0.1.
    /// </summary>
    public float GetAggresionFloat()
    {
        switch (Aggression)
        {
            case AIDT_Aggression.Unaggressive:
                return .5f; 
            case AIDT_Aggression.Aggressive:
                return .75f;
            case AIDT_Aggression.VeryAggressive:
                return 1f; 
            default:
                return .1f;
        }
    }
}

public class AIDT_Aggro
{
    public bool AggroRadiusBehavior { get; set; } = false;
    /// <summary>
    /// All four counters default to 0 and AggroRadiusBehavior to false, so an NPC without this data
    /// reads as having none of it.
    /// </summary>
    public uint Unused { get; set; } = 0;
    public uint Warn { get; set; } = 0;
    public uint WarnAttack { get; set; } = 0;
    public uint Attack { get; set; } = 0;
}

public class NPC_Property
{
    public uint ActorValue { get; set; }
    public float Value { get; set; }
    public uint CurveTable { get; set; }
}

public class NPCDialogueData
{
    [PrimaryKey]
    public uint FormID { get; set; }
    [Index]
    public uint QuestID { get; set; }
    public uint Priority { get; set; }
    public uint TopicFlags { get; set; }
    public uint Category { get; set; }
    public uint SubType { get; set; }
    public string SubtypeName { get; set; }
}

public class NPCRaceToDialogRef
{
    [PrimaryKey]
    public uint FormID { get; set; }    // RaceId
    public uint QuestID { get; set; }


}

public class NPCObjectModificationModel
{
    [PrimaryKey]
    public uint FormID { get; set; }
    public List<NPCOMod> ObjectModifications { get; set; }
    public uint TotalItems { get; set; }
}

public class NPCOMod
{
    /// <summary>
    /// CombinationIndex and ItemIndex place this mod within the NPC's list; AttachPoint and OModID
    /// say what is attached there.
    /// </summary>
    public uint CombinationIndex { get; set; }
    public uint ItemIndex { get; set; }
    public uint OModID { get; set; }
    public uint AttachPoint { get; set; }
    /// <summary>
    /// Has no initializer, so it is null until assigned.
    /// </summary>
    public List<oModProperty> Properties { get; set; }
}
public class NPCDefaultOutfitModel
{
    [PrimaryKey]
    public uint FormID { get; set; }  // ID of the NPC
    /// <summary>
    /// Null until assigned; TotalItems is stored on its own rather than read from this list.
    /// </summary>
    public List<NPCOutfitItems> nPCOutfitItems { get; set; } // PNAM
    public uint TotalItems { get; set; }
}

public class NPCFactionModel
{
    [PrimaryKey]
    public uint FormID { get; set; }
    /// <summary>
    /// Nullable, so a faction with no relations may carry null instead of an empty list.
    /// </summary>
    public List<FactionRelation>? Relations { get; set; }
    public ushort CrimeMurder { get; set; }
    public ushort CrimeAssault { get; set; }
}

public class Faction
{
    [PrimaryKey]
    public uint FormID { get; set; }
    /// <summary>
    /// An sbyte, so rank values must fit in -128 to 127.
    /// </summary>
    public sbyte Rank { get; set; }
}

public class FactionRelation
{
    [PrimaryKey]
    public uint FormID { get; set; }
    public uint Modifier { get; set; }
    public GroupCombatReaction GroupCombatReaction { get; set; }
}

public class NPCOutfitItems
{
    public uint ItemID { get; set; } // Formid that will be the items.
}

public class WS_LVLN
{
    [PrimaryKey]
    public uint FormID { get; set; }
    /// <summary>
    /// Starts empty; TotalItems below is a separate stored count.
    /// </summary>
    public List<LeveledNPC> LeveledNPCs { get; set; } = new();
    public uint TotalItems { get; set; }


}

public class LeveledNPC
{
    public uint LVLO_Reference { get; set; }
    public uint LVLO_BaseReference { get; set; }
}

public class AmmoProjectileMapModel
{
    public uint FormID { get; set; }
    public uint ProjectileId { get; set; }
}

public class WeaponAmmoMapModel
{
    public uint FormID { get; set; }
    public uint AmmoId { get; set; }
    public float BaseDmg { get; set; }
    public float DamageFalloffStart { get; set; }
    public float DamageFalloffEnd { get; set; }
    public float SecondaryDmg { get; set; }
    public uint BashScaleCurve { get; set; }
    public uint DamageCurve { get; set; }
    public uint MinDurabilityCurve { get; set; }
    public uint MaxDurabilityCurve { get; set; }
    public WeaponTypes WeaponType { get; set; }
    public WeaponDataFlags Flags { get; set; }
    /// <summary>
    /// True whenever the NonPlayable bit is clear, whatever other flags are set.
    /// </summary>
    public bool IsPlayable => (Flags & WeaponDataFlags.NonPlayable) == 0;
    public bool IsProjectile { get; set; } = false;
    public uint ProjectileId { get; set; } = 0;
    public ProjectileExplSoundMapModel? ProjectileInfo { get; set; }
    public string? Name { get; set; }
    public ushort FireSoundIdx { get; set; }
    public ushort FireSoundDistantIdx { get; set; }
    public bool FireSoundLoops { get; set; } = false;
    public bool FireSoundDistantLoops { get; set; } = false;
    public ushort ReloadSoundIdx { get; set; }
    public uint AttackDelay { get; set; }
    public float AttackDuration { get; internal set; }
    public float AttackRange { get; internal set; }
    public uint Conditionlossscale { get; internal set; }
    /// <summary>
    /// Both multipliers default to 1, which leaves damage unchanged when the record supplies no
    /// value.
    /// </summary>
    public float OutOfRangeDamageMult { get; set; } = 1f;
    public uint CritEffect { get; set; }
    public List<WeaponDamageTypeInfo> DamageTypes { get; set; } = new List<WeaponDamageTypeInfo>();
    /// <summary>
    /// Keyed by damage type id; assigning through the indexer replaces any earlier value for that
    /// key.
    /// </summary>
    public Dictionary<uint, float> DamageTypeWeights { get; set; } = new();
    public Dictionary<uint, uint> DamageTypeConditionScales { get; set; } = new();
    public int ClipSize { get; set; }
    public uint NpcReloadDelayMs { get; set; }
    /// <summary>
    /// Defaults to one projectile per shot when the record does not say otherwise.
    /// </summary>
    public int ProjectilesPerShot { get; set; } = 1;
    public uint Objecteffect { get; set; }
    public float CritDamageMult { get; set; } = 1f;

    /// <summary>
    /// Eight weapon types count as ranged; Mine and any other type return false.
    /// </summary>
    public bool IsRangedWeapon()
    {
        return WeaponType switch
        {
            WeaponTypes.Bow or
            WeaponTypes.Rifle or
            WeaponTypes.Pistol or
            WeaponTypes.Thrown or
            WeaponTypes.Shotgun or
            WeaponTypes.Flamer or
            WeaponTypes.Launcher or
            WeaponTypes.MissileLauncher => true,
            _ => false
        };
    }

    public bool IsThrown()
    {
        // Thrown and Mine both count here, so a Thrown weapon is both ranged and thrown while a
        // Mine is thrown only.
        return WeaponType == WeaponTypes.Thrown || WeaponType == WeaponTypes.Mine;
    }
    public override string ToString()
    {
        // X2 prints FormID in uppercase hex padded to at least two digits, e.g. 5 gives "[05]" and
        // 0x1A2B gives "[1A2B]".
        return $"[{FormID:X2}] {Name} (Dps: {BaseDmg} / {SecondaryDmg})";
    }
}

public class WeaponDamageTypeInfo
{
    public uint DamageType { get; set; }
    public float Value { get; set; }
    public uint Curve { get; set; }
}

public class ProjectileExplSoundMapModel
{
    public uint FormID { get; set; }
    public uint ExplosionId { get; set; }
    public uint SoundId { get; set; }
    public ProjFlags Flags { get; set; }
    public ProjType Type { get; set; }
    public float Speed { get; set; }
    public float Range { get; set; }
    public float Gravity { get; set; }
    public float ImpactForce { get; set; }
    public float ExplosionRadius { get; set; }
    public float ExplosionInnerRadius { get; set; }
    public float ExplosionDamage { get; set; }
    public float BaseWeapDmgMult { get; set; }
    public uint ExplosionDamageCurve { get; set; }

    /// <summary>
    /// shot spread in radians and it affects where the bullet or projectile may land.
    /// Removed in FO76
    /// </summary>
    public float ConeSpread { get; set; }
    public float CollisionRadius { get; set; }
    public float Lifetime { get; set; }
    /// <summary>
    /// Both triggers default to 0 when no value is read.
    /// </summary>
    public float ExplosionTimerTrigger { get; set; } = 0.0f;
    public float ExplosionProximityTrigger { get; set; } = 0.0f; 
    public float RelaunchInterval { get; set; }
    public uint CollisionLayer { get; set; }
    public uint VATSProjectile { get; set; }

}
public class ContainerContentsModel
{
    [PrimaryKey]
    public uint FormID { get; set; }
    public List<WorldContainerItems> ContainerItems { get; set; }
    /// <summary>
    /// Stored as its own count next to the list rather than computed from it, and ContainerItems
    /// has no initializer, so it may be null.
    /// </summary>
    public uint TotalItemsInContainer { get; set; }
}

public class WorldContainerItems
{
    [PrimaryKey]
    public uint FormID { get; set; }
    public uint Quantity { get; set; }

}

public class HolotapeSceneModel
{
    [PrimaryKey]
    public uint FormID { get; set; }
    public uint SceneId { get; set; }

    /// <summary>
    /// Starts empty, so a holotape with no scene lines reads as an empty list.
    /// </summary>
    public List<SceneDialogueData> SceneDialogue { get; set; } = new List<SceneDialogueData>();
    
}


public class SceneDialogueData
{
    [PrimaryKey]
    public uint FormID { get; set; }
    public uint DialogueTopicId { get; set; }
    public uint ActionIndex { get; set; }
    /// <summary>
    /// StartPhase and EndPhase give the scene phase range for this dialogue line.
    /// </summary>
    public uint StartPhase { get; set; }
    public uint EndPhase { get; set; }

}
