/*
 * Exposes developer commands to the web UI under the "devtools" prefix: an entity tracker, a 2D
 * navmesh map, two 3D viewers, component dumps and StoryTeller link editing. Every call looks its
 * actor up again by entity id through `GetTrackedActor`, so nothing holds actor references between
 * calls. `_selEntityId` is set by `TrackerSelect` and the 3D openers, and the tick, map and
 * overlay builders read it. `_mapVersion` rises whenever map geometry should be fetched again, and
 * `TrackerTick` reports it. Actors without their own AI get a display AINode cached in
 * `_displayNodes`, so stats and commands still have a node to use. The SimWorld viewer rebuilds
 * its scene on a 500 ms timer until it is closed or the main window closes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Numerics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic;
using Server76.Logic.AI;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.WebMessages.Packets;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Launcher.Classes.Rendering;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Server76.Logic.World.DevOverlay;
using Server76.Logic.WorldSpaceSim;
using Server76.Logic.WorldSpaceSim.Entities;

namespace Server76.Launcher.Bridge
{
    /// <summary>Developer tools bridge: entity tracker, map, 3D views, components and story links.</summary>
    public partial class DevToolsApi : IBridgeApi, IBridgeApiLifecycle
    {
        public string Prefix => "devtools";

        /// <summary>
        /// Used only for pushing SimWorld status text. Pushes are skipped until `OnHostReady` has
        /// run.
        /// </summary>
        private BridgeHost? _host;
        /// <summary>
        /// World-unit radius used by the nearby list, the default overlay markers, both 3D entity
        /// passes and the fallback FOV triangle.
        /// </summary>
        private const float NearbyEntityRange = 2048f;
        /// <summary>
        /// Selected entity. 0 means none, because `GetTrackedActor` returns null for 0.
        /// </summary>
        private uint _selEntityId;
        /// <summary>
        /// `_load3by3` widens the map beyond the selected cell. `_showAllEntities` switches overlay
        /// markers from the 2048-unit circle to the full map radius.
        /// </summary>
        private bool _load3by3 = false, _showAllEntities = false;
        /// <summary>
        /// Cell of the selected actor at the last check. A change of cell bumps `_mapVersion`.
        /// </summary>
        private CellGrid _currentCell;
        /// <summary>
        /// Version sent with both the tick and the map payload. The UI can compare the two to tell
        /// whether its map is stale.
        /// </summary>
        private int _mapVersion;
        /// <summary>
        /// Extra cells around the centre when `_load3by3` is on. It is always kept within 1..12 by
        /// `TrackerConfigure`.
        /// </summary>
        private int _gridExtension = 1;
        /// <summary>
        /// Whether `TrackerDisableAllExcept` currently has other AI paused. It flips on each call.
        /// </summary>
        private bool _allEntitiesExceptPaused;
        /// <summary>
        /// Display-only AINodes for actors that have no AI of their own, keyed by entity id.
        /// Concurrent, since the timer thread and bridge calls can both reach `NodeFor`.
        /// </summary>
        private readonly ConcurrentDictionary<uint, AINode> _displayNodes = new();
        /// <summary>
        /// Drives `PushSimScene` every 500 ms while the SimWorld view is open. Null otherwise.
        /// </summary>
        private System.Threading.Timer? _simTimer;

        public void OnHostReady(BridgeHost host) => _host = host;

        /// <summary>Main window closing — stop the sim viewer's background timer so
        /// nothing keeps pushing into the destroyed webview.</summary>
        public void OnWindowClosing()
        {
            // Cleared as well as disposed, so a later open starts a fresh timer.
            _simTimer?.Dispose();
            _simTimer = null;
        }

        /// <summary>
        /// Looked up on every access. It is null while no world state service is registered.
        /// </summary>
        static WorldStateService? World => ServiceHost.GetService<WorldStateService>(false, false);

        Actor? GetTrackedActor(uint entityId)
        {
            var world = World;
            if (world?.ActorManager == null || entityId == 0)
                return null;
            // A peer actor wins over a regular actor that has the same id.
            return world.ActorManager.GetPeerActor(entityId) ?? world.ActorManager.GetActor(entityId);
        }

        AINode? NodeFor(Actor actor)
        {
            if (actor.AI != null)
            {
                // Once the actor has real AI, any cached display node is dropped so it cannot be
                // returned later.
                _displayNodes.TryRemove(actor.EntityId, out _);
                return actor.AI;
            }
            // Built once per entity and reused. World! relies on the actor having come from
            // `GetTrackedActor`, which returns null when World is null.
            return _displayNodes.GetOrAdd(actor.EntityId, _ => new AINode(actor, World!));
        }

        /// <summary>
        /// Labels start with the location and entity id. AI actors get a chip suffix such as
        /// "(Stationary,Paused)", which is omitted when no flag is set.
        /// </summary>
        static string EntityLabel(Actor actor)
        {
            if (actor.AI is { } ai)
            {
                var chips = new List<string>();
                if (ai.FixedPosition) chips.Add("Stationary");
                if (ai.InFurniture)   chips.Add("Furniture");
                if (ai.Paused)        chips.Add("Paused");
                var chip = chips.Any() ? "(" + string.Join(",", chips) + ")" : "";
                return $"L:{actor.LocationId.ToHex()} E:{actor.EntityId.ToHex()} - {actor.Name} {chip}";
            }
            return $"L:{actor.LocationId.ToHex()} E:{actor.EntityId.ToHex()} - {actor.Name}";
        }

        /// <summary>
        /// One cell is 4096 units. With 3by3 off the radius is 4096, with extension 1 it is 8192,
        /// and with extension 12 it is 53248.
        /// </summary>
        private float GetMapRadius() => ((_load3by3 ? _gridExtension + 1f : 1f) * 4096f);

        /// <summary>
        /// Cell distance allowed by `ShouldRenderInMapRange`. 0 keeps only the selected actor's own
        /// cell.
        /// </summary>
        private int GetMapCellRadius() => (_load3by3 ? _gridExtension : 0);

        private bool ShouldRenderInMapRange(Actor actor, Actor selectedActor)
        {
            // Outside Appalachia every actor passes. Inside it, actors pass only when
            // `CellGrid.Distance` to the selected cell is within `GetMapCellRadius`.
            if (selectedActor.LocationId != WorldStateService.Appalachia) return true;
            var selectedCell = selectedActor.Position.ToCell();
            var candidateCell = actor.Position.ToCell();
            return CellGrid.Distance(candidateCell, selectedCell) <= GetMapCellRadius();
        }

        /// <summary>The 3by3 and Entities checkboxes took effect — remap.</summary>
        public object TrackerConfigure(bool load3by3, int gridExtension, bool showAllEntities)
        {
            // Out-of-range values are pulled in: 0 becomes 1 and 20 becomes 12.
            gridExtension = Math.Clamp(gridExtension, 1, 12);
            // Only the settings that change map geometry bump the version. `showAllEntities`
            // affects markers only, so it does not.
            if (_load3by3 != load3by3 || _gridExtension != gridExtension) _mapVersion++;
            _load3by3 = load3by3;
            _gridExtension = gridExtension;
            _showAllEntities = showAllEntities;
            return new { MapVersion = _mapVersion };
        }

        /// <summary>Click an entity in the sidebar — start tracking it and hand the UI
        /// its current scale/net action so the panel fields can be primed.</summary>
        public object TrackerSelect(uint entityId)
        {
            var actor = GetTrackedActor(entityId);
            if (actor == null) return new { Error = "Entity not found." };
            _selEntityId   = entityId;
            // Records the starting cell, so `TrackerTick` bumps the version only after a real cell
            // change.
            _currentCell   = actor.Position.ToCellSpace().cell;
            _mapVersion++;
            // Scale and net-action values prime the panel fields. NetAction is null when the actor
            // has no behavior component.
            return new { MapVersion = _mapVersion, Scale = actor.Scale, NetAction = NetActionValues(actor) };
        }

        /// <summary>Periodic tick: refresh the entity list and, while something is selected,
        /// the stats/nearby/map-overlay block.</summary>
        public object TrackerTick()
        {
            var world = World;
            // Running=false tells the UI the world is not up. No list is sent.
            if (world?.ActorManager == null)
                return new { Running = false };

            // Every actor with an AINode, plus every peer's active actor.
            var snapshot = new List<(uint EntityId, string Name)>();
            var seen = new HashSet<uint>();
            // Materialised before the loop. `seen` stops an AI actor that is also a peer's active
            // actor from being listed twice.
            foreach (var actor in world.ActorManager.GetActors().Where(item => item.AI != null).ToArray())
            {
                if (seen.Add(actor.EntityId))
                    snapshot.Add((actor.EntityId, EntityLabel(actor)));
            }
            foreach (var peer in world.ActorManager.GetPeers())
            {
                var peerActor = peer.ActiveActor;
                if (peerActor != null && seen.Add(peerActor.EntityId))
                    snapshot.Add((peerActor.EntityId, EntityLabel(peerActor)));
            }
            // Ordinal sort on the label. Labels begin with "L:<location>", so entries group by
            // location first.
            snapshot.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));

            var list = snapshot.Select(item => (object)new { Id = item.EntityId, Label = item.Name }).ToList();

            object? selected = null;
            // An unknown or cleared selection gives Selected=null, but the entity list is still
            // returned.
            var target = GetTrackedActor(_selEntityId);
            if (target != null)
            {
                var currentCell = target.Position.ToCellSpace().cell;
                // Crossing into another cell bumps the version so the UI fetches the map around
                // the new cell.
                if (!_currentCell.Equals(currentCell))
                {
                    _currentCell = currentCell;
                    _mapVersion++;
                }

                // For an actor without AI this is the cached display node.
                var node = NodeFor(target);
                // Returns structured rows, the debug text and a tooltip that joins the two.
                var (stats, statsText, tooltip) = BuildStats(world, node);
                selected = new
                {
                    Id              = _selEntityId,
                    MapVersion      = _mapVersion,
                    Stats           = stats,
                    Details         = statsText,
                    StatsText       = tooltip,
                    Nearby          = BuildNearby(world, target),
                    Overlay         = BuildTickOverlay(world, node),
                    Scale           = target.Scale,
                    FixedPosition   = node.FixedPosition,
                    AllExceptPaused = _allEntitiesExceptPaused
                };
            }

            return new { Running = true, Entities = list, Selected = selected };
        }

        /// <summary>
        /// Keeps actors in the same location, excluding the source itself, within 2048 units, and
        /// orders them nearest first.
        /// </summary>
        static List<object> BuildNearby(WorldStateService world, Actor sourceActor) =>
            world.ActorManager.GetActors()
                .Where(actor => actor.LocationId == sourceActor.LocationId && actor.EntityId != sourceActor.EntityId)
                .Where(actor => actor.Position.InRange(sourceActor.Position, NearbyEntityRange))
                .OrderBy(actor => Vector3.DistanceSquared(actor.Position, sourceActor.Position))
                .Select(actor => (object)new { Id = actor.EntityId, Label = EntityLabel(actor) })
                .ToList();

        (List<object> stats, string statsText, string tooltip) BuildStats(WorldStateService world, AINode node)
        {
            // Every row goes both to the structured list and to a text header with the key padded
            // to 14 characters. The header later becomes the top of the tooltip.
            var stats = new List<object>();
            var head  = new StringBuilder();

            void Row(string key, string value, string? color = null)
            {
                stats.Add(new { Key = key, Value = value, Color = color });
                head.AppendLine($"{key,-14}: {value}");
            }
            // True shows "Yes" with colour "ok", false shows "No" with "muted".
            void Flag(string key, bool on) => Row(key, on ? "Yes" : "No", on ? "ok" : "muted");

            // A value of 0 or less means the node follows nobody.
            var followId     = node.FollowTarget;
            var targetActor  = node.Combat?.Target;
            Row("Name",           node.Actor.Name);
            Row("Speed",          node.MovementSpeed.ToString());
            Row("Attack range",   $"{node.Perception} (min {node.MinimumAttackDistance})");
            Row("Lifetime",       (world.Timestamp - node.Actor.CreationTime).ToString());
            Row("Following",      followId <= 0 ? "No" : $"{followId} ({(node.PermanentFollow ? "Always" : "Temporary")})",
                followId > 0 ? "accent" : "muted");
            Flag("Stationary",    node.FixedPosition);
            Flag("In furniture",  node.InFurniture);
            Flag("Can fly",       node.CanFly);
            Flag("Is flying",     node.IsFlying);
            Flag("Can flee",      node.CanFlee);
            Flag("Can flank",     node.CanFlank);
            Flag("Can cover",     node.CanUseCover);
            Row("Target",         targetActor != null ? $"{targetActor.Name} ({targetActor.EntityId})" : "None",
                targetActor != null ? null : "muted");
            Flag("Hostile",       node.Aggression);
            Row("Position",       $"{node.Actor.Position}  grid {node.Actor.Position.ToCellSpace().cell}");
            // Rotation is in radians and 57.295776 is 180/π. Each component is converted, so
            // 1.5708 shows as 90.0°.
            Row("Rotation",       $"{node.Actor.Rotation} ({node.Actor.Rotation * 57.295776f:0.0}°)");
            // Shows 0 when the world has no sim.
            Row("Sim entities",   (world.WorldSim?.Entities.Count ?? 0).ToString());

            // AI debug detail as selectable text.
            var debug     = new StringBuilder();
            // The LookingAction block appears only when the actor has a behavior component.
            var behaviour = node.Actor.GetComponent<RemoteServerActorBehaviorComponent>()?.BehaviorComponent;
            if (behaviour != null)
            {
                debug.AppendLine("LookingAction:");
                debug.AppendLine($" Enabled / LaT  : {behaviour.LookatEnabled} / {behaviour.LookAtTarget}");
                debug.AppendLine($" EntityID       : {behaviour.LookingAction_EntityId}");
                debug.AppendLine($" In Attack      : {behaviour.LookingAction_InCombatAttack}");
                debug.AppendLine($" In VATS        : {behaviour.LookingAction_InVATS}");
                debug.AppendLine($" Action Seq ID  : {behaviour.LookingAction_SequenceId}");
                debug.AppendLine($" Wep Srv ID     : {behaviour.LookingAction_WeaponServerId}");
                debug.AppendLine($" Target Sim Time: {behaviour.LookingAction_TargetSimulationTime}");
                debug.AppendLine($" Attacker pos   : {behaviour.LookingAction_AttackerPosition}");
                debug.AppendLine($" Is Sprinting   : {behaviour.Sprinting}");
                debug.AppendLine("");
            }
            // Read from the actor's own AI, so display nodes for non-AI actors add no visible,
            // nearby or sound lists.
            if (node.Actor.AI != null)
            {
                // "[H] " marks actors this actor is aggressive to. Visible actors go one per
                // tab-indented line, nearby actors on one comma-separated line.
                debug.AppendLine($"Visible actors: {string.Join("\r\n\t", node.Actor.AI.GetVisibleActors().Select(item => $"{(node.Actor.IsAggressiveTo(item) ? "[H] " : "")}{item.Name} [{item.EntityId.ToHex()}]"))}");
                debug.AppendLine("");
                debug.AppendLine($"Nearby actors: {string.Join(",", node.Actor.AI.GetNearbyActors().Select(item => $"{(node.Actor.IsAggressiveTo(item) ? "[H] " : "")}{item.Name} [{item.EntityId.ToHex()}]"))}");
                debug.AppendLine("");
                // Each sound tuple is a position and a remaining lifetime. The lifetime is rounded
                // to two decimals and the distance is measured from the actor.
                debug.AppendLine($"Nearby sounds: {string.Join(",", node.Actor.AI.GetSounds().Select(item => $"{item.Item1} [Dist: {Vector3.Distance(node.Actor.Position, item.Item1)}, TTL: {MathF.Round(item.Item2, 2)}s]"))}");
                // Path points are listed only while the walker has a goal. They are appended on
                // one line, each followed by ", ".
                if (node.Actor.AI.Walker is { HasGoal: true })
                {
                    debug.AppendLine("Path: ");
                    foreach (var point in node.Actor.AI.Walker.GetQueue())
                        debug.Append($"{point}, ");
                }
            }

            // The SimEntity backing this actor, so both movement layers can be compared.
            var simEntity = world.WorldSim?.EntityForActor(node.Actor.EntityId);
            // The sim entity is looked up by actor id, and the block is skipped when there is no
            // sim or no matching entity.
            if (simEntity != null)
            {
                var p = simEntity.Profile;
                debug.AppendLine();
                debug.AppendLine("── Sim entity ──");
                // A sim entity with no Node is treated as a player.
                debug.AppendLine($" Kind       : {simEntity.Kind}{(simEntity.Node == null ? " (player, read-only)" : " (agent)")}");
                // The Δ value is the gap between the sim's position and the actor's own position.
                debug.AppendLine($" Sim pos    : {simEntity.Position}  (Δ actor {Vector3.Distance(simEntity.Position, node.Actor.Position):0.0})");
                // The navmesh test uses a 128-unit tolerance.
                debug.AppendLine($" On navmesh : {world.WorldSim!.IsOnNavmesh(simEntity.Position, simEntity.LocationId, 128f)}");
                debug.AppendLine($" Stance     : {(simEntity.Crouching ? "crouched" : "standing")}  eye {simEntity.EyeHeight:0} / target {simEntity.TargetHeight:0}");
                debug.AppendLine($" Profile    : h{p.Height:0} r{p.Radius:0} jump{p.JumpUp:0}  walk{p.WalkSpeed:0}/run{p.RunSpeed:0}");
                // `TrimEnd` removes the trailing space left when the last capability listed is not
                // "large".
                debug.AppendLine($" Caps       : {(p.CanFly ? "fly " : "")}{(p.CanSwim ? "swim " : "")}{(p.CanOpenDoors ? "doors " : "")}{(p.IsLarge ? "large" : "")}".TrimEnd());
                if (simEntity.Nav != null)
                    debug.AppendLine($" Nav        : goal={simEntity.Nav.HasGoal} tri={simEntity.Nav.CurrentTriangle}");
            }

            var statsText = debug.ToString();
            // Appending to `head` changes it, so the tooltip is the header rows, a blank line,
            // then the debug text.
            var tooltip   = head.AppendLine().Append(statsText).ToString();
            return (stats, statsText, tooltip);
        }

        object? BuildTickOverlay(WorldStateService world, AINode node)
        {
            var sim = world.WorldSim;
            if (sim == null) return null;

            // Vector3.Zero marks "no path". Path is sent as null below when `end` is still zero.
            var start = Vector3.Zero;
            var end   = Vector3.Zero;
            List<Vector3>? path = null;
            // Walker errors are swallowed, and the overlay is still built without a path.
            try
            {
                if (node.Walker is { HasGoal: true })
                {
                    start = node.Actor.Position;
                    end   = node.Walker.GoalPosition;
                    path  = node.Walker.GetCurrentWalkPath();
                }
            }
            catch { }

            var actor = node.Actor;
            // The selected actor's own marker always comes first, tagged "self".
            var markers = new List<object>
            {
                NpcMarker(actor.Position, actor.Name, "self", false, actor)
            };

            var showAll = _showAllEntities;
            // Null when the node has no detector. In nearby mode every NPC and player marker then
            // turns transparent.
            var visible = node.Detector?.VisibleActors;

            // The sim's entity list: actors (players included) plus sound/projectile entities.
            var entityRange = showAll ? GetMapRadius() : NearbyEntityRange;
            // Queries the map radius when showing all entities, otherwise 2048 units.
            foreach (var entity in sim.EntitiesNear(actor.LocationId, actor.Position, entityRange))
            {
                var other = entity.Actor;
                // Skips the self marker already added. Sound and projectile entities have no actor
                // and are never skipped here.
                if (other != null && other.EntityId == actor.EntityId) continue; // the self marker
                // In show-all mode, actors beyond the cell radius are dropped. Non-actor entities
                // are kept.
                if (showAll && other != null && !ShouldRenderInMapRange(other, actor)) continue;

                string name, cat;
                var skipNpc = false;
                switch (entity.Kind)
                {
                    case SimEntityKind.Sound:
                        // Sound markers are always drawn transparent.
                        name = "sound"; cat = "sound"; skipNpc = true;
                        break;
                    case SimEntityKind.Projectile:
                        name = "proj"; cat = "proj";
                        break;
                    default:
                        // An agent or player entity with no actor gets no marker.
                        if (other == null) continue;
                        var player = entity.Node == null;
                        name = other.Name + (entity.Crouching ? " (crouch)" : "");
                        // Entities with no Node are players. AI actors with Aggression set are
                        // "hostile", and the rest are "npc".
                        cat  = player ? "player" : other.IsAI && other.AI != null && other.AI.Aggression ? "hostile" : "npc";
                        // In nearby mode, actors the selected actor cannot currently see are drawn
                        // transparent.
                        if (!showAll && (visible == null || !visible.Any(v => v.EntityId == other.EntityId)))
                            skipNpc = true;
                        break;
                }
                markers.Add(NpcMarker(entity.Position, name, cat, skipNpc, other));
            }

            // AI actors use their own perception range and field of vision. Others get a
            // 2048-unit, 175° cone.
            var detection = actor.IsAI && actor.AI != null
                ? Triangle.CreateFOVTriangle(actor.AI.Perception, actor.AI.FieldOfVision, actor.Position, actor.Rotation)
                : Triangle.CreateFOVTriangle(NearbyEntityRange, 175, actor.Position, actor.Rotation);

            // Only X and Y go out, since the map is 2D. The FOV triangle is three [x,y] pairs.
            return new
            {
                Path  = end == Vector3.Zero ? null :
                        new { Sx = start.X, Sy = start.Y, Gx = end.X, Gy = end.Y,
                              Points = (path ?? new List<Vector3>()).Select(p => new[] { p.X, p.Y }).ToList() },
                Npcs  = markers,
                Fov   = detection == null ? null :
                        new[] { new[] { detection.A.X, detection.A.Y },
                                new[] { detection.B.X, detection.B.Y },
                                new[] { detection.C.X, detection.C.Y } }
            };
        }

        /// <summary>
        /// `SeekScale` is five times perception for AI actors and 1024 otherwise. Id is 0 for sound
        /// and projectile entities.
        /// </summary>
        static object NpcMarker(Vector3 pos, string name, string cat, bool transparent, Actor? actor) => new
        {
            X = pos.X,
            Y = pos.Y,
            Name = name,
            Cat = cat,
            Transparent = transparent,
            Id = actor?.EntityId ?? 0,
            SeekScale = actor != null && actor.IsAI && actor.AI != null ? actor.AI.Perception * 5f : 1024f
        };

        /// <summary>
        /// Colours are 0xRRGGBB integers for ledge and cover edges. An edge slot holds 0 when
        /// neither flag is set.
        /// </summary>
        const int LedgeEdgeColor = 0x00008B;
        const int CoverEdgeColor = 0xA9A9A9;

        /// <summary>Full-map navmesh as interleaved coordinate/colour arrays — one call,
        /// a single JSON payload the canvas can swallow whole.</summary>
        public object TrackerMap()
        {
            var world = World;
            var me    = GetTrackedActor(_selEntityId);
            var sim   = world?.WorldSim;
            if (me == null || sim == null) return new { Error = "No selection / sim not ready." };

            var pos   = me.Position;
            // Navmesh and solid triangles share the same centre and radius. A missing solid set is
            // tolerated, but a missing navmesh aborts.
            var nav   = sim.GetTriangles(pos, me.LocationId, GetMapRadius(), true);
            var solid = sim.GetSolidTriangles(pos, me.LocationId, GetMapRadius());
            if (nav == null) return new { Error = "No navmesh triangles available." };

            // Sorted by `DrawLayer`, so underwater triangles come first and unflagged ones last.
            var tris = nav.Concat(solid ?? Enumerable.Empty<Triangle>()).OrderBy(t => DrawLayer(t.Flags)).ToList();

            var truncated = 0;
            // Capped at 150000 after sorting, so the last layer is cut first. 160000 triangles
            // give Truncated=10000.
            if (tris.Count > 150000)
            {
                truncated = tris.Count - 150000;
                tris = tris.Take(150000).ToList();
            }

            // Running bounds of every vertex. With no triangles they keep their initial extreme
            // values.
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;

            // Per triangle: 6 vertex coordinates and 4 colours (fill, then one per edge).
            var verts  = new float[tris.Count * 6];
            // Triangle i uses `verts[6i..6i+5]` as Ax,Ay,Bx,By,Cx,Cy. It uses `colors[4i]` for the
            // fill, then the A-B, B-C and C-A edge colours.
            var colors = new int[tris.Count * 4];
            for (var i = 0; i < tris.Count; i++)
            {
                var t = tris[i];
                minX = Math.Min(minX, Math.Min(t.A.X, Math.Min(t.B.X, t.C.X)));
                minY = Math.Min(minY, Math.Min(t.A.Y, Math.Min(t.B.Y, t.C.Y)));
                maxX = Math.Max(maxX, Math.Max(t.A.X, Math.Max(t.B.X, t.C.X)));
                maxY = Math.Max(maxY, Math.Max(t.A.Y, Math.Max(t.B.Y, t.C.Y)));

                var o = i * 6;
                verts[o]     = t.A.X; verts[o + 1] = t.A.Y;
                verts[o + 2] = t.B.X; verts[o + 3] = t.B.Y;
                verts[o + 4] = t.C.X; verts[o + 5] = t.C.Y;

                // An edge counts as cover when its Left, Right or Cover bit is set.
                bool cover01 = t.CoverFlags.HasFlag(CoverFlags.Edge01Left) || t.CoverFlags.HasFlag(CoverFlags.Edge01Right) || t.CoverFlags.HasFlag(CoverFlags.Edge01Cover);
                bool ledge01 = t.CoverFlags.HasFlag(CoverFlags.Edge01Ledge);
                bool cover12 = t.CoverFlags.HasFlag(CoverFlags.Edge12Left) || t.CoverFlags.HasFlag(CoverFlags.Edge12Right) || t.CoverFlags.HasFlag(CoverFlags.Edge12Cover);
                bool ledge12 = t.CoverFlags.HasFlag(CoverFlags.Edge12Ledge);
                bool cover20 = t.CoverFlags.HasFlag(CoverFlags.Edge20Left) || t.CoverFlags.HasFlag(CoverFlags.Edge20Right) || t.CoverFlags.HasFlag(CoverFlags.Edge20Cover);
                bool ledge20 = t.CoverFlags.HasFlag(CoverFlags.Edge20Ledge);

                var c = i * 4;
                colors[c]     = TriangleFill(t.Flags);
                // Where both flags are set, ledge colour takes precedence over cover colour.
                colors[c + 1] = ledge01 ? LedgeEdgeColor : cover01 ? CoverEdgeColor : 0;
                colors[c + 2] = ledge12 ? LedgeEdgeColor : cover12 ? CoverEdgeColor : 0;
                colors[c + 3] = ledge20 ? LedgeEdgeColor : cover20 ? CoverEdgeColor : 0;
            }

            return new
            {
                Version   = _mapVersion,
                MinX      = minX,
                MinY      = minY,
                MaxX      = maxX,
                MaxY      = maxY,
                Count     = tris.Count,
                Truncated = truncated,
                Verts     = verts,
                Colors    = colors
            };
        }

        /// <summary>Render layer — underwater first, overwater next, everything else last.</summary>
        static int DrawLayer(TriFlags flags)
        {
            // Underwater is tested first, so a triangle flagged both ways goes in layer 0.
            if (flags.HasFlag(TriFlags.Underwatertriangles)) return 0;
            if (flags.HasFlag(TriFlags.Overwater))           return 1;
            return 2;
        }

        /// <summary>Solid-triangle fill colour for the map, as 0xRRGGBB.</summary>
        static int TriangleFill(TriFlags flags)
        {
            // Underwater and Overwater return fixed colours. Otherwise later flags override or add
            // to earlier ones. For example, Door plus CoverDoorTraverseAttack gives (128,128,128),
            // and NoCharacterCollisions plus Door gives (224,64,224).
            byte r = 0, g = 0, b = 0;
            if (flags.HasFlag(TriFlags.Underwatertriangles)) return (78 << 16) | (60 << 8) | 40;
            if (flags.HasFlag(TriFlags.Overwater))           return (230 << 16) | (120 << 8) | 20;
            if (flags.HasFlag(TriFlags.CoverDoorTraverseFallback)) b = 254;
            if (flags.HasFlag(TriFlags.NoCharacterCollisions))     { r = 160; b = 160; }
            if (flags.HasFlag(TriFlags.Door))                      { r += 64; g += 64; b += 64; }
            if (flags.HasFlag(TriFlags.CoverDoorTraverseAttack))   { r += 64; b += 64; g += 64; }
            if (flags.HasFlag(TriFlags.Debug))                     { r += 64; b += 12; g += 12; }
            // These three flags replace whatever was built so far, and the last one set wins.
            if (flags.HasFlag(TriFlags.IgnoreBellow))              { r = 255; b = 0; g = 0; }
            if (flags.HasFlag(TriFlags.PlayerCollisionOnly))       { r = 20; g = 20; b = 0; }
            if (flags.HasFlag(TriFlags.AvoidanceTerminalPoint))    { r = 220; g = 20; b = 220; }
            return (r << 16) | (g << 8) | b;
        }

        /// <summary>Set this entity's move target to the selected NPC.</summary>
        public object TrackerSetTarget(uint entityId, uint targetEntityId)
        {
            var actor  = GetTrackedActor(entityId);
            var target = GetTrackedActor(targetEntityId);
            if (actor == null || target == null)
                return new { Error = "Select an entity and a target NPC first." };

            var node = NodeFor(actor);
            // Goes through `NodeFor`, so a non-AI actor's display node receives the move target.
            node.SetMoveToTarget(target.EntityId);
            return new { Ok = true };
        }

        public object TrackerFollowNearest(uint entityId)
        {
            var actor = GetTrackedActor(entityId);
            if (actor?.AI == null) return new { Error = "Selected entity has no AI." };

            // The nearest detector-known actor by straight distance. Ok is false when the detector
            // knows nobody.
            var nearest = actor.AI.Detector.NearbyActors
                .OrderBy(item => Vector3.Distance(actor.Position, item.Position))
                .FirstOrDefault();
            if (nearest != null)
                actor.AI.Follow(nearest);
            return new { Ok = nearest != null };
        }

        public object TrackerRoam(uint entityId)
        {
            var actor = GetTrackedActor(entityId);
            if (actor == null) return new { Error = "No entity selected." };
            var node = NodeFor(actor);
            // Enables roaming and clears stationary mode together.
            node.SetCanRoam(true);
            node.SetFixedPosition(false);
            return new { Ok = true };
        }

        public object TrackerToggleStationary(uint entityId)
        {
            var actor = GetTrackedActor(entityId);
            if (actor == null) return new { Error = "No entity selected." };
            var node = NodeFor(actor);
            node.SetFixedPosition(!node.FixedPosition);
            return new { FixedPosition = node.FixedPosition };
        }

        public object TrackerDisableAllExcept(uint entityId)
        {
            var world = World;
            if (world?.ActorManager == null) return new { Error = "Server not running." };

            // Pause state is one shared flag, not tied to an entity. A resume pass spares the id
            // given now, which may differ from the id that caused the pause.
            if (_allEntitiesExceptPaused)
            {
                foreach (var actor in world.ActorManager.GetActors())
                    if (actor.IsAI && actor.EntityId != entityId) actor.AI?.SetPaused(false);
                _allEntitiesExceptPaused = false;
            }
            else
            {
                _allEntitiesExceptPaused = true;
                foreach (var actor in world.ActorManager.GetActors())
                    if (actor.IsAI && actor.EntityId != entityId) actor.AI?.SetPaused(true);
            }
            return new { Paused = _allEntitiesExceptPaused };
        }

        /// <summary>Rotate arrows in the map panel — 45° per click, left/right by ±.</summary>
        public object TrackerRotate(uint entityId, int direction)
        {
            var actor = GetTrackedActor(entityId);
            // Actors bound to a session are refused.
            if (actor == null || actor.IsSessionBound)
                return new { Ok = false };
            // Adds ±π/4 to the Z component. A direction of 0 counts as positive.
            actor.SetRotation(actor.Rotation + new Vector3(0, 0, direction < 0 ? -(float)(Math.PI / 4) : (float)(Math.PI / 4)));
            return new { Ok = true };
        }

        /// <summary>Nudge by 32 units.</summary>
        public object TrackerMove(uint entityId, string direction)
        {
            var actor = GetTrackedActor(entityId);
            if (actor == null || actor.IsSessionBound)
                return new { Ok = false };

            // Each case subtracts an offset: left is −32 X, right +32 X, forward +32 Y and
            // backward −32 Y. An unknown direction moves nothing but still returns Ok.
            // `CorrectHeight` follows the right, forward and backward moves.
            switch (direction)
            {
                case "left":
                    actor.SetPosition(actor.Position - new Vector3(32, 0, 0), actor.Rotation, actor.LocationId, false, true, 1f, false, 3351136u, MotionSequence.Move, false);
                    break;
                case "right":
                    actor.SetPosition(actor.Position - new Vector3(-32, 0, 0), actor.Rotation, actor.LocationId, false, true, 1f, false, 3351136u, MotionSequence.Move, false);
                    actor.CorrectHeight();
                    break;
                case "forward":
                    actor.SetPosition(actor.Position - new Vector3(0, -32, 0), actor.Rotation, actor.LocationId, false, true, 1f, false, 3351136u, MotionSequence.Move, false);
                    actor.CorrectHeight();
                    break;
                case "backward":
                    actor.SetPosition(actor.Position - new Vector3(0, 32, 0), actor.Rotation, actor.LocationId, false, true, 1f, false, 3351136u, MotionSequence.Move, false);
                    actor.CorrectHeight();
                    break;
            }
            return new { Ok = true };
        }

        public object TrackerSetScale(uint entityId, float scale)
        {
            var actor = GetTrackedActor(entityId);
            if (actor == null) return new { Error = "No entity selected." };

            // Clamped to 0.1..100, so 0 becomes 0.1 and 250 becomes 100.
            scale = Math.Clamp(scale, 0.1f, 100);
            actor.Scale = scale;
            // The REFR core component is enabled before updating. The update writes scale together
            // with base object id and a count of 1.
            actor.EnableComponent<TESObjectREFRCoreSnapshotComponent>();
            actor.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
            {
                item.BaseObjectID = actor.ReferenceFormID;
                item.Scale = scale;
                item.Count = 1;
            });
            return new { Ok = true };
        }

        public object TrackerTeleportSelectedTo(uint entityId, uint nearbyEntityId)
        {
            var world = World;
            var actor = GetTrackedActor(entityId);
            var nearby = GetTrackedActor(nearbyEntityId);
            if (world == null || actor == null || nearby == null)
                return new { Error = "Select an entity and a target NPC first." };

            // Actors with a session go through `world.Teleport`. Others are placed with zero
            // rotation, in the selected actor's location, using the Teleport motion sequence.
            if (nearby.Session != null)
                world.Teleport(nearby, actor.Position, nearby.LocationId == actor.LocationId);
            else
                nearby.SetPosition(actor.Position, Vector3.Zero, actor.LocationId, false, true, 1f, false, 3351136u, MotionSequence.Teleport, false);
            return new { Ok = true };
        }

        /// <summary>
        /// Returns 0 when the actor, its AI, its combat or its target is missing.
        /// </summary>
        public object TrackerSelectTarget(uint entityId) =>
            new { EntityId = GetTrackedActor(entityId)?.AI?.Combat?.Target?.EntityId ?? 0 };

        public object TrackerSelectAttacker(uint entityId)
        {
            var me = GetTrackedActor(entityId);
            var world = World;
            if (me == null || world == null) return new { EntityId = 0u };

            // Only the first actor found targeting this entity is returned.
            var attacker = world.ActorManager.GetActors()
                .FirstOrDefault(a => a.AI?.Combat?.Target?.EntityId == me.EntityId);
            return new { EntityId = attacker?.EntityId ?? 0 };
        }

        public object TrackerNetActionSync(uint entityId)
        {
            var actor = GetTrackedActor(entityId);
            if (actor?.GetComponent<RemoteServerActorBehaviorComponent>()?.BehaviorComponent == null)
                return new { Error = "No behavior component." };
            return NetActionValues(actor);
        }

        static object? NetActionValues(Actor? actor)
        {
            var behaviour = actor?.GetComponent<RemoteServerActorBehaviorComponent>()?.BehaviorComponent;
            return behaviour == null ? null :
                new { ActionId = behaviour.NetAction_ActionId.ToString(), AnimEventId = behaviour.NetAction_AnimEventId.ToString(),
                      IdleFormId = behaviour.NetAction_IdleFormID.ToString(), SequenceId = behaviour.NetAction_SequenceId.ToString() };
        }

        public object TrackerNetActionUpdate(uint entityId, string actionId, string animEventId, string idleFormId, string sequenceId)
        {
            var world = World;
            var actor = GetTrackedActor(entityId);
            if (world == null || actor == null) return new { Ok = false };

            try
            {
                actor.UpdateComponent<RemoteServerActorBehaviorComponent>(item =>
                {
                    // Action and idle ids are parsed as hex, with an optional lowercase "0x". Anim
                    // event and sequence ids are parsed as decimal. Unparsable fields keep their
                    // old values, while the timestamp and Move stance are always set.
                    if (uint.TryParse(actionId.StartsWith("0x") ? actionId.Substring(2) : actionId, System.Globalization.NumberStyles.HexNumber, null, out var itemId))
                        item.BehaviorComponent.NetAction_ActionId = itemId;
                    if (uint.TryParse(animEventId, out var animEvent))
                        item.BehaviorComponent.NetAction_AnimEventId = animEvent;
                    if (uint.TryParse(idleFormId.StartsWith("0x") ? idleFormId.Substring(2) : idleFormId, System.Globalization.NumberStyles.HexNumber, null, out var idleForm))
                        item.BehaviorComponent.NetAction_IdleFormID = idleForm;
                    if (byte.TryParse(sequenceId, out var sequence))
                    {
                        // The sequence id goes to both the net-action and looking-action fields.
                        item.BehaviorComponent.NetAction_SequenceId = sequence;
                        item.BehaviorComponent.LookingAction_SequenceId = sequence;
                    }
                    item.BehaviorComponent.TimeStamp = world.Timestamp;
                    item.BehaviorComponent.ActorStance = ActorStance.Move;
                });
                return new { Ok = true };
            }
            catch { return new { Ok = false }; }
        }

        // ── 3D view (View in 3D) ──
        static PreviewApi? _previewApi;
        /// <summary>
        /// Created lazily and tied to `BridgeHost.Instance`. Being static, it is shared across all
        /// `DevToolsApi` instances.
        /// </summary>
        static PreviewApi PreviewApiShared
        {
            get
            {
                if (_previewApi == null) { _previewApi = new PreviewApi(); _previewApi.OnHostReady(BridgeHost.Instance); }
                return _previewApi;
            }
        }

        private static readonly object _ba2Lock = new();
        private static System.Threading.Tasks.Task<BA2Importer>? _ba2Task;
        private static System.Threading.Tasks.Task<BA2Importer> GetBa2Async(string dataDir)
        {
            // The lock ensures only one import task is started. Later callers await the same
            // stored task.
            lock (_ba2Lock)
                return _ba2Task ??= System.Threading.Tasks.Task.Run(() =>
                { var i = new BA2Importer(); i.Start(dataDir, true); return i; });
        }

        public async Task<object> TrackerOpen3D(uint entityId)
        {
            var actor = GetTrackedActor(entityId);
            if (actor == null)
                return new { Error = "Select an actor first." };

            var dataDir = Settings.Instance.DataDirectory;
            if (string.IsNullOrEmpty(dataDir))
                return new { Error = "Data directory not set (start the server once)." };

            // Selects this actor so the overlay factory, which reads `_selEntityId`, follows it.
            _selEntityId = entityId;
            try
            {
                var ba2 = await GetBa2Async(dataDir);
                // Resolves the cell on a worker thread. Form id 0 gives an empty plan instead of a
                // build.
                var cellId = await Task.Run(() => CellVisualPlanBuilder.ResolveCellFormId(dataDir, actor.LocationId, actor.Position));
                var plan = cellId == 0
                    ? new CellVisualPlan { CellFormId = 0 }
                    : await Task.Run(() => CellVisualPlanBuilder.Build(cellId, dataDir, null));

                // Same driver as the Preview, with the sim/navmesh overlay factory.
                return PreviewApiShared.OpenCellDriver(plan, dataDir, ba2, actor.Position, actor.Rotation,
                    BuildTrackerOverlay);
            }
            catch (Exception ex)
            {
                // Logged with the full exception. The UI gets only the message.
                Logging.Write(Server76.Logic.Common.LogLevel.Error, "Tracker 3D view failed to open: {0}", ex);
                return new { Error = "Could not open the 3D view: " + ex.Message };
            }
        }

        // ── WorldSim 3D geometry viewer ───────────────────────────────────
        // Shows ONLY the sim's triangles + sim entities, no NIF models/lighting.

        public object TrackerOpenSimWorld(uint entityId)
        {
            var actor = GetTrackedActor(entityId);
            if (actor == null)
                return new { Error = "Select an actor first." };

            _selEntityId = entityId;
            try
            {
                // Shows the window, clears static geometry, removes the lights, places the camera,
                // pushes one scene at once, then starts the timer.
                Renderer3D.Show($"SimWorld - {actor.Name} @ {actor.Position.ToCell()}", null);
                Renderer3D.ResetStatic();
                Renderer3D.SetLights(Array.Empty<Renderer3D.LightSource>());
                Renderer3D.MoveCameraTo(actor.Position, actor.Rotation);
                PushSimScene();
                // The previous timer is disposed first, so repeated opens never stack timers.
                _simTimer?.Dispose();
                // Fires after 500 ms and then every 500 ms on a thread-pool thread. Each push
                // rebuilds from the current selection.
                _simTimer = new System.Threading.Timer(_ => PushSimScene(), null, 500, 500);
                return new { Legend = SimWorldLegend() };
            }
            catch (Exception ex)
            {
                Logging.Write(Server76.Logic.Common.LogLevel.Error, "SimWorld view failed to open: {0}", ex);
                return new { Error = "Could not open the SimWorld view: " + ex.Message };
            }
        }

        public void TrackerCloseSimWorld()
        {
            _simTimer?.Dispose();
            _simTimer = null;
            // An empty scene clears the overlay in the shared window.
            Renderer3D.SetOverlay(new Scene3D());
        }

        private void PushSimScene()
        {
            Scene3D? scene;
            // On a build failure the previous overlay stays on screen. Only the status text
            // changes.
            try { scene = BuildSimWorldOverlay(); } catch { scene = null; }
            if (scene == null)
            {
                _host?.Push("devtools.simStatus", new { Text = "Sim geometry unavailable (actor/cell not resident)." });
                return;
            }
            Renderer3D.SetOverlay(scene);
            // N0 adds thousands separators to the counts.
            _host?.Push("devtools.simStatus", new { Text = $"Nav+solid triangles: {scene.Triangles.Count:N0}   •   markers: {scene.Boxes.Count:N0}" });
        }

        static string SimWorldLegend() =>
            "WorldSpaceSim geometry viewer\r\n" +
            "Shows ONLY the triangles the sim knows — no NIF models, textures or lighting.\r\n" +
            "\r\n" +
            "3D window controls:\r\n" +
            "  WASD move  •  Space/Ctrl up-down  •  Shift sprint  •  Mouse look  •  Esc close\r\n" +
            "\r\n" +
            "Colour key (shaded by face normal):\r\n" +
            "  gray            walkable navmesh\r\n" +
            "  orange          model collision (walls / statics)\r\n" +
            "  brown           terrain collision\r\n" +
            "  cyan            door leaf\r\n" +
            "  blue            water\r\n" +
            "\r\n" +
            "LOS rays (each agent's last trace to its target / hunted player,\r\n" +
            "incl. idle & seeking states):\r\n" +
            "  green line       target in sight (clear)\r\n" +
            "  red line + box   blocked — box marks the wall the ray hit\r\n" +
            "  red label        the sim's blocker reason: terrain / solid:<form> /\r\n" +
            "                    unloaded:x,y  (terrain drawn brown so it's visible)\r\n" +
            "\r\n" +
            "Markers: sim entities (agents / players / sound / projectiles).\r\n" +
            "Radius follows the tracker's 'Extend Grid' settings.\r\n" +
            "\r\n" +
            "Note: raylib allows one 3D window per process, so this shares the window\r\n" +
            "with 'View in 3D' — open only one at a time.";

        /// <summary>
        /// Builds the scene in this order: solid triangles, terrain, navmesh, cell grid (in
        /// Appalachia only), then entity markers with LOS rays. Any exception yields null.
        /// </summary>
        private Scene3D? BuildSimWorldOverlay()
        {
            try
            {
                var world = World;
                var sim   = world?.WorldSim;
                var me    = GetTrackedActor(_selEntityId);
                if (me == null || sim == null) return null;

                var pos      = me.Position;
                // The camera starts 128 units above the actor.
                var eyeCx    = pos + new Vector3(0, 0, 128);
                var scene    = new Scene3D { CameraStart = eyeCx };
                var radius   = GetMapRadius();

                // Solid = model collision — walls/floors/doors the sim cuts.
                var solid = sim.GetSolidTriangles(pos, me.LocationId, radius);
                if (solid != null)
                    foreach (var t in solid)
                        SceneBuilders.AddShadedTriangle(scene, t.A, t.B, t.C, t.Flags);

                // Terrain tiles around the actor's cell.
                if (me.LocationId == WorldStateService.Appalachia && Server76.Logic.ESM.Geometry.TerrainProvider.Instance.Available)
                {
                    // Covers a square of cells around the actor. `cells` is the ceiling of
                    // radius/4096, so radius 8192 gives 2 and a 5×5 block.
                    var center = pos.ToCell();
                    var cells  = (int)MathF.Ceiling(radius / 4096f);
                    for (var dx = -cells; dx <= cells; dx++)
                        for (var dy = -cells; dy <= cells; dy++)
                            foreach (var t in Server76.Logic.ESM.Geometry.TerrainProvider.Instance.BuildCellTerrain(center.X + dx, center.Y + dy))
                                SceneBuilders.AddShadedTriangle(scene, t.A, t.B, t.C, t.Flags);
                }

                // Nav triangles.
                var navTris = sim.GetTriangles(pos, me.LocationId, radius, true);
                if (navTris != null)
                    foreach (var t in navTris)
                        SceneBuilders.AddShadedTriangle(scene, t.A, t.B, t.C, t.Flags);

                if (me.LocationId == WorldStateService.Appalachia)
                    DrawCellGrid(scene, pos, radius, navTris);

                // Sim entities, each agent with its last LOS probe.
                foreach (var e in sim.EntitiesNear(me.LocationId, pos, NearbyEntityRange))
                {
                    // Sound and projectile markers carry no facing. Actor markers use the Z facing
                    // and a "(c)" suffix when crouching.
                    switch (e.Kind)
                    {
                        case SimEntityKind.Sound:
                            SceneBuilders.AddActor(scene, e.Position, 0, "sound", new Raylib_cs.Color((byte)80, (byte)220, (byte)220, (byte)255));
                            break;
                        case SimEntityKind.Projectile:
                            SceneBuilders.AddActor(scene, e.Position, 0, "proj", new Raylib_cs.Color((byte)255, (byte)160, (byte)40, (byte)255));
                            break;
                        default:
                            if (e.Actor != null)
                            {
                                SceneBuilders.AddActor(scene, e.Position, e.Facing.Z, e.Actor.Name + (e.Crouching ? " (c)" : ""),
                                    ActorColor(e.Actor, me.EntityId));
                                // Called for every actor entity. Actors without a cached probe
                                // draw nothing.
                                DrawLosProbe(scene, sim, e.Actor);
                            }
                            break;
                    }
                }
                return scene;
            }
            catch { return null; }
        }

        /// <summary>Draws an agent's last cached LOS ray: green line = clear; red = blocked,
        /// with a box at the hit point and a label naming the blocker.</summary>
        private static void DrawLosProbe(Scene3D scene, WorldSim nav, Actor agent)
        {
            // Called before any early return, so it runs for every actor passed in.
            AIDetection.NoteLosProbeViewer();
            var probe = agent?.AI?.Detector?.LastLosProbe;
            if (probe == null) return;

            var delta = probe.To - probe.From;
            var distance = delta.Length();
            // Skips near-zero rays, so the division below never divides by zero.
            if (distance < 0.001f) return;

            if (probe.Clear)
            {
                scene.AddLine(probe.From, probe.To, new Raylib_cs.Color((byte)60, (byte)220, (byte)60, (byte)255));
                return;
            }

            var hitColor = new Raylib_cs.Color((byte)255, (byte)40, (byte)40, (byte)255);
            var dir      = delta / distance;
            // The ray is cast again against the sim to find where it stops. With distance 500 and
            // a stop at 320, the red line ends at 320 with a 12-unit box. A stop within 1 unit of
            // the end instead draws the full line, with the label at its midpoint.
            var blocked  = nav.RayDistance(probe.From, agent!.LocationId, dir, distance);
            var reason   = string.IsNullOrEmpty(probe.Blocker) ? "blocked" : probe.Blocker;
            if (blocked < distance - 1f)
            {
                var hitPoint = probe.From + dir * blocked;
                scene.AddLine(probe.From, hitPoint, hitColor);
                scene.AddWireBox(hitPoint, new Vector3(12f, 12f, 12f), hitColor);
                scene.AddLabel(hitPoint, reason, hitColor);
            }
            else
            {
                scene.AddLine(probe.From, probe.To, hitColor);
                scene.AddLabel((probe.From + probe.To) * 0.5f, reason, hitColor);
            }
        }

        /// <summary>Cell grid lines and labels around the origin, plus a terrain-offset estimate
        /// from flat navmesh triangles compared against sampled terrain height.</summary>
        private static void DrawCellGrid(Scene3D scene, Vector3 origin, float radius,
            IEnumerable<Triangle>? navTris)
        {
            var cellColor = new Raylib_cs.Color((byte)255, (byte)0, (byte)255, (byte)220);
            var center    = origin.ToCell();
            // With radius 8192, `cells` is 3. Lines run from center−3 to center+4 inclusive,
            // bounding 7 cells per axis at the origin's height.
            var cells     = (int)MathF.Ceiling(radius / 4096f) + 1;

            var baseZ = origin.Z;
            var xMin = (center.X - cells) * 4096f;
            var xMax = (center.X + cells + 1) * 4096f;
            var yMin = (center.Y - cells) * 4096f;
            var yMax = (center.Y + cells + 1) * 4096f;
            for (var dx = -cells; dx <= cells + 1; dx++)
            {
                var x = (center.X + dx) * 4096f;
                scene.AddLine(new Vector3(x, yMin, baseZ), new Vector3(x, yMax, baseZ), cellColor);
            }
            for (var dy = -cells; dy <= cells + 1; dy++)
            {
                var y = (center.Y + dy) * 4096f;
                scene.AddLine(new Vector3(xMin, y, baseZ), new Vector3(xMax, y, baseZ), cellColor);
            }
            // Draws 256-unit posts and labels at the four corners of the centre cell.
            for (var i = 0; i <= 1; i++)
                for (var j = 0; j <= 1; j++)
                {
                    var x = (center.X + i) * 4096f;
                    var y = (center.Y + j) * 4096f;
                    var p = new Vector3(x, y, baseZ);
                    scene.AddLine(p, p + new Vector3(0, 0, 256), cellColor);
                    scene.AddLabel(p + new Vector3(0, 0, 256), $"cell {center.X + i},{center.Y + j}", cellColor);
                }

            // Sample up to 200 near-horizontal navmesh centroids and find the cell offset
            // at which terrain height matches them best.
            if (Server76.Logic.ESM.Geometry.TerrainProvider.Instance.Available && navTris != null)
            {
                var sampleCentroids = new List<Vector3>();
                foreach (var t in navTris)
                {
                    // Keeps triangles whose normal is within about 10° of vertical (|Z| > 0.985),
                    // taking at most 200 in enumeration order. A degenerate triangle gives a NaN
                    // normal and fails the test.
                    if (MathF.Abs(Vector3.Normalize(Vector3.Cross(t.B - t.A, t.C - t.A)).Z) > 0.985f)
                        sampleCentroids.Add((t.A + t.B + t.C) / 3f);
                    if (sampleCentroids.Count >= 200)
                        break;
                }

                int bestOffX = 0, bestOffY = 0;
                float bestError = float.MaxValue;
                float terrainH = 0f;
                // Tries all 81 offsets from −4 to 4 on each axis. Each shifts the cell index by
                // one per step and the sample point by 4096 units per step. Offsets with no
                // successful samples are ignored. Strict < keeps the first offset tried among
                // equal errors.
                for (var oy = -4; oy <= 4; oy++)
                    for (var ox = -4; ox <= 4; ox++)
                    {
                        float totalError = 0f;
                        int matched = 0;
                        foreach (var c in sampleCentroids)
                        {
                            var cSim = c.ToCell();
                            if (Server76.Logic.ESM.Geometry.TerrainProvider.Instance.TrySampleHeight(cSim.X + ox, cSim.Y + oy, c.X + (ox * 4096f), c.Y + (oy * 4096f), out terrainH))
                            {
                                totalError += MathF.Abs(terrainH - c.Z);
                                matched++;
                            }
                        }
                        if (matched > 0)
                        {
                            totalError /= matched;
                            if (totalError < bestError) { bestError = totalError; bestOffX = ox; bestOffY = oy; }
                        }
                    }
                // The label appears only when at least one offset matched a sample.
                if (bestError < float.MaxValue)
                    scene.AddLabel(origin + new Vector3(0, 0, 128), $"at cell ({center.X},{center.Y}): terrain offset ({bestOffX},{bestOffY})  err {bestError:0} / {sampleCentroids.Count} tris", cellColor);
            }
        }

        // Overlay factory for the View in 3D driver: navmesh + sim entity markers.
        private Server76.Launcher.Classes.Rendering.Scene3D? BuildTrackerOverlay()
        {
            try
            {
                var world = World;
                var me    = GetTrackedActor(_selEntityId);
                var sim   = world?.WorldSim;
                if (me == null || sim == null) return null;

                var pos   = me.Position;
                var eyeCx = pos + new Vector3(0, 0, 128);
                var scene = new Server76.Launcher.Classes.Rendering.Scene3D { CameraStart = eyeCx };

                // This overlay holds navmesh and markers only: no solid triangles, terrain, grid
                // or LOS rays.
                var nav = sim.GetTriangles(pos, me.LocationId, GetMapRadius(), true);
                if (nav != null)
                    foreach (var t in nav)
                        SceneBuilders.AddShadedTriangle(scene, t.A, t.B, t.C, t.Flags);

                // Sim entities (agents/players/sound/projectiles) in world coordinates.
                foreach (var e in sim.EntitiesNear(me.LocationId, pos, NearbyEntityRange))
                {
                    switch (e.Kind)
                    {
                        case SimEntityKind.Sound:
                            SceneBuilders.AddActor(scene, e.Position, 0, "sound", new Raylib_cs.Color((byte)80, (byte)220, (byte)220, (byte)255));
                            break;
                        case SimEntityKind.Projectile:
                            SceneBuilders.AddActor(scene, e.Position, 0, "proj", new Raylib_cs.Color((byte)255, (byte)160, (byte)40, (byte)255));
                            break;
                        default:
                            if (e.Actor != null)
                                SceneBuilders.AddActor(scene, e.Position, e.Facing.Z, e.Actor.Name + (e.Crouching ? " (c)" : ""),
                                    ActorColor(e.Actor, me.EntityId));
                            break;
                    }
                }
                return scene;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns blue for the selected actor, red for hostile AI and yellow for everything else.
        /// </summary>
        static Raylib_cs.Color ActorColor(Actor a, uint selectedId)
        {
            if (a.EntityId == selectedId) return new Raylib_cs.Color((byte)80, (byte)160, (byte)255, (byte)255);
            if (a.IsAI && a.AI != null && a.AI.Aggression) return new Raylib_cs.Color((byte)220, (byte)60, (byte)60, (byte)255);
            return new Raylib_cs.Color((byte)230, (byte)200, (byte)60, (byte)255);
        }

        // ── Components ──
        public object ComponentsList(uint entityId)
        {
            var actor = GetTrackedActor(entityId);
            if (actor == null) return new { Error = "Entity not found." };

            // Includes components visible to the actor's own session, sorted by resolved name.
            var components = actor.GetComponents(actor.Session, true)
                .Select(item => new
                {
                    ComponentId = item.ComponentReference.Header.ComponentId,
                    Name = ComponentTransformer.GetName(item.ComponentReference.Header.ComponentId)
                })
                .OrderBy(item => item.Name)
                .ToList<object>();
            return new { Components = components };
        }

        public object ComponentDetail(uint entityId, uint componentId)
        {
            var actor = GetTrackedActor(entityId);
            if (actor == null) return new { Error = "Entity not found." };

            foreach (var entry in actor.GetComponents(actor.Session, true))
            {
                if (entry.ComponentReference.Header.ComponentId != componentId) continue;

                // Named members are excluded from the dump. Lines are split on '\n' and rejoined
                // with "\r\n".
                var lines = ObjectToString.ToString(entry.ComponentReference, new List<string>
                {
                    "Header", "ComponentBuffer", "OriginalComponentBuffer", "BitPosition", "BitLength", "BitRemainder",
                    "Priority", "MarkedAsIncomplete", "MarkedAsOvershot", "CompressedLength", "OriginalLength",
                    "HeaderLength", "UseComponentBufferAsOutput", "NoBase"
                }, "", 0, false).Split('\n');
                return new { IsPrivate = entry.IsPrivate, IsUpdated = entry.IsUpdated, NeverSendSelf = entry.NeverSendSelf, Text = string.Join("\r\n", lines) };
            }
            // Reached when the component disappeared between the list call and this detail call.
            return new { Error = "Component no longer present." };
        }

        // ── StoryTeller ──
        public object StoryGetSnapshots()
        {
            var world = World;
            if (world?.StoryTellers == null)
                return new { Waiting = true, Status = "Waiting for WorldState/StoryTellerManager..." };

            var actors = world.StoryTellers.GetDebugSnapshots();
            var labels = new Dictionary<string, string>();
            // Collects each non-zero id once, keyed by its decimal string.
            void Label(uint id)
            {
                if (id != 0 && !labels.ContainsKey(id.ToString()))
                    labels[id.ToString()] = FormLabel(world, id);
            }

            var linkFiles = new Dictionary<string, string>();
            foreach (var actor in actors)
            {
                foreach (var quest in actor.Quests)
                {
                    Label(quest.QuestFormId);
                    linkFiles[quest.QuestFormId.ToString()] = StoryTellerLinkGraph.PathFor(quest.QuestFormId);
                    foreach (var alias in quest.Aliases)
                    {
                        Label(alias.FormId);
                        Label(alias.FilledEntityId);
                        Label(alias.ForcedRef);
                    }
                    foreach (var target in quest.Targets)
                    {
                        foreach (var reference in target.Refs)
                        {
                            Label(reference.Target);
                            Label(reference.LocalTrackingTarget);
                            Label(reference.WorldTrackingTarget);
                        }
                    }
                    foreach (var scene in quest.Scenes)
                        Label(scene.FormId);
                    foreach (var binding in quest.Bindings)
                    {
                        // Bindings without a form id get no label.
                        if (binding.FormId is uint formId)
                            Label(formId);
                    }
                }
            }

            return new { Actors = actors, FormLabels = labels, LinkFiles = linkFiles, DirectoryPath = StoryTellerLinkGraph.DirectoryPath };
        }

        public object StorySaveLinks(JsonElement payload) => SaveLinksCore(payload, false);

        public object StoryEmitLink(JsonElement payload) => SaveLinksCore(payload, true);

        private object SaveLinksCore(JsonElement payload, bool emit)
        {
            var world = World;
            if (world?.StoryTellers == null)
                return new { Error = "StoryTeller manager not available." };

            // These three properties are required, and `GetProperty` throws if one is absent.
            // `editorId` is optional.
            var owningPlayer = payload.GetProperty("owningPlayer").GetUInt32();
            var questFormId  = payload.GetProperty("questFormId").GetUInt32();
            var instanceId   = payload.GetProperty("instanceId").GetUInt32();
            var editorId     = payload.TryGetProperty("editorId", out var editorEl) ? editorEl.GetString() : null;

            // Inferred rows that still match the live inference are not persisted.
            var inferred = (world.StoryTellers.GetDebugSnapshots()
                    .SelectMany(actor => actor.Quests)
                    .FirstOrDefault(q => q.OwningPlayer == owningPlayer && q.QuestFormId == questFormId && q.InstanceId == instanceId)
                    ?.InferredLinks ?? new List<StoryTellerLink>())
                .Select(LinkKey)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The graph holds only the rows submitted in this payload.
            var graph = StoryTellerLinkGraph.Empty(questFormId, editorId);
            foreach (var row in payload.GetProperty("links").EnumerateArray())
            {
                string? Cell(string name) => row.TryGetProperty(name, out var value) ? value.GetString() : null;

                var fromType = Cell("fromType");
                var fromId   = Cell("fromId");
                var toType   = Cell("toType");
                var toId     = Cell("toId");
                // Rows missing any endpoint type or id are dropped without notice.
                if (string.IsNullOrWhiteSpace(fromType) || string.IsNullOrWhiteSpace(fromId) ||
                    string.IsNullOrWhiteSpace(toType) || string.IsNullOrWhiteSpace(toId))
                    continue;

                // Relation defaults to "Linked". Ids of Quest, Scene and Form nodes are normalised
                // to decimal.
                var link = new StoryTellerLink
                {
                    From     = new StoryTellerLinkNode { Type = fromType, Id = NormalizeNodeId(fromType, fromId), Label = Cell("fromLabel") },
                    Relation = string.IsNullOrWhiteSpace(Cell("relation")) ? "Linked" : Cell("relation"),
                    To       = new StoryTellerLinkNode { Type = toType, Id = NormalizeNodeId(toType, toId), Label = Cell("toLabel") },
                    Note     = Cell("note")
                };
                // A row is dropped only when it is marked Inferred and its key still matches a
                // live inferred link (case-insensitive). An edited inferred row gets a new key and
                // is kept.
                if (!string.Equals(Cell("source"), "Inferred", StringComparison.OrdinalIgnoreCase) || !inferred.Contains(LinkKey(link)))
                    graph.Links.Add(link);
            }

            // The save happens before any emit, so an emit call also persists the rows.
            world.StoryTellers.SaveQuestLinks(graph);
            var status = $"Saved {graph.Links.Count} link(s) to {StoryTellerLinkGraph.PathFor(graph.QuestFormId)}";

            if (emit)
            {
                // Without an `emitLink` object, the call still returns the save count.
                if (!payload.TryGetProperty("emitLink", out var linkEl))
                    return new { Saved = graph.Links.Count, Status = "Select a link row to emit." };

                string? Field(string name) => linkEl.TryGetProperty(name, out var value) ? value.GetString() : null;

                var emitted = new StoryTellerLink
                {
                    From     = new StoryTellerLinkNode { Type = Field("fromType"), Id = NormalizeNodeId(Field("fromType"), Field("fromId")), Label = Field("fromLabel") },
                    Relation = string.IsNullOrWhiteSpace(Field("relation")) ? "Linked" : Field("relation"),
                    To       = new StoryTellerLinkNode { Type = Field("toType"), Id = NormalizeNodeId(Field("toType"), Field("toId")), Label = Field("toLabel") },
                    Note     = Field("note")
                };
                // The status reports whether a live StoryTeller accepted the link.
                status = world.StoryTellers.ApplyDebugLink(owningPlayer, questFormId, instanceId, emitted)
                    ? $"Emitted {emitted.From.Type}:{emitted.From.Id} -[{emitted.Relation}]-> {emitted.To.Type}:{emitted.To.Id}"
                    : "No matching live StoryTeller accepted that link.";
            }

            return new { Saved = graph.Links.Count, Status = status };
        }

        /// <summary>
        /// The key covers types, ids, relation, labels and note. Null parts become empty, and a
        /// change to any part makes rows stop matching.
        /// </summary>
        private static string LinkKey(StoryTellerLink? link) =>
            $"{link?.From?.Type}|{link?.From?.Id}|{link?.Relation}|{link?.To?.Type}|{link?.To?.Id}|{link?.From?.Label}|{link?.To?.Label}|{link?.Note}";

        private static bool IsFormIdType(string? type) => type == "Quest" || type == "Scene" || type == "Form";

        /// <summary>
        /// Non-form types keep their raw text. For form types, "0x1A" becomes "26", and text that
        /// cannot be parsed is returned unchanged.
        /// </summary>
        private static string NormalizeNodeId(string? type, string? id)
        {
            if (!IsFormIdType(type))
                return id ?? string.Empty;
            return TryParseFlexibleUInt(id, out var parsed) ? parsed.ToString() : id ?? string.Empty;
        }

        private static bool TryParseFlexibleUInt(string? value, out uint parsed)
        {
            parsed = 0;
            value = (value ?? string.Empty).Trim();
            // Text from " - " onward is dropped, so "0x10 - Foo" parses as 16. Input without a 0x
            // prefix is read as decimal.
            var separator = value.IndexOf(" - ", StringComparison.Ordinal);
            if (separator >= 0)
                value = value.Substring(0, separator).Trim();
            if (string.IsNullOrWhiteSpace(value))
                return false;
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return uint.TryParse(value.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out parsed);
            return uint.TryParse(value, out parsed);
        }

        private static string FormLabel(WorldStateService? world, uint formId)
        {
            // Zero skips every lookup.
            if (formId == 0)
                return "0x00000000";

            string? signature = null, editorId = null, name = null;
            // A failed lookup leaves the pieces null, and the label still contains the hex id.
            try
            {
                var raw = world?.ESM?.GetRawForm(formId);
                signature = raw?.Signature;
                editorId  = raw?.EditorId;
                var form  = world?.DataService?.Get<Server76.Logic.ESM.ESMProcessor.TESForm>(formId);
                // The raw record's editor id wins. The form's is used only when the raw one is
                // null.
                editorId ??= form?.EditorId;
                // The name is read from the processed form first, then from the raw record.
                name = ReadName(form) ?? ReadName(raw);
            }
            catch { }

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(signature))
                parts.Add(signature);
            parts.Add($"0x{formId:X8}");
            if (!string.IsNullOrWhiteSpace(editorId))
                parts.Add("\"" + editorId + "\"");
            // The name is omitted when it equals the editor id, ignoring case. A full label reads
            // `<signature> 0x<id> "<editorId>" (<name>)`.
            if (!string.IsNullOrWhiteSpace(name) && !string.Equals(name, editorId, StringComparison.OrdinalIgnoreCase))
                parts.Add("(" + name + ")");
            return string.Join(" ", parts);
        }

        private static string? ReadName(object? form)
        {
            if (form == null)
                return null;
            // Returns the first public instance property among these names whose value is a
            // non-blank string.
            foreach (var property in new[] { "FullName", "Name", "DisplayName", "displayName", "ShortName" })
            {
                if (form.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public)?.GetValue(form) is string value
                    && !string.IsNullOrWhiteSpace(value))
                    return value;
            }
            return null;
        }
    }
}
