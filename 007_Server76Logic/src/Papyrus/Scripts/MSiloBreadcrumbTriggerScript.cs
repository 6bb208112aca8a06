/*
 * Reacts to an actor entering the trigger by finding MyQuestTargetValue among the trigger's script
 * properties and setting that integer as the actor's breadcrumb; the other hooks are empty.
 */
using Server76.Common;
using static Server76.Common.Extensions;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Default Papyrus trigger: when a player walks into this zone, push the authored
/// MyQuestTargetValue into the runtime breadcrumb.
/// </summary>
public class MSiloBreadcrumbTriggerScript : AuthoredTriggerScriptBase
{
    public override void Init() { }
    public override void Run(AccountSession session, TesObject tesObject) { }
    public override void Run(TesObject tesObject) { }
    public override void Run(Actor actor, TesObject tesObject) { }

    public override void OnTriggerEnter(Actor actor, TesObject trigger)
    {
        // The null-conditional chain and the empty fallback yield null instead of throwing when
        // there is no script data. Only the first match across all scripts is used.
        var property = ESMData?.Scripts?.SelectMany(s => s.Properties ?? [])
            .FirstOrDefault(p => p.Propertyname == "MyQuestTargetValue");
        // With no matching property nothing changes, and the ?. below skips the call when For
        // returns null.
        if (property != null)
            MSiloPersonal.For(worldStateService, actor)?.SetBreadcrumb(property.Data.Int32Data);
    }

    public override void Dispose() { }

    /// <summary>
    /// Both arguments are passed on to the base class.
    /// </summary>
    public MSiloBreadcrumbTriggerScript(
        VMAD esmData,
        WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}
