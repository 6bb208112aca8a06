/*
 * Moves a player to a random location when the session form of Run is called. It reads the
 * BlackoutLocationList object array from the matching script entry in the attached data, picks one
 * element at random, and resolves it to a REFR record. It then schedules a timer that teleports
 * the session's active actor to that reference's position. Init and the other two Run overloads
 * only write a Pedantic log entry, on every call, and Dispose holds nothing.
 */
using System.Linq;
using System.Net.NetworkInformation;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class NukaShineBlackout : ScriptBase
{
    public override void Init()
    {
        Logging.Write(LogLevel.Pedantic, "Init called but method is not yet present.");
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        // With no attached script data, nothing is scheduled.
        var plugin = ESMData;
        if (plugin != null)
        {
            var script = plugin.Scripts;
            foreach (var v in script)
            {
                // Every matching script entry and property schedules its own timer, so duplicates
                // in the data produce several teleports.
                if (v.Scriptname == "NukaShineBlackout")
                    foreach (var p in v.Properties)
                    {
                        if (p.Propertyname == "BlackoutLocationList")
                        {
                            int count = p.Data.ObjectDataArray.Count();
                            var randomLocation = MersenneRandom.Random(0, count);

                            var data = p.Data.ObjectDataArray[randomLocation];
                            var getREFR = this.worldStateService.DataService.Get<REFR>(data.FormID);


                            // The REFR position and the session's active actor are both read when
                            // the timer fires, not when it is created.
                            worldStateService.TimerService.CreateTimer(10, id =>
                            {

                                worldStateService.Teleport(session.ActiveActor, getREFR.Position.ToVector3(), false);
                            });
                        }
                    }
            }
        }
    }

    /// <summary>
    /// Unlike the session overload, this overload and the actor overload only log, and they do so
    /// on every call.
    /// </summary>
    public override void Run(TesObject tesObject)
    {
        Logging.Write(LogLevel.Pedantic,
            "Attempted to call {0} for object {1} but method is yet present.",
            ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Logging.Write(LogLevel.Pedantic,
            "Attempted to call {0} for actor {1} but method is yet present.",
            ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
    }

    public override void Dispose()
    {
    }

    public NukaShineBlackout(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
