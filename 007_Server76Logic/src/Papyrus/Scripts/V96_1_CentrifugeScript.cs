using System.Collections.Concurrent;
using System.Linq;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Centrifuge script: when an actor activates the centrifuge with a blood sample in
/// their inventory, removes one sample, adds the genetic research data and plays the
/// use sound; without a sample only the failure sound is played.
/// </summary>
public class V96_1_CentrifugeScript : VaultRaidScriptBase
{
    const uint GeneticResearchData = 0x54476Eu;

    static readonly uint[] BloodSamples =
    {
        0x541BA2u, 0x5428C0u, 0x5428C1u, 0x5428C2u, 0x5428C3u,
        0x5428C4u, 0x5428C5u, 0x5428C6u, 0x5428C7u
    };

    /// <summary>
    /// Keyed by the centrifuge's entity id and shared by all instances. An entry blocks repeat use
    /// of that centrifuge until the delayed removal runs.
    /// </summary>
    static readonly ConcurrentDictionary<uint, byte> busy = new();

    public V96_1_CentrifugeScript(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
        : base(esmData, worldStateService)
    {
    }

    protected override string ScriptName => "V96_1_CentrifugeScript";

    protected override void OnActivated(Logic.World.Classes.Actor actor, Logic.World.Classes.TesObject source)
    {
        if (actor == null)
            return;
        // A second activation is dropped, not queued, while the earlier one is still pending.
        if (!busy.TryAdd(source.EntityId, byte.MinValue))
            return;
        After(2, () => busy.TryRemove(source.EntityId, out _));

        // Takes the first sample in list order that the actor holds. A result of 0 means none,
        // because 0 is FirstOrDefault's value for uint.
        var sample = BloodSamples.FirstOrDefault(item => HasItem(actor, item));
        if (sample == 0)
        {
            CallClient(actor, source, "ClientPlayCentrifugeUseSound", ClientScriptCalls.Bool(false));
            return;
        }

        // Exactly one sample is removed for each unit of research data given.
        worldStateService.Inventories.RemoveSome(actor.EntityId, sample, 1);
        worldStateService.Inventories.AddItem(actor, GeneticResearchData);
        CallClient(source, "ClientPlayCentrifugeUseSound", ClientScriptCalls.Bool(true));
    }
}
