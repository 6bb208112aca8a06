/*
 * Adds nothing of its own; all behaviour comes from Default2StateActivator.
 */
namespace Server76.Logic.Papyrus.Scripts
{
    using global::Server76.Logic.ESM.SubSignatures;
    using global::Server76.Logic.Services.ServiceClasses;

    public class KlaxonScript(VMAD data, WorldStateService world) : Default2StateActivator(data, world)
    {
    }
}
