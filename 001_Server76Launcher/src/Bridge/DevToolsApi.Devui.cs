/*
 * Serves the DevUI stats panel from one of two sources. When the server runs in this process,
 * `DevuiLocalTick` reads the first account session's actor directly. On a client-only launch,
 * `DevuiRemoteTick` sends text commands over the remote connection relay and parses the replies.
 * Each dependency is checked in turn, and the first one missing is returned as a Ready=false
 * status. The remote path keeps state between ticks: the selected entity, the cached entity list
 * and a countdown that spaces out list refreshes. Both paths turn their in-view data into rows
 * with `BuildInViewRows`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Server76.Common;
using Server76.Logic;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.WebMessages.Packets;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.DevOverlay;

namespace Server76.Launcher.Bridge
{
    // DevUI stats: read locally when the server runs in this process, through the
    // remote relay on a client-only launch.
    public partial class DevToolsApi
    {
        /// <summary>
        /// Entity the remote path reads stats for. 0 means none, and the next remote tick then asks
        /// the server for its session actor. It is set by `DevuiSelectEntity` or from a numeric
        /// GetSession reply.
        /// </summary>
        private uint _devuiSelectedEntity;
        /// <summary>
        /// Remote ticks left before the entity list is fetched again. It starts at 0, so the first
        /// remote tick after a direct `DevuiSelectEntity` refreshes the list at once.
        /// </summary>
        private int _devuiListCountdown;
        /// <summary>
        /// Last known entity list, returned with every remote reply, including the EntityNotFound
        /// reply.
        /// </summary>
        private List<string> _devuiEntities = new();

        /// <summary>
        /// Passing 0 makes the next remote tick run the GetSession lookup again.
        /// </summary>
        public void DevuiSelectEntity(uint entityId) => _devuiSelectedEntity = entityId;

        /// <summary>The DevUI stats RPC: local when the world is visible, the relay otherwise.</summary>
        public async Task<object> DevuiTick()
        {
            if (ClientHelper.ClientOnlyLaunch)
                return await DevuiRemoteTick();
            return DevuiLocalTick();
        }

        object DevuiLocalTick()
        {
            // The checks run from server to world, account service, session, actor and components.
            // The status names the first piece that is still missing.
            if (ServiceHost.GetService<Server76.Logic.Server>(false, true) == null)
                return new { Mode = "local", Ready = false, Status = "Waiting on server.." };

            var world = ServiceHost.GetService<WorldStateService>(false, true);
            if (world == null)
                return new { Mode = "local", Ready = false, Status = "Server found, waiting for worldstate" };

            var accountService = ServiceHost.GetService<AccountService>(false, true);
            if (accountService == null)
                return new { Mode = "local", Ready = false, Status = "Worldstate up! waiting for first account session" };

            // Takes whichever session the dictionary yields first. An empty dictionary yields a
            // default pair whose Value is null, which the next check catches.
            AccountSession? session = accountService.ActiveSessions.FirstOrDefault().Value;
            if (session == null)
                return new { Mode = "local", Ready = false, Status = "Account service found!, awaiting session" };

            var actor = session.ActiveActor;
            if (actor == null)
                return new { Mode = "local", Ready = false, Status = "Session found, awaiting active actor" };
            // An actor whose session exists but is not yet active is reported before the
            // disconnect check. A null session falls through to the disconnect branch.
            if (actor.Session != null && !actor.Session.ActorIsActive)
                return new { Mode = "local", Ready = false, Status = "Active actor found! Awaiting active state" };
            if (actor.Disabled || actor.Session == null || actor.Session.IsDisconnected)
                return new { Mode = "local", Ready = false, Status = "Actor disconnected - awaiting session" };

            var motion    = actor.GetComponent<RemoteServerActorMotionComponent>()?.MotionComponent;
            var core      = actor.GetComponent<ActorCoreSnapshotComponent>();
            var playerCore = actor.GetComponent<PlayerCoreSnapshotComponent>();
            var behaviour = actor.GetComponent<RemoteServerActorBehaviorComponent>()?.BehaviorComponent;
            // All four components are read when the stats are built, so any missing one keeps the
            // panel not ready.
            if (motion == null || core == null || playerCore == null || behaviour == null)
                return new { Mode = "local", Ready = false, Status = "Awaiting actor components.." };

            // When the world sim maps the motion location to another id, both are shown, as
            // "<motion> (real <resolved>)".
            var realLocation = world.WorldSim.ResolveLocation(motion.LocationId);
            var stats = new
            {
                Position        = actor.Position.ToString(),
                InWater         = actor.IsInWater.ToString(),
                CellSpace       = motion.CellSpace.ToString(),
                Cell            = motion.Cell.ToString(),
                Location        = realLocation != motion.LocationId
                                      ? motion.LocationId.ToHex() + " (real " + realLocation.ToHex() + ")"
                                      : motion.LocationId.ToHex(),
                Rotation        = motion.Rotation.ToString(),
                Furniture       = core.OccupiedFurnitureId.ToHex(),
                ActorStance     = behaviour.ActorStance.ToString(),
                ActionId        = behaviour.NetAction_ActionId.ToHex(),
                DirectAt        = behaviour.RelativeDirectAtPos.ToString(),
                Transporting    = playerCore.Transporting.ToString(),
                LoadingState    = actor.LoadingScreenWaitState.ToString(),
                CampWorkbenchId = playerCore.CampWorkbenchId.ToHex(),
                DetectionLevel  = playerCore.Detection.ToString()
            };

            InViewModel? inView = null;
            // A failure here is only logged. The reply is still Ready, with InView null.
            try { inView = DevUIInView.Gather(world, actor); }
            catch (Exception e)
            {
                Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.Warning, "DevUI in-view gather error: {0}", e);
            }

            return new
            {
                Mode = "local",
                Ready = true,
                Status = "Ready! " + actor.EntityId.ToHex(),
                Stats = stats,
                InView = BuildInViewRows(inView)
            };
        }

        async Task<object> DevuiRemoteTick()
        {
            // A missing client instance is treated the same as a missing relay.
            var relay = ClientHelper.Instance?.RemoteConnectionRelay;
            if (relay == null)
                return new { Mode = "remote", Ready = false, Status = "Client launch.. waiting for remote worldstate" };
            if (!relay.Connected)
                return new { Mode = "remote", Ready = false, Status = "Awaiting relay connection.." };

            string result;

            // Nothing selected yet → ask the server which entity it sees as our session
            // actor. A bare entity id reply means everything is active; anything else is
            // an intermediate state word (nosess / noclientid / actornotactive).
            if (_devuiSelectedEntity == 0)
            {
                result = await relay.WriteRemote("DevUI/GetSession");
                switch (result)
                {
                    case "X:nosess":
                        return new { Mode = "remote", Ready = false, Status = "Awaiting session.." };
                    case "X:noclientid":
                        return new { Mode = "remote", Ready = false, Status = "Awaiting network client id.." };
                    case "X:actornotactive":
                        return new { Mode = "remote", Ready = false, Status = "Awaiting actor active state." };
                    default:
                        // The GetSession reply is parsed as a decimal uint. That id seeds the list
                        // in "0x" form, and the countdown is reset to 10 so the full list is not
                        // fetched straight away.
                        if (uint.TryParse(result, out var entityId))
                        {
                            _devuiSelectedEntity = entityId;
                            _devuiEntities = new List<string> { "0x" + entityId.ToHex() };
                            _devuiListCountdown = 10;
                            break;
                        }
                        // Any other reply is shown as-is in the status.
                        return new { Mode = "remote", Ready = false, Status = "Response: " + result };
                }
            }

            var selected = _devuiSelectedEntity;
            // The stats request carries the id through `ToHex`, although GetSession returned it in
            // decimal.
            result = await relay.WriteRemote("DevUI/Stats/" + selected.ToHex());
            // The selection is kept, so each later tick queries the same id until
            // `DevuiSelectEntity` changes it.
            if (result == "X:EntityNotFound")
                return new { Mode = "remote", Ready = false, Status = $"Entity {selected} NOT found!", Entities = _devuiEntities };

            DevUIWebStatsModel? stats = null;
            // If parsing fails, stats stays null. The reply then says Ready=false while Status
            // still reads "Active".
            try { stats = Json.Deserialize<DevUIWebStatsModel>(result); }
            catch { /* reported as not ready below */ }

            InViewModel? inView = null;
            var inViewRaw = "";
            // A relay or parse failure leaves inView null, and the InView rows are omitted this
            // tick.
            try { inViewRaw = await relay.WriteRemote("DevUI/InView"); inView = Json.Deserialize<InViewModel>(inViewRaw); }
            catch { /* next tick retries */ }

            // The countdown is decremented first. After a reset to 10, the fetch runs on the tenth
            // call from the reset (the call that resets counts as the first).
            if (--_devuiListCountdown <= 0)
            {
                _devuiListCountdown = 10;
                try
                {
                    var entities = await relay.WriteRemote("DevUI/GetEntities");
                    // Comma-separated ids with empty pieces dropped. If the request throws, the
                    // previous list stays.
                    _devuiEntities = entities.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
                }
                catch { }
            }

            return new
            {
                Mode = "remote",
                Ready = stats != null,
                Status = "Active, " + selected,
                SelectedEntity = selected,
                Entities = _devuiEntities,
                Stats = stats == null ? null : new
                {
                    Position = stats.Position, InWater = stats.IsInWater, CellSpace = stats.CellSpace,
                    Cell = stats.Cell, Location = stats.Location, Rotation = stats.Rotation, Furniture = stats.Furniture,
                    ActorStance = stats.ActorStance, ActionId = stats.ActionId, DirectAt = stats.DirectAt,
                    Transporting = stats.Transporting, LoadingState = stats.LoadingState, CampWorkbenchId = stats.CampWorkbenchID,
                    DetectionLevel = stats.DetectionLevel
                },
                InView = BuildInViewRows(inView)
            };
        }

        /// <summary>
        /// Returns null when there is no model or no entries. Kind 2 maps to Player, 1 to NPC and
        /// anything else to Object. Distance is measured from the eye point and rounded to whole
        /// units: eye (0,0,0) and entry (3,4,0) give 5.
        /// </summary>
        static object? BuildInViewRows(InViewModel? model)
        {
            if (model?.Entries == null) return null;
            var eye = new Vector3(model.EyeX, model.EyeY, model.EyeZ);
            return new
            {
                Instanced = model.Instanced,
                Entries = model.Entries.Select(it => new
                {
                    Name = it.Name ?? "",
                    FormId = it.FormId.ToString("X8"),
                    RefId = it.RefId.ToString("X8"),
                    EntityId = it.EntityId.ToString("X8"),
                    Kind = it.Kind == 2 ? "Player" : it.Kind == 1 ? "NPC" : "Object",
                    Distance = MathF.Round(Vector3.Distance(eye, new Vector3(it.X, it.Y, it.Z)), 0)
                }).ToList()
            };
        }
    }
}
