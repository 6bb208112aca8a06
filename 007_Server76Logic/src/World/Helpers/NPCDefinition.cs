/*
 * Holds the data for one NPC placement: its IDs, position and rotation, cells, race, scale, linked
 * references, oMods, name, health, flags, alias packages, dialog entries and the owning quest
 * stage. It is a plain property bag with no behavior.
 */
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using System.Numerics;

namespace Server76.Logic.World.Helpers;

public class NPCDefinition
{
    public bool isUnique { get; set; }
    public string EditorID { get; set; }
    public uint achrID { get; set; }
    public uint npcID { get; set; }
    public uint resourceId { get; set; }
    public NPCs npc { get; set; }
    public uint markerID { get; set; }

    public Vector3 position { get; set; }
    public Vector3 rotation { get; set; }
    /// <summary>
    /// Unless assigned, this is the NPCs enum value whose number is zero.
    /// </summary>
    public NPCs templateNPC { get; set; } = 0;
    public uint spawnlocationCell { get; set; }
    public uint parentLocationCell { get; set; }
    public RaceList race { get; set; }
    /// <summary>
    /// Starts at 1.0 so an unassigned scale leaves the NPC at normal size.
    /// </summary>
    public float Scale { get; set; } = 1.0f;
    /// <summary>
    /// This and dialog start as empty collections, while oMods and AliasPackages stay null until
    /// assigned.
    /// </summary>
    public Dictionary<uint, uint> linkedRefs { get; set; } = new();
    public List<oMod> oMods { get; set; }
    public uint realCellID { get; set; }

    public string Name { get; set; }
    public bool RequireInteract { get; set; }
    public float health { get; set; }
    public uint uiFlags { get; set; }
    public List<uint> AliasPackages { get; set; }
    public List<ActorDialog> dialog { get; set; } = new();
    
    public uint OwningQuestFormId { get; set; }
    public ushort OwningQuestStage { get; set; }
}
