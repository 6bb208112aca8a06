/*
 * Turns magic effect events and kills by a player into keyword events for the story manager.
 * Effect start and kills send their keyword only while the actor has a session and has the
 * W05_MQ_003P_Muscle.PollyHead weapon equipped. Effect finish sends its keyword for any actor with
 * a session. Init, Dispose and the Run overloads do nothing.
 */
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Structs;

namespace Server76.Logic.Papyrus.Scripts;

public class W05_MQ_003P_PollyHeadEffectScript(VMAD data, WorldStateService world) : ScriptBase(data, world)
{
    public override void Init() { }
    public override void Dispose() { }

    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject target) { }
    public override void Run(World.Classes.TesObject target) { }
    public override void Run(Actor player, World.Classes.TesObject target) { }

    public override void OnEffectStart(Actor target, World.Classes.TesObject host, Actor caster, float magnitude, uint duration)
    {
        if (UsingPolly(target))
            Send(target, 0x0041A3FAu);
    }

    public override void OnEffectFinish(Actor target, World.Classes.TesObject host)
    {
        if (target?.Session != null)
            Send(target, 0x0041A3F9u); // effect over, always switch back
    }

    public override void OnActorKill(Actor killer, World.Classes.TesObject host, Actor victim)
    {
        if (UsingPolly(killer))
            Send(killer, 0x0041A3FBu);
    }

    /// <summary>
    /// Returns false for a null actor, an actor without a session, a missing inventory or no
    /// equipped weapon, so no event is sent in those cases.
    /// </summary>
    private static bool UsingPolly(Actor player) =>
        player?.Session != null && player.Inventory?.GetEquippedWeapon().Item2?.FormID == QuestsContainer.W05_MQ_003P_Muscle.PollyHead;

    /// <summary>
    /// Each event carries only the actor and the keyword.
    /// </summary>
    private void Send(Actor player, uint keyword) => worldStateService.StoryManager.InvokeScriptEvent(
        new() { actor = player, keywordID = keyword });
}
