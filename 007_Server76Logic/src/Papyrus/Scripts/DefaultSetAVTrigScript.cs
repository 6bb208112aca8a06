/*
 * Applies up to five configured actor-value settings to a chain of actors linked from a contact
 * trigger. OnTriggerEnter filters the entering actor and looks up the trigger's placed reference.
 * It then follows links under the linkKeyword keyword one actor at a time and sets every value
 * from ReadValues on each actor it finds. The per-instance fired flag, together with onlyOnce,
 * blocks later firings. A once-only trigger is also made unactivatable and disabled after its
 * first pass.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.ESM.Signatures;
using System;
using System.Collections.Generic;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// DefaultSetAVTrigScript — reads AV01..AV05 (Object AVs) and AV01_Value..AV05_Value
/// (Float AVs) on contact-trigger enter, with an `onlyOnce` knob.
///
/// Follows the trigger's `linkKeyword` chain and sets the values on each linked actor.
/// </summary>
public class DefaultSetAVTrigScript : ScriptBase
{
    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    /// <summary>
    /// Set once a pass has found a link and at least one value, even if no actor was reached; it is
    /// per instance, so it only blocks repeats on this script object.
    /// </summary>
    private bool fired;

    public DefaultSetAVTrigScript(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService) {}

    public override void OnTriggerEnter(Actor actor, TesObject trigger)
    {
        if (actor == null || trigger == null) return;

        bool onlyPlayer = GetBooleanProperty("onlyPlayer", true);
        // onlyPlayer defaults to true, so an unset property limits the trigger to session-bound
        // actors.
        if (onlyPlayer && !actor.IsSessionBound) return;

        bool onlyOnce = GetBooleanProperty("onlyOnce", true);
        if (fired && onlyOnce) return;

        // The original form id, when nonzero, is the REFR lookup key; otherwise the runtime
        // EntityId is used.
        uint trapBaseId = trigger.originalFormID != 0 ? trigger.originalFormID : trigger.EntityId;
        REFR trapRef = worldStateService.DataService.Get<REFR>(trapBaseId);
        uint keywordId = GetObjectProperty("linkKeyword");
        // With no links, no entry under the keyword, or a link of 0, the method returns without
        // setting fired.
        if (trapRef?.Linkedreferences == null || !trapRef.Linkedreferences.TryGetValue(keywordId, out uint linkedId) || linkedId == 0)
            return;

        List<(uint AvId, float Value)> values = ReadValues();
        if (values.Count == 0) return;
        // Default 25, clamped to 1..100, so a property of 500 walks at most 100 links and 0 still
        // walks one.
        int maxLinks = Math.Clamp(GetIntProperty("maxLinks", 25), 1, 100);
        // visited ends cycles: in a chain A -> B -> A, the second Add(A) returns false and the
        // loop stops.
        HashSet<uint> visited = [];
        for (int step = 0; linkedId != 0 && step < maxLinks && visited.Add(linkedId); step++)
        {
            // The walk stops at the first link that is not an Actor in the trigger's location.
            if (worldStateService.ObjectManager.GetByOriginalFormId(linkedId, trigger.LocationId) is not Actor linkedActor)
                break;
            foreach ((uint avId, float value) in values)
                linkedActor.SetActorValue(avId, value, value != 0f, 0f, 0f, 0f, (short)Math.Clamp((int)value, short.MinValue, short.MaxValue));
            linkedActor.AI?.ReevaluatePackages(linkedActor.SpawnPackages);
            REFR linkedReference = worldStateService.DataService.Get<REFR>(linkedId);
            // TryGetValue overwrites linkedId with the next link from this actor's own REFR; a 0
            // result ends the loop through its condition.
            if (linkedReference?.Linkedreferences == null || !linkedReference.Linkedreferences.TryGetValue(keywordId, out linkedId))
                break;
        }

        fired = true;
        if (onlyOnce)
        {
            trigger.CanActivate = false;
            uint placementId = trigger.originalFormID != 0 ? trigger.originalFormID : trigger.EntityId;
            // Location ids at or above 0xFC000000 go through the instanced-reference path; all
            // others are disabled as world references.
            if (trigger.LocationId >= 0xFC000000u)
                worldStateService.CellManager.TrySetInstancedReferenceEnabled(trigger.LocationId, placementId, false);
            else
                worldStateService.CellManager.SetWorldReferenceEnabled(placementId, false);
        }
        Logging.Write(LogLevel.Warning,
            "DefaultSetAVTrigScript: trigger {0} updated linked actors for {1}.",
            TypeHelpers.ToHex(trapBaseId),
            TypeHelpers.ToHex(actor.EntityId));
    }

    /// <summary>
    /// Checks slots AV01..AV05 in order and skips any slot whose actor-value form is 0, so AV01 and
    /// AV03 set with AV02 at 0 yields two pairs.
    /// </summary>
    private List<(uint AvId, float Value)> ReadValues()
    {
        List<(uint, float)> result = new();
        for (int i = 1; i <= 5; i++)
        {
            uint avId = GetObjectProperty($"AV0{i}");
            if (avId == 0) continue;
            float value = GetFloatProperty($"AV0{i}_Value");
            result.Add((avId, value));
        }
        return result;
    }

    public override void Dispose() {}
}
