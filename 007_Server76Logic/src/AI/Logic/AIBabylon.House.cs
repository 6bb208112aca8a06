/*
 * Lets a bot pick a flat, dry, unblocked site inside the storm circle, plan a timber house on it
 * and build it one piece at a time, then furnish it and hold it. DecideCamp is the entry point: it
 * either keeps the current house (moving to Build or Garrison) or searches for a new site with
 * FindHouseSite, which tests candidates with TryFitSite and plans the winner with PlanHouse. While
 * in Build, SyncBuildMovement walks the bot to the porch and TickBuild places the camp, then every
 * planned piece, then calls FinishHouse. The state shared between calls lives in house,
 * pieceTimer, nextSiteSearch, campPlacements, houseUnusableUntil, garrisonSpot and garrisonGlance.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.WorldSpaceSim;
using Server76.Logic.WorldSpaceSim.Space;
using System.Numerics;

namespace Server76.Logic.AI.Logic
{
    /// <summary>
    /// Camp building: a bot may lay out a small walled house with a door and a roof inside the coming storm circle,
    /// furnish it with workshop kits and hold it. Only Appalachia has house plans.
    /// </summary>
    public partial class AIBabylon
    {
        /// <summary>
        /// Rolled once per bot and cached in builderRoll, so the answer stays fixed for the bot's
        /// lifetime; a tuber skill always yields false, otherwise it is true with probability
        /// BuilderChance.
        /// </summary>
        internal bool IsCampBuilder
        {
            get
            {
                builderRoll ??= !Skill.IsTuber && MersenneRandom.Random(0f, 1f) < BuilderChance;
                return builderRoll.Value;
            }
        }

        /// <summary>
        /// Match clock in seconds, used for every cooldown in this file (nextSiteSearch,
        /// houseUnusableUntil).
        /// </summary>
        float MatchSeconds => (float)match.State.elapsedtime.TotalSeconds;

        /// <summary>
        /// Pieces come out in the order TickBuild places them: all foundations, then front and back
        /// walls, then side walls, the door, and the roofs last. A 2x2 plan has 4 + 4 + 4 + 1 + 4 =
        /// 17 pieces, and a 3x2 plan has 6 + 6 + 4 + 1 + 6 = 23.
        /// </summary>
        internal static List<HousePiece> PlanHouse(BotHouse house)
        {
            var pieces = new List<HousePiece>();
            int width = house.Width, depth = house.Depth;
            // Cells are 256 units wide and centred on the house origin: width 3 gives offsets
            // -256, 0 and 256, and width 2 gives -128 and 128.
            float CellX(int i) => (i - (width - 1) * 0.5f) * 256f;
            float CellY(int i) => (i - (depth - 1) * 0.5f) * 256f;

            float halfW = house.HalfW, halfD = house.HalfD, yaw = house.Yaw;

            for (int x = 0; x < width; x++)
                for (int y = 0; y < depth; y++)
                    pieces.Add(new HousePiece(HousePieceKind.Foundation, FoundationWood,
                        house.Local(CellX(x), CellY(y), 0f), WrapYaw(yaw)));

            // The front cell at DoorX gets a doorway, every other edge cell a shack wall.
            for (int x = 0; x < width; x++)
            {
                // Matches the DoorX values chosen in FindHouseSite: 0 hits the middle cell of a
                // 3-wide house, and ±128 hits one of the two cells of a 2-wide house.
                bool gap = MathF.Abs(CellX(x) - house.DoorX) < 1f;
                pieces.Add(new HousePiece(gap ? HousePieceKind.Doorway : HousePieceKind.Wall, gap ? ShackDoorway : ShackWall,
                    house.Local(CellX(x), halfD, 0f), WrapYaw(yaw)));
                // Back walls are turned half a turn so they face outward like the front row.
                pieces.Add(new HousePiece(HousePieceKind.Wall, ShackWall,
                    house.Local(CellX(x), -halfD, 0f), WrapYaw(yaw + MathF.PI)));
            }
            for (int y = 0; y < depth; y++)
            {
                // Side walls are turned a quarter turn either way from the house yaw.
                pieces.Add(new HousePiece(HousePieceKind.Wall, ShackWall,
                    house.Local(halfW, CellY(y), 0f), WrapYaw(yaw + MathF.PI * 0.5f)));
                pieces.Add(new HousePiece(HousePieceKind.Wall, ShackWall,
                    house.Local(-halfW, CellY(y), 0f), WrapYaw(yaw - MathF.PI * 0.5f)));
            }

            // The door sits 4 units in front of the doorway line at the same DoorX.
            pieces.Add(new HousePiece(HousePieceKind.Door, WoodDoor,
                house.Local(house.DoorX, halfD + 4f, 0f), WrapYaw(yaw)));

            // Roof tiles repeat the foundation grid 256 units up, one storey above the floor.
            for (int x = 0; x < width; x++)
                for (int y = 0; y < depth; y++)
                    pieces.Add(new HousePiece(HousePieceKind.Roof, FlatRoof,
                        house.Local(CellX(x), CellY(y), 256f), WrapYaw(yaw)));

            return pieces;
        }

        /// <summary>
        /// Once the next storm position is known, the fixed circle table is used for it; CircleID
        /// is clamped so that a negative or overlarge id reads the first or last entry.
        /// </summary>
        Server76.Logic.World.Babylon.StormCircle BuildCircle()
        {
            BabylonState state = match.State;
            if (!state.StormNextPosSet)
                return state.GetCircle();

            return BabylonConstants.stormCircles[Math.Clamp(state.CircleID, 0, BabylonConstants.stormCircles.Count - 1)];
        }

        /// <summary>
        /// All four footprint corners must pass IsSafelyInside; the centre alone is not enough.
        /// </summary>
        bool HouseInside(Server76.Logic.World.Babylon.StormCircle circle, BotHouse h)
        {
            return IsSafelyInside(circle, h.Local(-h.HalfW, -h.HalfD, 0f))
                && IsSafelyInside(circle, h.Local(h.HalfW, -h.HalfD, 0f))
                && IsSafelyInside(circle, h.Local(-h.HalfW, h.HalfD, 0f))
                && IsSafelyInside(circle, h.Local(h.HalfW, h.HalfD, 0f));
        }

        /// <summary>
        /// False until the house is marked built, whatever the bot's position.
        /// </summary>
        bool InsideOwnHouse => house != null && house.Built && house.Contains(node.Actor.Position);

        /// <summary>
        /// At least half the walls still standing counts as intact.
        /// </summary>
        bool HouseIntact()
        {
            // A house that is gone from the workshop's camp list, or a bot with CampId 0, counts
            // as wrecked as well.
            if (house == null || !house.Built)
                return false;

            var actor = node.Actor;
            var workshops = actor.worldState.WorkshopNetManager;
            if (workshops == null || actor.CampId == 0 || !workshops.Workshops.ContainsKey(actor.CampId))
                return false;

            // A wall counts as standing when its piece still exists, is not deleted, and is either
            // not destructible or not destroyed.
            int standing = house.Walls.Count(id =>
            {
                TesObject piece = workshops.GetPiece(id);
                if (piece == null || piece.Deleted)
                    return false;

                var destruct = piece.GetComponent<DestructibleObjectSnapshotComponent>();
                return destruct == null || !destruct.RefrDestroyed;
            });

            // For example, with 8 recorded walls, 4 standing passes (8 >= 8) and 3 fails; an empty
            // wall list passes.
            return standing * 2 >= house.Walls.Count;
        }

        /// <summary>
        /// Returns the camp state a builder should be in, or null when the house has nothing to offer right now.
        /// </summary>
        AIState? DecideCamp(Vector3 position)
        {
            // Building is only considered by rolled builders after the round has started and while
            // a workshop manager exists.
            if (!IsCampBuilder || !match.State.roundstarted || node.Actor.worldState.WorkshopNetManager == null)
                return null;

            // A bot with a target, or without a ranged weapon and spare ammo, leaves the house
            // alone this tick.
            if (target != null || !gear.HasRangedWeapon || !gear.HasAmmoReserve)
                return null;

            var circle = BuildCircle();

            if (house != null)
            {
                // A house outside the coming circle is dropped for good, not just skipped.
                if (!HouseInside(circle, house))
                {
                    Logging.Write(LogLevel.Info, "NW bot {0}: leaving its house at {1} (outside the coming circle)", node.Actor.Name, house.Center);
                    house = null;
                    return null;
                }

                if (!house.Complete)
                {
                    // Time still needed is the pieces not yet placed times the piece interval plus
                    // 5 seconds; with LearnedStormLead added, it must fit before the storm for the
                    // trip to the porch.
                    float left = (house.Pieces.Count - house.NextPiece) * PieceIntervalSeconds + 5f;
                    return HasTimeForExcursion(match.State, position, house.Porch, TravelSpeed, left + LearnedStormLead)
                        ? AIState.Build : null;
                }

                if (!HouseIntact())
                {
                    Logging.Write(LogLevel.Info, "NW bot {0}: its house at {1} was wrecked", node.Actor.Name, house.Center);
                    house = null;
                    return null;
                }

                // Garrisoning waits out a houseUnusableUntil set by a failed route, and asks for
                // 20 seconds plus LearnedStormLead of storm margin.
                if (MatchSeconds >= houseUnusableUntil && HasTimeForExcursion(match.State, position, house.Post, TravelSpeed,
                    20f + LearnedStormLead))
                    return AIState.Garrison;

                return null;
            }

            // At most three camps per bot (counted when TickBuild places a camp), and searches run
            // at most every 8 seconds.
            if (campPlacements >= 3 || MatchSeconds < nextSiteSearch)
                return null;

            // The cooldown is set before searching, so a search that finds nothing also waits 8
            // seconds.
            nextSiteSearch = MatchSeconds + 8f;
            BotHouse site = FindHouseSite(position, circle);
            if (site == null)
                return null;

            // The build budget is the piece count times the interval plus 10 seconds, and the trip
            // check adds another 30 seconds of margin on top.
            float buildTime = site.Pieces.Count * PieceIntervalSeconds + 10f;
            if (!HasTimeForExcursion(match.State, position, site.Porch, TravelSpeed,
                buildTime + 30f + LearnedStormLead))
                return null;

            house = site;
            // Zero lets TickBuild act on its first tick at the stand.
            pieceTimer = 0f;

            Logging.Write(LogLevel.Info, "NW bot {0}: planning a {1}x{2} house at {3} (yaw {4:F2}, {5} pieces)",
                node.Actor.Name, site.Width, site.Depth, site.Center, site.Yaw, site.Pieces.Count);
            return AIState.Build;
        }

        BotHouse FindHouseSite(Vector3 position, Server76.Logic.World.Babylon.StormCircle circle)
        {
            var actor = node.Actor;
            WorldSim sim = actor.worldState.WorldSim;
            uint loc = actor.LocationId;

            // Only Appalachia has house plans.
            if (loc != WorldStateService.Appalachia || !sim.IsCellReady(loc, position))
                return null;

            BotHouse best = null;
            float bestScore = float.MaxValue;

            // The bot's own position is always a candidate, followed by up to 10 random points
            // within 1400 units; a zero vector from RandomPositionAround counts as a failed pick.
            var centres = new List<Vector3> { position };
            for (int i = 0; i < 10; i++)
            {
                Vector3 p = sim.RandomPositionAround(position, loc, 1400f);
                if (p != Vector3.Zero)
                    centres.Add(p);
            }

            // One random base yaw is drawn per search, and each centre tries it in four
            // quarter-turn steps.
            float baseYaw = MersenneRandom.Random(0f, MathF.Tau);
            foreach (Vector3 centre in centres)
            {
                // Centres outside the circle, or where the bot has learned of hazards or fights,
                // are skipped before any fitting.
                if (!IsSafelyInside(circle, centre) || LearnedDanger(centre, "hazard") || LearnedDanger(centre, "combat"))
                    continue;

                for (int i = 0; i < 4; i++)
                {
                    // Depth is always 2, and width is 3 with a 30% chance, otherwise 2.
                    int width = MersenneRandom.Random(0f, 1f) < 0.30f ? 3 : 2;
                    var h = new BotHouse
                    {
                        Width = width,
                        Depth = 2,
                        Yaw = WrapYaw(baseYaw + i * MathF.PI * 0.5f),
                        Center = centre
                    };

                    // Odd widths sit the doorway in the middle, even widths put it left or right of centre.
                    h.DoorX = width % 2 == 1 ? 0f
                        : (MersenneRandom.Random(0, 2) == 0 ? -128f : 128f);

                    // TryFitSite also moves Center to the settled floor height and fills PorchZ
                    // and CampSpot on h.
                    if (!TryFitSite(h, circle, out float relief))
                        continue;

                    // Lower is better. For example, relief 20, a centre 800 units from the bot and
                    // 1000 from the circle centre gives 20 + 40 + 20 = 80.
                    float score = relief
                        + Vector2.Distance(position.ToVector2(), centre.ToVector2()) * 0.05f
                        + Vector2.Distance(centre.ToVector2(), circle.Center) * 0.02f;

                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = h;
                    }
                }
            }

            // Planning runs only for the winner, after its Center height is settled, so every
            // piece takes that floor height.
            if (best != null)
                best.Pieces = PlanHouse(best);

            return best;
        }

        /// <summary>
        /// Settles the footprint at one height and probes the pad, the porch step and the camp spot, so that slopes,
        /// water and blocked ground are rejected.
        /// </summary>
        bool TryFitSite(BotHouse h, Server76.Logic.World.Babylon.StormCircle circle, out float relief)
        {
            // Relief stays 0 whenever the site is rejected before the height survey finishes.
            relief = 0f;

            var actor = node.Actor;
            WorldSim sim = actor.worldState.WorldSim;
            uint loc = actor.LocationId;

            if (!HouseInside(circle, h))
                return false;

            float lo = float.MaxValue, hi = float.MinValue;
            // Ground is sampled every 120 units on a grid inset about 16 units from the footprint
            // edges; an unloaded cell, no ground or water at any sample rejects the site.
            for (float local = -h.HalfW + 16f; local <= h.HalfW - 15f; local += 120f)
            {
                for (float localY = -h.HalfD + 16f; localY <= h.HalfD - 15f; localY += 120f)
                {
                    Vector3 probe = h.Local(local, localY);
                    if (!sim.IsCellReady(loc, probe))
                        return false;

                    // Ground is searched from 512 units above the probe.
                    float ground = sim.FindHeight(probe + Vector3.UnitZ * 512f, loc);
                    if (!float.IsFinite(ground) || HasWater(probe with { Z = ground }))
                        return false;

                    lo = MathF.Min(lo, ground);
                    hi = MathF.Max(hi, ground);
                }
            }

            // Relief is the spread between the highest and lowest samples.
            relief = hi - lo;
            if (relief > MaxSiteRelief)
                return false;

            // The floor goes 6 units above the highest sample, so lower ground ends up under the
            // foundations rather than above them.
            h.Center = h.Center with { Z = hi + 6f };

            // The porch step lies 160 units out from the front wall at the door's x.
            Vector3 step = h.Local(h.DoorX, h.HalfD + 160f);
            h.PorchZ = sim.FindHeight(step + Vector3.UnitZ * (h.Center.Z - step.Z + 256f), loc);
            // The floor may stand at most MaxDoorStep above the porch and at most 48 units below
            // it, and the porch must be dry and on the navmesh within 128 units.
            if (!float.IsFinite(h.PorchZ) || h.Center.Z - h.PorchZ > MaxDoorStep || h.PorchZ - h.Center.Z > 48f
                || HasWater(step with { Z = h.PorchZ }) || !sim.IsOnNavmesh(step with { Z = h.PorchZ }, loc, 128f))
                return false;

            // The camp spot lies 160 units behind the back wall and must be within 160 units of
            // floor height, dry and accepted for a bot camp by the workshop manager.
            Vector3 spot = h.Local(0f, -h.HalfD - 160f);
            float spotZ = sim.FindHeight(spot + Vector3.UnitZ * (h.Center.Z - spot.Z + 256f), loc);
            if (!float.IsFinite(spotZ) || MathF.Abs(spotZ - h.Center.Z) > 160f || HasWater(spot with { Z = spotZ }))
                return false;

            h.CampSpot = spot with { Z = spotZ };
            if (actor.worldState.WorkshopNetManager?.CanPlaceBotCampAt(actor, h.CampSpot) != true)
                return false;

            // Nothing may block the edges or the diagonals of the pad, at knee height or halfway up a wall.
            var corners = new[]
            {
                h.Local(-h.HalfW - 24f, -h.HalfD - 24f),
                h.Local(h.HalfW + 24f, -h.HalfD - 24f),
                h.Local(h.HalfW + 24f, h.HalfD + 24f),
                h.Local(-h.HalfW - 24f, h.HalfD + 24f)
            };

            // Each height tests the four edges and both diagonals of a square 24 units outside the
            // pad.
            foreach (float up in new[] { 48f, 200f })
            {
                for (int i = 0; i < 4; i++)
                {
                    if (sim.Space.MovementBlocked(loc, corners[i] with { Z = h.Center.Z + up }, corners[(i + 1) % 4] with { Z = h.Center.Z + up }))
                        return false;
                }

                if (sim.Space.MovementBlocked(loc, corners[0] with { Z = h.Center.Z + up }, corners[2] with { Z = h.Center.Z + up })
                    || sim.Space.MovementBlocked(loc, corners[1] with { Z = h.Center.Z + up }, corners[3] with { Z = h.Center.Z + up }))
                    return false;
            }

            // At least 352 units of clear space must be above the floor, measured with a search
            // range of 1024.
            if (sim.CeilingDistance(h.Center, loc, 1024f) < 352f)
                return false;

            return true;
        }

        /// <summary>
        /// Both pool water and placed water surfaces count. Water is present when its surface is
        /// above ground minus 8: with ground at Z 100, a surface at 95 counts, because 95 &gt; 92.
        /// </summary>
        bool HasWater(Vector3 ground)
        {
            var services = node.Actor.worldState;

            if (services.WaterManager != null && services.WaterManager.TryGetSwimHeight(CellSpaceHelper.ToCell(ground), out float pool) && pool > ground.Z - 8f)
                return true;

            return services.ObjectManager != null && services.ObjectManager.TryGetPlacedWaterSurface(node.Actor.LocationId, ground, out float placed) && placed > ground.Z - 8f;
        }

        /// <summary>
        /// The build stand is 64 units along the house's Forward from the porch; without a house it
        /// is the bot's own position.
        /// </summary>
        Vector3 BuildStand => house == null ? node.Actor.Position : house.Porch + house.Forward * 64f;

        void SyncBuildMovement()
        {
            if (house == null)
            {
                node.Walker.StopWalking();
                return;
            }

            Vector3 stand = BuildStand;
            // Walking only starts when the stand is further off horizontally than MaxSiteRelief; a
            // failed route drops the site through AbandonHouseSite.
            if (Vector2.Distance(node.Actor.Position.ToVector2(), stand.ToVector2()) > MaxSiteRelief)
                MoveOnGround(stand, resolved =>
                {
                    if (!resolved)
                        AbandonHouseSite("no route to the site");
                });
            else
                node.Walker.StopWalking();
        }

        void AbandonHouseSite(string reason)
        {
            if (house == null)
                return;

            Logging.Write(LogLevel.Info, "NW bot {0}: abandoning house site at {1} ({2}, {3}/{4} pieces)",
                node.Actor.Name, house.Center, reason, house.NextPiece, house.Pieces.Count);

            house = null;
            // After giving up, new site searches wait 15 seconds.
            nextSiteSearch = MatchSeconds + 15f;

            // A bot in another state keeps that state, and only the house is dropped.
            if (state == AIState.Build)
            {
                state = AIState.Idle;
                thinkTimer = 0f;
            }
        }

        void TickBuild(float dt)
        {
            BotHouse h = house;
            if (h == null)
            {
                state = AIState.Idle;
                thinkTimer = 0f;
                return;
            }

            var actor = node.Actor;
            float standDistance = Vector2.Distance(actor.Position.ToVector2(), BuildStand.ToVector2());
            // Nothing happens until the bot is within 160 units of the stand horizontally.
            if (standDistance > 160f)
                return;

            node.Walker.StopWalking();

            pieceTimer -= dt;
            if (pieceTimer > 0f)
                return;

            // The tier scales the wait between pieces. With a 2 second interval, a novice waits 3
            // seconds, an average bot 2.3, a skilled bot 2 times EyeFraction, and any other tier
            // 1.5.
            float tierScale = Skill.Tier switch
            {
                BotSkillTier.Novice => 1.5f,
                BotSkillTier.Average => 1.15f,
                BotSkillTier.Skilled => EyeFraction,
                _ => 0.75f
            };
            pieceTimer = PieceIntervalSeconds * tierScale;

            var workshops = actor.worldState.WorkshopNetManager;

            // The camp goes down before any piece and counts toward the limit of three placements;
            // if the workshop refuses it, the site is given up.
            if (!h.CampPlaced)
            {
                actor.SetRotation(actor.Position.LookAt(h.CampSpot) with { Y = 0f }, true);
                if (!workshops.PlaceBotCamp(actor, h.CampSpot, h.Yaw))
                {
                    AbandonHouseSite("camp placement refused");
                    return;
                }

                h.CampPlaced = true;
                campPlacements++;
                return;
            }

            if (h.Complete)
            {
                state = AIState.Idle;
                thinkTimer = 0f;
                return;
            }

            // NextPiece indexes the planned list, so pieces go down in PlanHouse order.
            HousePiece piece = h.Pieces[h.NextPiece];

            // No piece goes down on a footprint someone is standing in: wait, and give up if it stays occupied.
            if (piece.Kind <= HousePieceKind.Roof
                && (h.Contains(actor.Position, 48f)
                    || actor.worldState.ActorManager.GetPeerActors().Any(a => a != actor && !a.IsDead && a.LocationId == actor.LocationId && h.Contains(a.Position, 48f))))
            {
                // Each blocked tick adds the wait just set. For example, at 3 seconds per wait,
                // the fourth blocked tick reaches 12 and gives up the site.
                h.BlockedTime += pieceTimer;
                if (h.BlockedTime > 10f)
                    AbandonHouseSite("footprint occupied");

                return;
            }

            actor.SetRotation(actor.Position.LookAt(piece.Position) with { Y = 0f }, true);

            // The index moves on before placing, so a piece that fails is logged and skipped
            // rather than retried.
            h.NextPiece++;

            TesObject placed = workshops.PlaceBotPiece(actor, piece.BaseForm, piece.Position, piece.Yaw);
            if (placed == null)
            {
                Logging.Write(LogLevel.Info, "NW bot {0}: {1} {2} failed to place at {3}", actor.Name, piece.Kind, piece.BaseForm.ToHex(), piece.Position);
                return;
            }

            // Only walls and doorways are recorded in Walls, and these are the pieces HouseIntact
            // counts.
            if (piece.Kind == HousePieceKind.Wall || piece.Kind == HousePieceKind.Doorway)
                h.Walls.Add(placed.EntityId);

            if (piece.Kind == HousePieceKind.Door)
                h.DoorId = placed.EntityId;

            if (h.Complete)
                FinishHouse(h);
        }

        void FinishHouse(BotHouse h)
        {
            var actor = node.Actor;
            var workshops = actor.worldState.WorkshopNetManager;
            WorldSim sim = actor.worldState.WorldSim;

            // Only turret and decoy kits are placed. Turrets go 96 units diagonally out from the
            // two front corners, so at most two are placed, and each decoy goes 140 units to the
            // door's side and 280 units in front of the wall.
            List<uint> kits = workshops.BotKitProducts(actor);
            var turretSpots = new Queue<Vector3>(new[] { h.Local(-h.HalfW - 96f, h.HalfD + 96f), h.Local(h.HalfW + 96f, h.HalfD + 96f) });

            int kitsPlaced = 0;
            foreach (uint product in kits)
            {
                Vector3 spot;
                if (product == TurretKitProduct && turretSpots.Count > 0)
                    spot = turretSpots.Dequeue();
                else if (product == DecoyKitProduct)
                    spot = h.Local(h.DoorX + 140f, h.HalfD + 160f + 120f);
                else
                    continue;

                // Ground is searched from 256 units above the floor, and a kit spot with no ground
                // or with water is skipped.
                spot.Z = sim.FindHeight(new Vector3(spot.X, spot.Y, h.Center.Z + 256f), actor.LocationId);
                if (!float.IsFinite(spot.Z) || HasWater(spot))
                    continue;

                if (workshops.PlaceBotKit(actor, product, spot, h.Yaw))
                    kitsPlaced++;
            }

            Logging.Write(LogLevel.Info, "NW bot {0}: finished its house at {1} ({2} walls, door {3}, {4} kits)",
                actor.Name, h.Center, h.Walls.Count, h.DoorId.ToHex(), kitsPlaced);

            state = AIState.Idle;
            thinkTimer = 0f;
        }

        Vector3 GarrisonSpot()
        {
            BotHouse h = house;

            // Under fire from an unseen shooter, take the nearest corner out of the shooter's sight; otherwise hold the post.
            if (UnderFire && target == null)
            {
                WorldSim sim = node.Actor.worldState.WorldSim;
                uint loc = node.Actor.LocationId;

                // Corners are kept when there is no line of sight from incomingPosition, and the
                // nearest of them is chosen.
                List<Vector3> sheltered = h.Corners
                    .Where(corner => !sim.LineOfSight(incomingPosition, loc, corner))
                    .OrderBy(corner => Vector3.DistanceSquared(corner, node.Actor.Position))
                    .ToList();

                if (sheltered.Count > 0)
                    return sheltered[0];
            }

            return h.Post;
        }

        void SyncGarrisonMovement()
        {
            if (house == null)
            {
                node.Walker.StopWalking();
                return;
            }

            Vector3 spot = GarrisonSpot();
            // Stored for TickGarrison, which does nothing until this has been set.
            garrisonSpot = spot;

            if (Vector2.Distance(node.Actor.Position.ToVector2(), spot.ToVector2()) > 40f)
                MoveOnGround(spot, resolved =>
                {
                    if (!resolved)
                    {
                        Logging.Write(LogLevel.Info, "NW bot {0}: cannot get into its house at {1}", node.Actor.Name, house?.Center);
                        // A failed route blocks garrisoning for 30 seconds through
                        // houseUnusableUntil, which DecideCamp and WantsHouseCover both check.
                        houseUnusableUntil = MatchSeconds + 30f;
                    }
                });
            else
                node.Walker.StopWalking();
        }

        void TickGarrison(float dt)
        {
            if (house == null || garrisonSpot is not Vector3 spot)
            {
                state = AIState.Idle;
                thinkTimer = 0f;
                return;
            }

            var actor = node.Actor;
            // The bot holds only once it is within 64 units of the spot and inside the house.
            if (Vector2.Distance(actor.Position.ToVector2(), spot.ToVector2()) > 64f || !house.Contains(actor.Position))
                return;

            node.Walker.StopWalking();

            actor.SetSneaking(true);

            // Face the porch; after a still spell the view sways around it for a while before settling again.
            garrisonGlance -= dt;
            // While garrisonGlance is positive, the view stays still; below zero, the heading
            // swings by up to 0.5 by 0.5·sin(0.8·t), for example about -0.5 at t = -2. Past -8, a
            // new still spell of 3 to 7 seconds is drawn.
            float sway = garrisonGlance > 0f ? 0f : MathF.Sin(garrisonGlance * 0.8f) * 0.5f;
            if (garrisonGlance < -8f)
                garrisonGlance = MersenneRandom.Random(3f, 7f);

            Vector3 yaw = actor.Position.LookAt(house.Porch) with { Y = 0f };
            actor.SetRotation(yaw with { Z = yaw.Z + sway }, true);
        }

        /// <summary>
        /// Routes a move that crosses the house walls through the door, taking the threshold and the porch step
        /// in the right order.
        /// </summary>
        Vector3 RouteThroughDoor(Vector3 destination)
        {
            BotHouse h = house;
            // Before any wall is placed, there is nothing to route around.
            if (h == null || h.Walls.Count == 0)
                return destination;

            Vector3 position = node.Actor.Position;
            bool insideNow = h.Contains(position);
            // The destination is tested with a margin of -8, unlike the bot's own position.
            bool destinationInside = h.Contains(destination, -8f);
            if (insideNow == destinationInside)
                return destination;

            float here = Vector2.Distance(position.ToVector2(), h.Threshold.ToVector2());
            float outside = Vector2.Distance(position.ToVector2(), h.Porch.ToVector2());

            // Going out, the bot heads for the threshold while it is further than MaxDoorStep from
            // it and the threshold is nearer than the porch, and otherwise for the porch.
            if (insideNow)
                return here > MaxDoorStep && outside > here ? h.Threshold : h.Porch;

            // Coming in mirrors this: the porch comes first while it is more than MaxDoorStep away
            // and nearer than the threshold, and the threshold after that.
            return outside > MaxDoorStep && here > outside ? h.Porch : h.Threshold;
        }

        /// <summary>
        /// True when the bot stands in its own house with the opponent within its weapon's reach.
        /// </summary>
        bool HoldsHouseAgainst(Actor opponent, WeaponAmmoMapModel weapon) =>
            InsideOwnHouse && opponent != null && weapon != null && Vector3.Distance(node.Actor.Position, opponent.Position) <= WeaponReach(weapon);

        /// <summary>
        /// Whether a builder with a finished, intact house inside the coming circle should fall back to it.
        /// </summary>
        bool WantsHouseCover(Vector3 position)
        {
            // The storm check uses TravelCircle, not BuildCircle, and the house must be intact,
            // not in its houseUnusableUntil window, and the bot either inside it or within 700
            // units of the porch.
            return IsCampBuilder && house is { Complete: true }
                && MatchSeconds >= houseUnusableUntil
                && (InsideOwnHouse || Vector3.Distance(position, house.Porch) <= 700f)
                && HouseIntact() && HouseInside(TravelCircle(), house);
        }
    }
}
