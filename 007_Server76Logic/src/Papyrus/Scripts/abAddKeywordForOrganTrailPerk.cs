/*
 * When an actor dies, adds the keyword form from the OrganTrailKeyword property to that actor; a
 * property of 0 or a null actor does nothing.
 */
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class abAddKeywordForOrganTrailPerk : ScriptBase
{
    public override void OnActorDeath(Actor deadActor, TesObject effectHost)
    {
        uint keyword = GetObjectProperty("OrganTrailKeyword");
        if (deadActor == null || keyword == 0)
            return;
        // SetKeyword takes the id as text with eight hex digits, so 0x1F is passed as
        // "0x0000001F".
        deadActor.SetKeyword($"0x{keyword:X8}");
    }

    public override void Dispose()
    {
    }

    public abAddKeywordForOrganTrailPerk(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
