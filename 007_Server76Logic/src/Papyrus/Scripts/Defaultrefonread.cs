/*
 * When the session's active actor reads the book host, applies up to three property-driven effects
 * in order: grant one item, join a faction at rank 0, set an actor value. Each effect is skipped
 * when its property reads zero, and nothing happens without an active actor.
 */
using System;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class Defaultrefonread(VMAD? esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
    {
        public override void OnRead(AccountSession session, TesObject bookHost)
        {
            Actor? actor = session?.ActiveActor;
            if (actor is null)
                return;

            uint formToAdd = GetObjectProperty("FormToAdd");
            if (formToAdd != 0)
            {
                bool alreadyOwned = worldStateService.Inventories.ContainerHasItem(actor.EntityId, formToAdd);
                bool addOnlyIfMissing = GetBooleanProperty("AddOnlyIfNotAlreadyPossessed", false);
                // With AddOnlyIfNotAlreadyPossessed false, every read grants another copy even if
                // one is already held.
                if (!addOnlyIfMissing || !alreadyOwned)
                {
                    worldStateService.Inventories.AddItem(actor, formToAdd, 1, -2, GetBooleanProperty("AddSilently", false), transferReason: Data.Snapshots.Structs.ItemTransferReason.Discovered);
                    worldStateService.StoryTellers?.NotifyItemPickedUp(actor, 0u, formToAdd);
                }
            }

            uint faction = GetObjectProperty("FactionToAdd");
            // The faction list is created on first use, and a FormID already present is not added
            // again.
            if (faction != 0 && (actor.Factions is null || !actor.Factions.Any(value => value.FormID == faction)))
            {
                (actor.Factions ??= new()).Add(new Common.Faction { FormID = faction, Rank = 0 });
            }

            uint actorValue = GetObjectProperty("ActorValueToSet");
            if (actorValue != 0)
            {
                float value = GetFloatProperty("ActorValueToSetNewValue");
                // The float is truncated and clamped to short range for the last argument, so
                // 40000.7 becomes 32767; the flag argument is true only for nonzero values.
                actor.SetActorValue(actorValue, value, value != 0, 0, 0, 0, (short)Math.Clamp((int)value, short.MinValue, short.MaxValue));
            }
        }

        public override void Dispose()
        {
        }
    }
}
