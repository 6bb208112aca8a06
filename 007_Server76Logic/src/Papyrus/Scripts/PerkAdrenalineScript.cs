/*
 * On each kill of a different actor by a session-bound killer, raises the killer's NumKillsAV
 * actor value by one, up to 6, and reapplies AdrenalineBuffSpell to the killer. Nothing happens if
 * either property resolves to 0.
 */
using System;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;
public class PerkAdrenalineScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    private const float MaximumKills = 6f;
    public override void OnActorKill(Actor killer, TesObject effectHost, Actor victim)
    {
        // A null victim, or the killer killing itself, does not count.
        if (killer?.IsSessionBound != true || victim == null || ReferenceEquals(victim, killer))
            return;

        uint killsValue = GetObjectProperty("NumKillsAV");
        uint buffSpell = GetObjectProperty("AdrenalineBuffSpell");
        if (killsValue == 0 || buffSpell == 0)
            return;

        killer.TryGetDisplayValue(killsValue, out float kills);
        // For example, a current value of 2 becomes 3, while a value of 6 stays at 6.
        float newValue = MathF.Min(MaximumKills, kills + 1f);
        killer.SetActorValue(killsValue, newValue, newValue != 0f, 0f, 0f, 0f, (short)newValue);
        worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(killer, buffSpell, killer);
    }

    public override void Dispose() { }
}
