/*
 * Lets an activation switch a linked reference on for a limited time. Scan clears the object's
 * activation flag, enables its first linked reference, and sets a timer that disables the
 * reference again and frees the object for its next activation; both Run overloads lead here.
 */
using System;
using System.Collections.Concurrent;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// LC204_ScanEnableScript: an activation enables the linked reference for an authored time, then disables it again.
/// </summary>
public class LC204_ScanEnableScript : AuthoredTriggerScriptBase
{
    /// <summary>
    /// Static, so every instance shares it, and keyed by EntityId; an entry exists while that
    /// object's enable window is open.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, bool> active = new();

    public override TrapVolume ContactVolume => null;

    public override void Run(AccountSession session, TesObject tesObject) => Scan(tesObject);

    public override void Run(Actor actor, TesObject tesObject) => Scan(tesObject);

    private void Scan(TesObject tesObject)
    {
        if (tesObject is null || !tesObject.IsActivated)
            return;
        tesObject.IsActivated = false;
        // TryAdd fails while a window is still open, so a repeat activation only clears the flag.
        if (!active.TryAdd(tesObject.EntityId, true))
            return;
        uint target = ClientScriptCalls.LinkedRef(worldStateService, tesObject, 0);
        ClientScriptCalls.SetEnabled(worldStateService, tesObject, target, true);
        // The duration is ActiveTimeSeconds, 3 by default, with a floor of 0.5: a property of 0.2
        // gives a 0.5 second window.
        worldStateService.TimerService.CreateTimer(Math.Max(0.5f, GetFloatProperty("ActiveTimeSeconds", 3f)), _ =>
        {
            ClientScriptCalls.SetEnabled(worldStateService, tesObject, target, false);
            // Removing the entry only after the disable lets the next activation open a fresh
            // window.
            active.TryRemove(tesObject.EntityId, out var _);
        }, false, false, false, 0);
    }

    public override void Init() { }

    public override void Dispose() { }

    public LC204_ScanEnableScript(VMAD esmData, WorldStateService worldStateService)
    : base(esmData, worldStateService)
    {
    }
}
