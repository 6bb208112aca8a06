/*
 * Yields the pickups an actor may go for: each must be active, and must lie within a fixed range
 * or match a detector card the actor holds. The file also declares elimination loot modes and a
 * timed circular zone test for living actors in Appalachia.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using Discord;
using Discord.WebSocket;
using Jint;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
namespace Server76.Logic.World.Babylon;
public partial class BabylonMatch
{
    internal IEnumerable<TesObject> BotPickups(Actor actor)
    {
        foreach (var (_, pickup) in State.Pickups)
        {
            if (pickup.Deleted || pickup.Disabled) continue;
            var type = pickup.ReferenceFormID;
            // An actor already holding a briefcase skips every other briefcase pickup.
            if (type == Briefcase && actor.Inventory.GetItemCount(Briefcase) > 0)
                continue;
            uint requiredCard = type == Briefcase ? BriefcaseDetector :
                BabylonConstants.magazines.Contains(type) ? MagazineDetector : BobbleheadDetector;
            // Squared distance avoids a square root; pickups within 1024 units need no card.
            bool cardFree = System.Numerics.Vector3.DistanceSquared(pickup.Position, actor.Position) <= 1024f * 1024f;
            if (!cardFree && actor.BabylonPerkCardsInventory?.Values.Any(card => card.PerkCardFormID == requiredCard) != true) continue;

            yield return pickup;
        }
    }
    internal enum EliminationLoot
    {
        Keep,
        Container,
        WorldBriefcase
    }
}
internal sealed record BabylonNukeZone(Vector2 Center, float Radius, double ExpiresAt)
{
    /// <summary>
    /// Only X and Y are compared, so height is ignored; the zone lapses once now reaches ExpiresAt.
    /// </summary>
    internal bool Contains(Actor actor, double now) => now < ExpiresAt && actor.LocationId == WorldStateService.Appalachia && !actor.Disabled && !actor.IsDead && !actor.IsInBabylonDead && Vector2.DistanceSquared(Center, new(actor.Position.X, actor.Position.Y)) <= Radius * Radius;
}
