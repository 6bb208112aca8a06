/*
 * Lets event code run a client-side script function on every marker reference near a point.
 * Broadcast filters the world's objects to live references of one base form within a radius. It
 * then passes each one to ClientScriptCalls.Broadcast under this script's name. Init and Dispose
 * do nothing.
 */
using System.Linq;
using System.Numerics;
using System.Security.AccessControl;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;
public class ENs02_BlastMarkerScript : ScriptBase
{
    public const uint BaseForm = 0x00118CDEu;
    public const string ArrayActive = "BroadcastArrayActiveAudio_Impl";
    public const string BombDrop = "BroadcastBombDropAudio_Impl";

    /// <summary>Calls the given function on every live marker of the base
    /// form within the radius of the event position.</summary>
    public static void Broadcast(WorldStateService world, Vector3 eventPosition, string function, float radius = 12000f)
    {
        // Skips nulls and deleted objects, and keeps an object lying exactly on the radius because
        // the test is <=. Matches are copied into a list before the first broadcast call runs.
        foreach (var marker in world.ObjectManager.AllObjects
                     .Where(o => o != null && !o.Deleted
                                 && o.ReferenceFormID == BaseForm
                                 && Vector3.Distance(o.Position, eventPosition) <= radius).ToList())
            ClientScriptCalls.Broadcast(world, marker, nameof(ENs02_BlastMarkerScript), function);
    }
    public override void Init() { }
    public override void Dispose() { }

    public ENs02_BlastMarkerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    { }
}
