namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// lc080_WhitespringBunkerGearDoorScript.psc — the Whitespring bunker cog vault door,
/// handled as a plain two-state activator.
/// </summary>
public class LC080_WhitespringBunkerGearDoorScript : Default2StateActivator
{
    /// <summary>
    /// There are no overrides: all behaviour comes from Default2StateActivator.
    /// </summary>
    public LC080_WhitespringBunkerGearDoorScript(Logic.ESM.SubSignatures.VMAD data, Services.ServiceClasses.WorldStateService world) : base(data, world)
    {
    }
}
