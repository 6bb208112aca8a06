/*
 * All three Run overloads find an acting actor and call Fire. Fire reads the EncounterType and
 * DaysUntilReset properties from the VMAD entries named retriggerscript, ignoring letter case. It
 * turns the day count into a real-time cooldown and skips the trigger while that cooldown is
 * running. Otherwise it records the fire time and raises a story-manager script event for the
 * trigger's parent cell, or for the actor's exterior cell.
 */
using System;
using System.Collections.Concurrent;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Papyrus Retriggerscript re-announces its encounter condition after a delay.
/// </summary>
public class Retriggerscript : ScriptBase
{
    /// <summary>
    /// The in-world clock runs at 20x real time.
    /// </summary>
    private const float GameTimescale = 20f;

    /// <summary>
    /// Last fire time per trigger EntityId, on the worldStateService.Timestamp scale. The
    /// dictionary is static, so cooldowns are shared by every instance and last for the life of the
    /// process.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, double> lastFired = new ConcurrentDictionary<uint, double>();

    public override void Init()
    {
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (session?.ActiveActor != null)
            Fire(session.ActiveActor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        if (tesObject?.InteractingActor != null)
            Fire(tesObject.InteractingActor, tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Fire(actor, tesObject);
    }

    private void Fire(Actor actor, TesObject tesObject)
    {
        if (actor == null || tesObject == null || ESMData?.Scripts == null)
            return;

        // These defaults apply when the properties are absent: no encounter type, and a reset of a
        // quarter day.
        uint encounterType = 0;
        float daysUntilReset = 0.25f;

        foreach (VMAD.ScriptStruct script in ESMData.Scripts)
        {
            if (!string.Equals(script.Scriptname, "retriggerscript", StringComparison.OrdinalIgnoreCase))
                continue;

            foreach (VMAD.VmadPropertyStruct property in script.Properties)
            {
                switch (property.Propertyname)
                {
                    case "EncounterType":
                        encounterType = property.Data?.ObjectData?.FormID ?? 0;
                        break;
                    case "DaysUntilReset":
                        if (property.Data != null)
                            daysUntilReset = property.Data.FloatData;
                        break;
                }
            }
        }

        // An encounter type of zero means no usable keyword was found, so nothing is recorded or
        // raised.
        if (encounterType == 0)
        {
            Logging.Write(LogLevel.Warning,
                $"RETrigger {tesObject.EntityId.ToHex()} has no EncounterType property; not firing.");
            return;
        }

        // Worked example: the default 0.25 days gives 0.25 × 24 × 3600 × 1000 / 20 = 1,080,000 ms,
        // that is 18 real minutes. A zero or negative day count disables the cooldown.
        double cooldownMs = daysUntilReset > 0
            ? daysUntilReset * 24.0 * 3600.0 * 1000.0 / GameTimescale
            : 0;

        if (cooldownMs > 0 && lastFired.TryGetValue(tesObject.EntityId, out double last))
        {
            if (worldStateService.Timestamp - last < cooldownMs)
            {
                Logging.Write(LogLevel.Debug,
                    $"RETrigger {tesObject.EntityId.ToHex()} in cooldown ({(cooldownMs - (worldStateService.Timestamp - last)) / 1000.0:0}s left); not firing.");
                return;
            }
        }

        // The time is stored before the event is raised, so the cooldown starts even if the event
        // leads to nothing.
        lastFired[tesObject.EntityId] = worldStateService.Timestamp;

        // The parent form ID of the trigger's raw reference is preferred. When it is zero, the
        // exterior cell is derived from the actor's location and cell coordinates.
        uint declaredCellId = (worldStateService.ESM?.GetRawForm(tesObject.EntityId) as ESM.Raw.TESObjectREFR)
                              ?.ParentObjectFormId ?? 0;
        uint locationId = declaredCellId != 0
            ? declaredCellId
            : worldStateService.DataService.GetExteriorCellId(actor.LocationId, actor.CurrentCell.X,
                actor.CurrentCell.Y);

        Logging.Write(LogLevel.Warning,
            $"RETrigger {tesObject.EntityId.ToHex()} fired by {actor.EntityId.ToHex()}: SCPT event keyword 0x{encounterType:X8} cell 0x{locationId:X8}");

        // The encounter type is used both as the event's keyword and as the second argument, which
        // selects the event.
        worldStateService.StoryManager.InvokeScriptEvent(new StoryManagerEventData
        {
            actor = actor,
            keywordID = encounterType,
            objectRefID1 = tesObject.EntityId,
            locationId = locationId
        }, encounterType);
    }

    public override void Dispose()
    {
        
    }

    public Retriggerscript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
