/*
 * A panel script that swaps one infected mainframe core for a mainframe core. On activation it
 * refuses while the state is Playing and needs the actor to hold an infected core. It then
 * consumes one core and switches to Playing. After the animation it grants the core and returns to
 * Waiting, so Playing locks out re-activation mid-animation.
 */
using System;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class V96_2_MainframeCoreReformatterScript : VaultRaidScriptBase
{
    private const uint MainframeCore = 0x004273afu;
    private const uint InfectedMainframeCore = 0x004273b0u;

    protected override string ScriptName => nameof(V96_2_MainframeCoreReformatterScript);
    /// <summary>
    /// Comes from the NetState_Waiting property, default 1. Negatives clamp to 0 before the uint
    /// cast, so -3 gives 0 rather than a wrapped value.
    /// </summary>
    private uint Waiting
    {
        get
        {
            return (uint)Math.Max(0, GetIntProperty("NetState_Waiting", 1));
        }
    }

    private uint Playing
    {
        get
        {
            return (uint)Math.Max(0, GetIntProperty("NetState_PlayingAnimation", 2));
        }
    }

    public override void OnObjectSpawn(TesObject? tesObject)
    {
        // A state is set only when none is stored, so an object that already has one, such as
        // Playing, keeps it on spawn.
        if (!(tesObject == null) && !GetState(tesObject).HasValue)
        {
            SetState(tesObject, Waiting, false);
        }
    }

    protected override void OnActivated(Actor? actor, TesObject? source)
    {
        if (GetState(source) == Playing)
        {
            return;
        }

        if (!HasItem(actor, InfectedMainframeCore))
        {
            ShowMessage(actor, GetObjectProperty("V96_2_MainframeCoreReformatterRequiresInfectedMainframeCoreMessage"));
            CallClient(actor, source, "MainframeCoreReformatterPanel_PlayFailureSound");
            return;
        }

        // The core is taken before the delay starts, so it is gone even though the reward arrives
        // only when the timer fires.
        worldStateService.Inventories.RemoveSome(actor!.EntityId, InfectedMainframeCore, 1u, true);
        SetState(source, Playing, true);
        CallClient(source, "MainframeCoreReformatterPanel_PlayClientReformatAnimation");
        var anim = GetStringProperty("ReformatAnim");
        // The delay is AnimSeconds for the ReformatAnim property, with Play03 used when that
        // property is empty or null, and 5.0 passed alongside.
        After(AnimSeconds(source, string.IsNullOrEmpty(anim) ? "Play03" : anim, 5.0), delegate
        {
            worldStateService.Inventories.AddItem(
                actor,
                MainframeCore,
                1,
                -2,
                false,
                ItemTransferReason.Papyrus,
                false,
                false,
                null,
                false,
                true,
                true,
                false,
                false,
                false);
            // Returning to Waiting is what lets the panel accept the next activation.
            SetState(source, Waiting, true);
        });
    }

    public V96_2_MainframeCoreReformatterScript(Server76.Logic.ESM.SubSignatures.VMAD esmData, Server76.Logic.Services.ServiceClasses.WorldStateService worldStateService)
        : base(esmData, worldStateService)
    {
    }
}
