/*
 * Fires a Story Manager event when a session-bound actor enters the trigger, at most once per
 * cooldown window for each trigger. The keyword comes from QuestIDKeyword and the window from
 * ResetTimeSeconds. The end of each trigger's window sits in a static dictionary shared by all
 * instances and guarded by a lock.
 */
using System;
using System.Collections.Generic;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts;

public sealed class DefaultTriggerThrottledEventScript : ScriptBase
{
    private static readonly object cooldownLock = new();
    /// <summary>
    /// Maps a trigger id to the UTC time before which further entries are ignored.
    /// </summary>
    private static readonly Dictionary<uint, DateTime> cooldowns = new();

    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public DefaultTriggerThrottledEventScript(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService)
    {
    }

    public override void OnTriggerEnter(Actor actor, TesObject tesObject)
    {
        if (actor?.IsSessionBound != true || tesObject == null)
            return;

        uint eventKeyword = GetObjectProperty("QuestIDKeyword");
        if (eventKeyword == 0)
            return;

        float cooldownSeconds = Math.Max(0f, GetFloatProperty("ResetTimeSeconds"));
        // Objects that share an originalFormID share one cooldown. EntityId is used only when that
        // id is 0.
        uint triggerId = tesObject.originalFormID != 0 ? tesObject.originalFormID : tesObject.EntityId;
        DateTime now = DateTime.UtcNow;
        lock (cooldownLock)
        {
            if (cooldowns.TryGetValue(triggerId, out DateTime until) && until > now)
                return;
            // The window is stored before the event fires. With ResetTimeSeconds 30, an entry at
            // time t blocks re-entries until t+30 s. A negative value is clamped to 0, so any
            // later entry passes.
            cooldowns[triggerId] = now.AddSeconds(cooldownSeconds);
        }

        worldStateService.StoryManager.InvokeScriptEvent(new StoryManagerEventData
        {
            actor = actor,
            keywordID = eventKeyword,
            objectRefID1 = triggerId,
            locationId = actor.LocationId,
        }, eventKeyword);
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
    }

    public override void Run(TesObject tesObject)
    {
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
    }

    public override void Dispose()
    {
    }
}
