/*
 * Checks its gates in order, and any one of them ends the call before an effect is applied: a
 * missing session or trigger object, an unset quest property (form ID 0), or an actor with no
 * instance of that quest. Once past them, the message is shown even when no spell property is set.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.World.Classes;
namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// QuestsE05_RadiationRadZone_TriggerScript — radiation zone trigger. Applies the IMODSpell to actors
/// under the E05_Radiation quest and shows the heavy rad-zone message.
/// </summary>
public class QuestsE05_RadiationRadZoneTriggerScript : AuthoredTriggerScriptBase
{
    public override void OnTriggerEnter(Actor actor, TesObject tesObject)
    {
        if (actor?.Session is null || tesObject is null) return;

        var quest = GetObjectProperty("E05_Radiation");
        // The quest form ID is converted to a QUST index before the actor's instance lookup.
        if (quest == 0 || actor.GetQuestInstance((Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests)worldStateService.DataService.GetQUSTIndex(quest)) is null)
            return;

        var imodspell = GetObjectProperty("IMODSpell");
        // A spell form ID of 0 means the property is unset, so no effect is added; the trigger's
        // EntityId fills both entity arguments.
        if (imodspell != 0) worldStateService.AddInstantEffect(actor, tesObject.EntityId, imodspell, tesObject.EntityId, Server76.Common.Common.CastingSource.Trigger, 0f, 0);

        ShowMessage(actor, "E05_Radiation_HeavyRadZoneMessage");
    }

    public override void Init() { }
    public override void Dispose() { }
    public QuestsE05_RadiationRadZoneTriggerScript(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
