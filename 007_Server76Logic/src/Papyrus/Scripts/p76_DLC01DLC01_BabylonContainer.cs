/*
 * Marks a container as open, both in its core snapshot component and in the client script state.
 * Whichever of the session Run, actor Run or container-opening event arrives first does this; the
 * object-only Run and Init do nothing.
 */
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class p76_DLC01DLC01_BabylonContainer : ScriptBase
{
    /// <summary>
    /// This is per instance: once it is true, Open returns at once, so the component update and the
    /// client state change happen at most once per script instance.
    /// </summary>
    private bool opened;

    internal const string ClientScript = "p76_DLC01:DLC01_BabylonContainer";

    public override void Init()
    {
    }

    public override void Run(AccountSession session, TesObject container) => Open(container);

    public override void Run(Actor actor, TesObject container) => Open(container);

    public override void Run(TesObject container)
    {
    }

    public override void OnContainerOpening(AccountSession session, TesObject container) => Open(container);

    private void Open(TesObject container)
    {
        if (container == null || opened)
            return;

        // Enables the component when it is missing, so the update below has a component to change.
        if (!container.HasComponent<TESObjectREFRCoreSnapshotComponent>())
            container.EnableComponent<TESObjectREFRCoreSnapshotComponent>();

        container.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(core => { core.Open = true; });

        SetClientScriptState(container.EntityId, "open", ClientScript);
        // Set last, so if an earlier step throws, the next call tries again.
        opened = true;
    }

    public override void Dispose()
    {
    }

    public p76_DLC01DLC01_BabylonContainer(VMAD esmData, WorldStateService worldStateService) : base(esmData,
        worldStateService)
    {
    }
}
