/*
 * Holds the identifiers and timing state of one effect and builds its TesObject in the spell pool
 * from the entity and effect IDs, with active-effect and script-object snapshot components.
 */
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Managers.Effects;

// A magic effect on an entity; EffectObject is its object in the spell pool.
public class ActiveEffects {
    public uint EntityID { get; private set; }
    public uint SpellID { get; private set; }
    public uint EffectID { get; private set; }
    public TesObject EffectObject { get; private set; }

    public uint StartTimestamp { get; private set; }
    /// <summary>
    /// These three are the only properties callers can change after construction; the IDs,
    /// StartTimestamp and EffectObject are fixed by the constructor.
    /// </summary>
    public uint LastApplied { get; set; }
    public int ApplyCount { get; set; }
    public bool AutoExpiryArmed { get; set; }

    public ActiveEffects(uint entityId, uint spellID, uint effectId, uint timeStamp) {
        EntityID = entityId;
        SpellID = spellID;
        EffectID = effectId;
        StartTimestamp = timeStamp;
        EffectObject = new TesObject(entityId, effectId, PoolTypes.SPELL, [ComponentType.ActiveEffectSnapshotComponent, ComponentType.ScriptObjectSnapshotComponent]);
    }
}
