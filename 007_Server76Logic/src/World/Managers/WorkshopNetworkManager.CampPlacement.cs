using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Numerics;

namespace Server76.Logic.World.Managers;

public partial class WorkshopNetworkManager
{
    /// Reads any actor value as a float, whatever its concrete type.
    private static float ReadActorValueFloat(Actor actor, uint formId)
    {
        return actor.GetActorValue(formId) switch
        {
            FloatActorValue f => f.Value,
            ShortActorValue s => s.Value,
            BoolActorValue b => b.Value ? 1f : 0f,
            _ => 0f
        };
    }

    /// The Caps a CAMP placement costs for `session`'s character, right now,
    /// or 0 if it is free. Pure — the charge itself lives in TryChargeCampPlacement.
    public int ComputeCampPlacementCost(AccountSession session)
    {
        var actor = session.ActiveActor;

        // While the FreeCampPlacement AV still holds a placement, placing costs
        // nothing and the curve isn't consulted.
        if (ReadActorValueFloat(actor, FreeCampPlacementAv) > 0) return 0;

        // The curve is interpolated at the character's level, clamped to the
        // curve's range.
        int level = Actor.NormalizePlayerLevel(session.PlayerSession?.Level ?? 1);

        float cost = DefaultMoveCampCost;
        var dfob = world.DataService.Get<DFOB>(MoveCampCostCurveDfob);
        var curve = dfob != null ? world.FetchCurveTable(dfob.Object) : null;
        if (curve?.curve is { Count: > 0 } pts)
        {
            float startLevel = pts[0].X;
            float endLevel = pts[^1].X;
            float clampedLevel = level < startLevel ? startLevel : (level > endLevel ? endLevel : level);
            cost = (float)curve.GetInterpolatedPointForLevel(clampedLevel);
        }

        // Apply functions of the matching perk entries:
        //   1 -> cost =  value
        //   2 -> cost += value
        //   3 -> cost *= value
        cost = ApplyCampMoveCostPerks(actor, cost);

        // Moving the camp again within the penalty window scales the cost.
        float penaltyDuration = world.DataService.GetGameSettingFloat("fMoveCampCostPenaltyDurationInSeconds", 600f);
        ulong lastMove = actor.GetComponent<PlayerCoreSnapshotComponent>()?.LastMoveCampTimestamp ?? 0;
        ulong now = (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (lastMove > 0 && now >= lastMove && now - lastMove <= penaltyDuration)
            cost *= world.DataService.GetGameSettingFloat("fMoveCampCostPenaltyMultiplier", 1f);

        return cost <= 0 ? 0 : (int)cost;
    }

    private float ApplyCampMoveCostPerks(Actor actor, float cost)
    {
        if (!actor.ActorPerkIndexes.Contains(world.DataService.GetPERKIndex(ScoutsLife09PerkFormID, world.WorldType))) return cost;

        var perk = world.DataService.Get<PERK>(ScoutsLife09PerkFormID);
        if (perk == null) return cost;

        foreach (var effect in perk.Perkeffects)
        {
            if (effect.HeaderType != 2 ||
                effect.Entrypoint != EntryPointModCampMoveCost ||
                effect.FunctionparametersType != 1 ||
                effect.PerkconditionsConditions.Count > 0)
                continue;
            switch (effect.EntrypointFunction)
            {
                case 1:  cost  = effect.FunctionparametersFloat; break;
                case 2:  cost += effect.FunctionparametersFloat; break;
                case 3:  cost *= effect.FunctionparametersFloat; break;
            }
        }
        return cost;
    }

    // The currency a CAMP placement is charged in, from Move_Camp_Cost_Currency_DO.
    // Falls back to caps.
    private uint CampCostCurrency
    {
        get
        {
            var dfob = world.DataService.Get<DFOB>(MoveCampCostCurrencyDfob);
            return dfob?.Object ?? VendingCapsCurrencyId;
        }
    }

    /// Charges (or, with a FreeCampPlacement allowance, spends) the CAMP
    /// placement, out of the character's inventory. False leaves the inventory
    /// untouched — the caller refuses the placement and says why — so a client
    /// can't place camps for free.
    private bool TryChargeCampPlacement(AccountSession session, out int cost)
    {
        var actor = session.ActiveActor;
        cost = ComputeCampPlacementCost(session);
        if (cost <= 0)
        {
            // FreeCampPlacements AV: spend one placement's worth of the allowance.
            float freeCount = ReadActorValueFloat(actor, FreeCampPlacementAv);
            if (freeCount > 0)
            {
                actor.SetActorValue(FreeCampPlacementAv, freeCount - 1, false, 0, 0, 0, (short)(freeCount - 1));
                Logging.Write(LogLevel.Information, $"Player {actor.EntityId.ToHex()} used a free C.A.M.P. placement ({freeCount - 1} left)");
            }
            return true;
        }

        uint currency = CampCostCurrency;
        uint balance = actor.Inventory.Currencies.TryGetValue(currency, out var held) ? held : 0;
        if (balance < (uint)cost)
        {
            Logging.Write(LogLevel.Information,
                $"Player {actor.EntityId.ToHex()} cannot afford a C.A.M.P. placement: cost {cost}, has {balance} of currency {currency.ToHex()}");
            return false;
        }
        if (currency != VendingCapsCurrencyId)
        {
            Logging.Write(LogLevel.Warning,
                $"MoveCampCostCurrency_DO resolves to {currency.ToHex()}, not caps — C.A.M.P. placement not charged");
            return true;
        }

        actor.Inventory.ModifyCaps(session, -cost);
        Logging.Write(LogLevel.Information, $"Player {actor.EntityId.ToHex()} charged {cost} caps for a C.A.M.P. placement ({balance - (uint)cost} remaining)");
        return true;
    }

    /// True when `position` falls inside another workshop's build perimeter —
    /// another player's C.A.M.P., or a public workshop at its own authored
    /// radius. The placing character's own camp is always allowed, and overlap
    /// only counts strictly within the radius.
    private bool CampPlacementOverlaps(Actor actor, Vector3 position)
    {
        var placement = new Vector2(position.X, position.Y);
        foreach (var (campId, camp) in Workshops)
        {
            if (campId == actor.CampId) continue;
            if (camp.ownerEntityID == actor.EntityId) continue;
            if (!(camp.PlayerCAMP || camp.PublicWorkShop)) continue;

            float radius = camp.PublicWorkShop && camp.workshopRadius > 0
                ? camp.workshopRadius
                : CampBuildRadius;
            var center = new Vector2(camp.workshopObjectCenter.X, camp.workshopObjectCenter.Y);
            if (Vector2.Distance(placement, center) < radius)
            {
                Logging.Write(LogLevel.Information,
                    $"Player {actor.EntityId.ToHex()} C.A.M.P. placement at {position} is inside {(camp.PublicWorkShop ? "public workshop" : "another player's camp")} ({campId.ToHex()}, radius {radius})");
                return true;
            }
        }
        return false;
    }

    private Vector3 CampPlacementPosition(Actor actor, float distance)
    {
        float heading = actor.Rotation.Z;
        float x = actor.Position.X + distance * MathF.Sin(heading);
        float y = actor.Position.Y + distance * MathF.Cos(heading);
        float z = world.WorldSim.FindHeight(new(x, y, actor.Position.Z), WorldStateService.Appalachia, false);
        return new Vector3(x, y, z);
    }

    public void RequestCamp(AccountSession session, RequestCreateCampOnServerMsg msg)
    {
        var actor = session.ActiveActor;
        // The camp goes ahead of the player by the distance the client sent;
        // a non-finite or negative distance counts as none, so the overlap
        // check always looks at the spot the camp is actually spawned at.
        float distance = float.IsFinite(msg.distance) && msg.distance > 0 ? msg.distance : 0f;
        var placement = CampPlacementPosition(actor, distance);
        if (CampPlacementOverlaps(actor, placement))
        {
            world.QueueService.Queue(session, MessageTransformer.New<CampCreationResultMsg>(item =>
            {
                item.IsQuickCamp = false;
                item.WorkshopCode = WorkshopPlacementErrors.OVERLAPPING_WORKSHOP;
            }));
            return;
        }

        if (!TryChargeCampPlacement(session, out int cost))
        {
            world.QueueService.Queue(session, MessageTransformer.New<CampCreationResultMsg>(item =>
            {
                item.IsQuickCamp = false;
                item.WorkshopCode = WorkshopPlacementErrors.INSUFFICIENT_FUNDS;
            }));
            return;
        }
        // The camp faces the player's yaw plus the turn the client sent;
        // a non-finite turn counts as none.
        float heading = float.IsFinite(msg.heading) ? msg.heading : 0f;
        float campHeading = PowerArmorManager.WrapAngle(actor.Rotation.Z + heading);
        Logging.Write(LogLevel.Information,
            $"Player {actor.EntityId.ToHex()} placing C.A.M.P. at {placement} for {cost}: player yaw {actor.Rotation.Z:F3}, turn {heading:F3} -> facing {campHeading:F3}");
        CreateCampOnServer(actor, campHeading, (uint)distance);
    }

    private void CreateCampOnServer(Actor actor, float heading, uint distance)
    {
        SpawnCamp(actor.Session, heading, distance, default);
        world.ChallengeManager?.RecordStat(actor, "C.A.M.P.s Set Up", 1u);
    }

    public void SpawnCampTest(AccountSession session)
    {
        uint resultHeading = 0;
        uint unk0C = 0;
        SpawnCamp(session, resultHeading, unk0C, default);
    }
}
