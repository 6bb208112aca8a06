/*
 * Shares food and drink with nearby teammates. When a session-bound team member consumes an ALCH
 * item tagged with the food or drink keyword property, a sized heal-hunger or heal-thirst spell is
 * applied to each other living teammate in the same location within a radius. GetSharedSpell picks
 * the spell from the strongest matching effect, and ResolveMagnitude turns each effect into a
 * number. A zero spell or a non-positive radius ends the handler.
 */
using System;
using System.Linq;
using System.Numerics;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.World;

namespace Server76.Logic.Papyrus.Scripts;

public class PerkPhilanthropistScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    private const uint HungerActorValue = 0x0001C5E6;
    private const uint ThirstActorValue = 0x0001C5E8;

    public override void OnConsumableUsed(Actor actor, TesObject? effectHost, uint consumableFormId)
    {
        if (actor?.IsSessionBound != true || actor.TeamId == 0 || actor.TeamId == uint.MaxValue)
            return;

        ALCH? consumable = worldStateService.DataService.Get<ALCH>(consumableFormId);
        if (consumable?.Effects?.Effects == null)
            return;

        uint spellFormId = GetSharedSpell(consumable);
        float radius = GetRadius();
        if (spellFormId == 0 || radius <= 0)
            return;

        foreach (var member in worldStateService.TeamManager[actor.TeamId]?.GetTeamMembers() ?? [])
        {
            if (member.EntityId == actor.EntityId)
                continue;

            Actor? peer = worldStateService.ActorManager.GetPeerActor(member.EntityId);
            if (peer == null || peer.IsDead || peer.LocationId != actor.LocationId || Vector3.Distance(peer.Position, actor.Position) > radius)
                continue;

            worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(peer, spellFormId, actor, 1f, 0);
        }
    }

    private uint GetSharedSpell(ALCH consumable)
    {
        bool food = consumable.Keywordslist?.Keywords?.Contains(GetObjectProperty("FoodKeyword")) ?? false;
        bool drink = consumable.Keywordslist?.Keywords?.Contains(GetObjectProperty("DrinkKeyword")) ?? false;
        if (!food && !drink)
            return 0;

        // Food wins when an item carries both keywords.
        uint value = food ? HungerActorValue : ThirstActorValue;
        float magnitude = 0f;
        // Only effects whose magic effect targets the chosen actor value count. The largest
        // absolute magnitude is kept, so negative entries also size the spell.
        foreach (var effect in consumable.Effects.Effects)
        {
            var mgef = worldStateService.DataService.Get<MGEF>(effect.Baseeffect);
            if (mgef?.Actorvalue == value)
                magnitude = Math.Max(magnitude, Math.Abs(ResolveMagnitude(effect)));
        }

        if (magnitude <= 0)
            return 0;
        // With the default thresholds of 20 and 10, magnitude 15 is Medium, so a food item
        // resolves the HealHungerMediumSpell property. A magnitude of exactly 20 also counts as
        // Medium.
        string size = magnitude > GetFloatProperty("PotionBetterValue", 20f) ? "Large"
            : magnitude > GetFloatProperty("PotionCheapValue", 10f) ? "Medium" : "Small";
        return GetObjectProperty((food ? "HealHunger" : "HealThirst") + size + "Spell");
    }

    /// <summary>
    /// A nonzero Magnitude is read as a GLOB form ID. It is replaced by that record's float value
    /// when the record exists and is otherwise used as the number itself. A zero Magnitude falls
    /// back to the effect data's magnitude.
    /// </summary>
    private float ResolveMagnitude(EFID.EffectStruct effect) =>
        effect.Magnitude != 0 ? worldStateService.DataService.Get<GLOB>(effect.Magnitude)?.Fltv ?? effect.Magnitude : effect.Effectdata?.Magnitude ?? 0;

    private float GetRadius()
    {
        uint globFormId = GetObjectProperty("Radius");
        return globFormId == 0 || worldStateService.DataService.Get<GLOB>(globFormId) == null
            ? 0f
            : worldStateService.GlobalValues.GetValue((Globals)worldStateService.DataService.GetGLOBIndex(globFormId));
    }

    public override void Dispose()
    {
    }
}
