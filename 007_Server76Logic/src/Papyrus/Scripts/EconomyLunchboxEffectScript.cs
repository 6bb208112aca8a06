/*
 * Runs when a lunchbox effect starts on an actor. It reads its own settings from the ESM script
 * properties, then handles every actor with a session that is in the owner's location and within
 * 500 units, the owner included. For each of those actors it keeps a list of expiry times with at
 * most four entries, sets a level actor value to the list's size, and applies an XP spell. It also
 * applies one randomly chosen party favor: a spell and a HUD message. XpMultiplier turns that list
 * into a bonus by counting the entries that have not yet expired. Edits to the list happen under
 * the actor's MtxPurchaseSync lock.
 */
using System.Numerics;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using System;

namespace Server76.Logic.Papyrus.Scripts
{
    public class EconomyLunchboxEffectScript : ScriptBase
    {
        public override void Init() { }

        // Each active lunchbox effect adds a 25% XP bonus, capped at 4 stacks.
        public static float XpMultiplier(IEnumerable<DateTime> expirations, DateTime now)
            => 1.0f + 0.25f * Math.Min(4, expirations.Count(t => t > now));

        /// <summary>
        /// Only the owner, the duration and the ESM properties drive the result. A zero
        /// effectDuration means the duration comes from a global record instead.
        /// </summary>
        public override void OnEffectStart(Actor owner, TesObject effectHost, Actor caster, float magnitude, uint effectDuration)
        {
            if (owner == null) return;

            // The script looks up its own entry by name. If ESMData is null or has no matching
            // entry, nothing happens.
            var scriptInfo = ESMData?.Scripts.FirstOrDefault(s => s.Scriptname == "Economy:LunchboxEffectScript");
            if (scriptInfo == null) return;
            // A missing property gives null or 0, and each later step treats that as "skip this
            // part".
            var partyFavors = scriptInfo.Properties.FirstOrDefault(p => p.Propertyname == "LunchboxPartyFavors")?.Data.ScriptArray;
            uint xpEffectId = scriptInfo.Properties.FirstOrDefault(p => p.Propertyname == "SCORE_Lunchbox_XP_Effect")?.Data.ObjectData.FormID ?? 0;
            uint levelAvId = scriptInfo.Properties.FirstOrDefault(p => p.Propertyname == "SCORE_Lunchbox_Level")?.Data.ObjectData.FormID ?? 0;

            // A nonzero effectDuration is used as seconds. Otherwise the GLOB record's float value
            // is used, or 3600 if the record or its value is missing.
            double durationSecs = effectDuration > 0
                ? effectDuration
                : (double)(worldStateService.DataService.Get<GLOB>(3805753u)?.Fltv ?? 3600f);
            var now = DateTime.UtcNow;

            // Append plus Distinct counts the owner once even when the owner is also a peer.
            // Actors without a session, in another location, or more than 500 units away are
            // skipped.
            foreach (var listener in worldStateService.ActorManager.GetPeerActors().Append(owner).Distinct()
                .Where(a => a.Session != null && a.LocationId == owner.LocationId
                            && Vector3.Distance(a.Position, owner.Position) <= 500f))
            {
                lock (listener.MtxPurchaseSync)
                {
                    // Expired entries are removed before the cap check, so only live stacks count
                    // toward the limit. With four live entries, the one that expires first is
                    // dropped, and adding the new one keeps the count at four.
                    listener.LunchboxExpirationsUtc.RemoveAll(t => t <= now);
                    if (listener.LunchboxExpirationsUtc.Count >= 4)
                        listener.LunchboxExpirationsUtc.Remove(listener.LunchboxExpirationsUtc.Min());
                    // Math.Max keeps the new entry at least one second ahead of now, even when the
                    // global duration is zero or negative.
                    listener.LunchboxExpirationsUtc.Add(now.AddSeconds(Math.Max(1, durationSecs)));
                }
                // Because the list has just been capped, the logged multiplier is at most 2.0. For
                // example, three live entries give 1 + 0.25 × 3 = 1.75.
                Logging.Write(LogLevel.Information, "Lunchbox effect started on player {0}; XP multiplier {1}", listener.Session.PlayerSession.Id, XpMultiplier(listener.LunchboxExpirationsUtc, now));
                if (levelAvId != 0)
                    listener.SetActorValue(levelAvId, listener.LunchboxExpirationsUtc.Count, false, 0f, 0f, 0f, (short)listener.LunchboxExpirationsUtc.Count);

                if (xpEffectId != 0)
                    worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(listener, xpEffectId, null, 1f);

                if (partyFavors != null && partyFavors.Count > 0)
                {
                    // Random.Shared.Next(Count) picks each favor with equal chance. Spell and
                    // message are looked up separately, so either can be absent without affecting
                    // the other.
                    var pick = partyFavors[System.Random.Shared.Next(partyFavors.Count)];
                    uint spellId = pick.Properties.FirstOrDefault(p => p.Propertyname == "PartyFavorSpell")?.Data.ObjectData.FormID ?? 0;
                    if (spellId != 0)
                        worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(listener, spellId, null, 1f);

                    uint msgId = pick.Properties.FirstOrDefault(p => p.Propertyname == "PartyFavorMessage")?.Data.ObjectData.FormID ?? 0;
                    if (msgId != 0)
                        worldStateService.ShowHUDMessage(listener.Session, msgId);
                }
            }
        }
        /// <summary>
        /// The Run overloads, Init and Dispose do nothing, so OnEffectStart is the only entry point
        /// with behavior.
        /// </summary>
        public override void Run(AccountSession session, TesObject tesObject) { }
        public override void Run(TesObject tesObject) { }
        public override void Run(Actor actor, TesObject tesObject) { }
        public override void Dispose() { }
        public EconomyLunchboxEffectScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
