/*
 * Trigger that sounds a klaxon when a player walks in. It enables the references linked through
 * two custom link keywords, sets the alarm object's synced state to on and broadcasts its open
 * animation, then reverses all of it when a timer fires. A static map keyed by trigger entity id,
 * shared by all instances, allows one alarm cycle per trigger at a time.
 */
using System;
using System.Collections.Concurrent;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class BloodEagleSpotterAlarmActivatorScript : AuthoredTriggerScriptBase {
    private const uint KlaxonOn = 1;
    private const uint KlaxonOff = 0;
    private static readonly ConcurrentDictionary<uint, bool> sounding = new();

    public override void OnTriggerEnter(Actor actor, TesObject tesObject) {
        // AI actors are ignored, and TryAdd fails while this trigger's alarm is still sounding.
        if (actor is null || actor.IsAI || tesObject is null || !sounding.TryAdd(tesObject.EntityId, true))
            return;
        SetAlarm(tesObject, true);
        float duration = GetFloatProperty("TurnOffAlarmTime", 30f);
        // Alarm duration defaults to 30 and is clamped to at least 1; removing the key after
        // shutoff lets the next entry start it again.
        worldStateService.TimerService.CreateTimer(Math.Max(1f, duration), delegate {
            SetAlarm(tesObject, false);
            sounding.TryRemove(tesObject.EntityId, out _);
        });
    }

    private void SetAlarm(TesObject trigger, bool on) {
        ClientScriptCalls.SetEnabled(worldStateService, trigger, ClientScriptCalls.LinkedRef(worldStateService, trigger, GetObjectProperty("LinkCustom01")), on);
        ClientScriptCalls.SetEnabled(worldStateService, trigger, ClientScriptCalls.LinkedRef(worldStateService, trigger, GetObjectProperty("LinkCustom03")), on);

        // Without a resolved LinkCustom04 reference, only the two linked enable changes happen.
        TesObject alarm = ClientScriptCalls.Resolve(worldStateService, trigger,
            ClientScriptCalls.LinkedRef(worldStateService, trigger, GetObjectProperty("LinkCustom04")));
        if (alarm is null)
            return;

        SetSyncedState(alarm, on ? KlaxonOn : KlaxonOff);
        ClientScriptCalls.Broadcast(worldStateService, alarm, "KlaxonScript", "OnSyncVariableNetworkChanged", 8000,
            new Tuple<byte, object>(2, on ? "SetOpenAnim" : "SetClosedAnim"));
    }

    public override void Init() { }
    public override void Dispose() { }

    public BloodEagleSpotterAlarmActivatorScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
