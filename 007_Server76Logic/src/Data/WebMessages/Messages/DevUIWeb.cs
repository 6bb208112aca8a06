/*
 * Exposes GET routes for a developer overlay that report on the live world state. Both services
 * are looked up from ServiceHost on every property access rather than stored in fields. The
 * session-based routes look only at the first entry of AccountService.ActiveSessions, so when
 * several sessions exist the answer depends on that collection's order. Failures come back as
 * plain-text bodies starting with "X:" instead of JSON, so callers must check for that prefix
 * before parsing.
 */
using Server76.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.WebMessages.Packets;
using Server76.Logic.Data.WebMessages.Routing;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.DevOverlay;
using System.Globalization;
using System.Linq;

namespace Server76.Logic.Data.WebMessages.Messages
{
    internal class DevUIWeb
    {
        private AccountService accountService => ServiceHost.GetService<AccountService>();
        private WorldStateService worldState => ServiceHost.GetService<WorldStateService>();

        [Route("/DevUI/GetSession", "get")]
        public HTTPResponsePacket HandleAPIKey(HTTPRequestPacket request)
        {
            // With no sessions, FirstOrDefault gives the default pair, whose null Value is how the
            // no-session case is detected.
            var key = accountService.ActiveSessions.FirstOrDefault();
            if (key.Value == null)
            {
                return new HTTPResponsePacket
                {
                    Response = "X:nosess"
                };
            }
            // The checks run in order, so the reply names only the first unmet condition: no
            // session, then client id 0, then an inactive actor.
            if (key.Value.ClientId == 0)
            {
                return new HTTPResponsePacket
                {
                    Response = "X:noclientid"
                };
            }
            if (!key.Value.ActorIsActive)
            {
                return new HTTPResponsePacket
                {
                    Response = "X:actornotactive"
                };
            }
            return new HTTPResponsePacket
            {
                Response = key.Value.ActiveActor.EntityId.ToString()
            };
        }

        [Route("/DevUI/GetEntities", "get")]
        public HTTPResponsePacket GetEntities(HTTPRequestPacket request)
        {
            // Joins with commas the ids of actors whose IsAI is false. With no such actors the
            // body is an empty string, not an X: marker.
            return new HTTPResponsePacket
            {
                Response = string.Join(",", worldState.ActorManager.GetActors().Where(item => item.IsAI == false).Select(item => item.EntityId))
            };
        }

        [Route("/DevUI/InView", "get")]
        public HTTPResponsePacket GetInView(HTTPRequestPacket request)
        {
            var key = accountService.ActiveSessions.FirstOrDefault();
            if (key.Value == null)
            {
                return new HTTPResponsePacket
                {
                    Response = "X:nosess"
                };
            }
            // Unlike HandleAPIKey, this route skips the client id check but also guards against a
            // null ActiveActor.
            if (key.Value.ActorIsActive == false || key.Value.ActiveActor == null)
            {
                return new HTTPResponsePacket
                {
                    Response = "X:actornotactive"
                };
            }
            // On success the body is the JSON of whatever DevUIInView.Gather collects for the
            // session's actor.
            return new HTTPResponsePacket(Json.Serialize(DevUIInView.Gather(worldState, key.Value.ActiveActor)));
        }

        /// <summary>
        /// The actor whose entity id follows the route in hex; X:EntityNotFound when there is none.
        /// </summary>
        [Route("/DevUI/Stats/", "get")]
        public HTTPResponsePacket GetStats(HTTPRequestPacket request)
        {
            // Drops the query string and trailing slashes, then takes the last path segment:
            // "/DevUI/Stats/1A2B/?x=1" gives "1A2B", which parses as hex 6699.
            string hex = request.Url.Split('?')[0].TrimEnd('/');
            hex = hex.Substring(hex.LastIndexOf('/') + 1);
            // Text that is not hex, values wider than 32 bits, unknown ids and null actors all
            // produce the same X:EntityNotFound reply.
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint entityId)
                || !worldState.ActorManager.TryGetActor(entityId, out var actor) || actor == null)
            {
                return new HTTPResponsePacket
                {
                    Response = "X:EntityNotFound"
                };
            }
            // Each component is optional. When one is missing, the model fields drawn from it are
            // null, thanks to the ?. chains, instead of causing a failure.
            var motion = actor.GetComponent<RemoteServerActorMotionComponent>()?.MotionComponent;
            var core = actor.GetComponent<ActorCoreSnapshotComponent>();
            var playerCore = actor.GetComponent<PlayerCoreSnapshotComponent>();
            var behaviour = actor.GetComponent<RemoteServerActorBehaviorComponent>()?.BehaviorComponent;
            // Location shows both ids as "<id> (real <id>)" when ResolveLocation maps the motion's
            // location to a different one, and only the motion's id when the two match.
            uint? realLocation = motion == null ? null : worldState.WorldSim.ResolveLocation(motion.LocationId);
            return new HTTPResponsePacket(Json.Serialize(new DevUIWebStatsModel
            {
                Position = actor.Position.ToString(),
                IsInWater = actor.IsInWater.ToString(),
                CellSpace = motion?.CellSpace.ToString(),
                Cell = motion?.Cell.ToString(),
                Location = motion == null ? null : realLocation != motion.LocationId
                    ? motion.LocationId.ToHex() + " (real " + realLocation.Value.ToHex() + ")"
                    : motion.LocationId.ToHex(),
                Rotation = motion?.Rotation.ToString(),
                Furniture = core?.OccupiedFurnitureId.ToHex(),
                ActorStance = behaviour?.ActorStance.ToString(),
                ActionId = behaviour?.NetAction_ActionId.ToHex(),
                DirectAt = behaviour?.RelativeDirectAtPos.ToString(),
                Transporting = playerCore?.Transporting.ToString(),
                LoadingState = actor.LoadingScreenWaitState.ToString(),
                CampWorkbenchID = playerCore?.CampWorkbenchId.ToHex(),
                DetectionLevel = playerCore?.Detection.ToString()
            }));
        }
    }
}
