using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

// Applies a creature's own combat style to its AI when it spawns.
public sealed class CreatureCombatStyle : ScriptBase
{
    public override void OnObjectSpawn(TesObject tesObject)
    {
        // Only actors; the combat style comes from the 'CSTY' property.
        if (tesObject is not Actor actor)
            return;

        // An id of 0 means no CSTY property, so the AI keeps its existing combat settings.
        uint combatStyleId = GetObjectPropertyBySignature(WorldSpaceSignature.CSTY);

        if (combatStyleId != 0)
            actor.AI?.SetCombatProperties(worldStateService.DataService.GetCombatStyleData(combatStyleId));
    }

    public override void Dispose() { }

    public CreatureCombatStyle(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
