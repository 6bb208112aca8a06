/*
 * HTTP control endpoints through which game nodes register, heartbeat and unregister leases,
 * upload content manifests and chunks, poll and acknowledge session transfers, and commit player
 * saves. Every route passes its request to Handle, which authenticates the node-key header,
 * enforces a per-route body size limit, runs the route's handler and serializes the returned
 * NodeRegistrationResult as JSON. Registry and Transfers are looked up from NodeRegistryService on
 * every access. Content routes accept only nodes for which Registry.HasLease is true, while poll
 * and ack accept only nodes that Current finds among the available worlds.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Models;
using Server76.Logic.Data.WebMessages.Managers;
using Server76.Logic.Data.WebMessages.Routing;
using Server76.Logic.MultiNode;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
namespace Server76.Logic.Data.WebMessages.Messages
{
    /// <summary>
    /// WireOptions uses the web defaults, so request bodies bind camelCase, case-insensitive
    /// property names; KeyHeader is the header Handle reads the node credential from.
    /// </summary>
    internal sealed class NodeControl { public const string KeyHeader = "x-s76-node-key"; private static readonly JsonSerializerOptions WireOptions = new(JsonSerializerDefaults.Web);
        /// <summary>
        /// A JSON null body gives a null advertisement, so every log argument uses ?. and
        /// Registry.Register receives it as is; accepted registrations log at INFO and rejected
        /// ones at WARN.
        /// </summary>
        [Route("/s76/nodes/register", "post")]
        public HTTPResponsePacket Register(HTTPRequestPacket request) => Handle(request, body => { var advertisement = System.Text.Json.JsonSerializer.Deserialize<NodeAdvertisement>(body, NodeControl.WireOptions); var result = Registry.Register(advertisement); Logging.Write(result.Ok ? LogLevel.INFO : LogLevel.WARN, "Node registration {0}: source={1}, node={2}, instance={3}, world={4}, name={5}, type={6}, UDP={7}:{8}, ready={9}, players={10}/{11}. {12}", result.Ok ? "accepted" : "rejected", NodeControlLogging.Safe(request.Origin), NodeControlLogging.Safe(advertisement?.NodeId), advertisement?.InstanceId, result.WorldId, NodeControlLogging.Safe(advertisement?.Name), advertisement?.WorldType, NodeControlLogging.Safe(advertisement?.GameHost), advertisement?.UdpPort, advertisement?.Ready, advertisement?.PlayerCount, advertisement?.Capacity, result.Error); return result; });
        /// <summary>
        /// Only rejected heartbeats are logged; accepted ones return silently.
        /// </summary>
        [Route("/s76/nodes/heartbeat", "post")]
        public HTTPResponsePacket Heartbeat(HTTPRequestPacket request) => Handle(request, body => { var advertisement = System.Text.Json.JsonSerializer.Deserialize<NodeAdvertisement>(body, NodeControl.WireOptions); var result = Registry.Heartbeat(advertisement); if (!result.Ok) Logging.Write(LogLevel.WARN, "Node heartbeat rejected: source={0}, node={1}, instance={2}. {3}", NodeControlLogging.Safe(request.Origin), NodeControlLogging.Safe(advertisement?.NodeId), advertisement?.InstanceId, result.Error); return result; });
        /// <summary>
        /// The boolean from Registry.Unregister is wrapped in a result, and the outcome is always
        /// logged at INFO.
        /// </summary>
        [Route("/s76/nodes/unregister", "post")]
        public HTTPResponsePacket Unregister(HTTPRequestPacket request) => Handle(request, body => { var lease = System.Text.Json.JsonSerializer.Deserialize<NodeLeaseRequest>(body, NodeControl.WireOptions); var ok = Registry.Unregister(lease); Logging.Write(LogLevel.INFO, "Node unregister {0}: source={1}, node={2}, instance={3}.", ok ? "accepted" : "rejected", NodeControlLogging.Safe(request.Origin), NodeControlLogging.Safe(lease?.NodeId), lease?.InstanceId); return new NodeRegistrationResult(ok); });
        /// <summary>
        /// requireRunning is true on each lookup, so every access goes through the running
        /// NodeRegistryService.
        /// </summary>
        private static NodeRegistry Registry => ServiceHost.GetService<NodeRegistryService>(requireRunning: true).Registry;
        private static SessionTransferBroker Transfers => ServiceHost.GetService<NodeRegistryService>(requireRunning: true).Transfers;
        /// <summary>
        /// Body limit 4*1024*1024 = 4,194,304 bytes; the reply lists the content the registry still
        /// needs, as returned by Content.Register.
        /// </summary>
        [Route("/s76/nodes/content/manifest", "post")]
        public HTTPResponsePacket ContentManifest(HTTPRequestPacket request) => Handle(request, body => { var manifest = System.Text.Json.JsonSerializer.Deserialize<NodeContentManifest>(body, NodeControl.WireOptions); if(manifest==null||!Registry.HasLease(manifest.NodeId,manifest.InstanceId)){return new NodeRegistrationResult(false,error:"Unknown node lease.");} return new NodeRegistrationResult(true,missingContent:ServiceHost.GetService<NodeRegistryService>(requireRunning:true).Content.Register(manifest)); }, 4*1024*1024);
        /// <summary>
        /// Body limit 512*1024 = 524,288 bytes per chunk; the same lease check as the manifest
        /// route guards the upload.
        /// </summary>
        [Route("/s76/nodes/content/chunk", "post")]
        public HTTPResponsePacket ContentChunk(HTTPRequestPacket request) => Handle(request, body => { var chunk = System.Text.Json.JsonSerializer.Deserialize<NodeContentChunk>(body, NodeControl.WireOptions); if(chunk==null||!Registry.HasLease(chunk.NodeId,chunk.InstanceId)){return new NodeRegistrationResult(false,error:"Unknown node lease.");} ServiceHost.GetService<NodeRegistryService>(requireRunning:true).Content.Upload(chunk); return new NodeRegistrationResult(true); }, 512*1024);
        /// <summary>
        /// Each active transfer is turned into a delivery of captured consumables and season
        /// claims, and deliveries with neither are dropped, so the reply holds pending transfers
        /// plus only non-empty deliveries.
        /// </summary>
        [Route("/s76/nodes/sessions/poll", "post")]
        public HTTPResponsePacket PollSessions(HTTPRequestPacket request) => Handle(request, body => { var lease = System.Text.Json.JsonSerializer.Deserialize<NodeLeaseRequest>(body, NodeControl.WireOptions); if(!Current(lease)) return new NodeRegistrationResult(false,error:"Node is not ready or its lease expired."); var deliveries=Transfers.Active(lease.NodeId,lease.InstanceId).Select(t=>new LiveConsumableDelivery(t.Ticket,MtxConsumables.CaptureForCharacter(t.Payload.Account.Id,t.Payload.PlayerId),SeasonRewardService.Claims(t.Payload.Account.Id))).Where(d=>d.Purchases.Count>0||d.SeasonClaims.Count>0).ToArray(); return new NodeRegistrationResult(true,transfers:Transfers.Pending(lease.NodeId,lease.InstanceId),liveDeliveries:deliveries); }, 16*1024);
        /// <summary>
        /// The ack's node and instance are wrapped in a lease so Current can check readiness before
        /// the ticket is acknowledged.
        /// </summary>
        [Route("/s76/nodes/sessions/ack", "post")]
        public HTTPResponsePacket AcknowledgeSession(HTTPRequestPacket request) => Handle(request, body => { var ack = System.Text.Json.JsonSerializer.Deserialize<SessionTransferAcknowledgement>(body, NodeControl.WireOptions); if(ack==null||!Current(new NodeLeaseRequest(ack.NodeId,ack.InstanceId))) return new NodeRegistrationResult(false,error:"Node lease is not ready."); bool ok=Transfers.Acknowledge(ack.Ticket,ack.NodeId,ack.InstanceId); return new NodeRegistrationResult(ok,error:ok?null:"Transfer is expired or belongs to another node."); }, 16*1024);
        /// <summary>
        /// Node ids match ignoring case and instance ids must be equal, so a lease from an older
        /// instance of the same node fails.
        /// </summary>
        private static bool Current(NodeLeaseRequest? lease) => lease!=null && Registry.GetAvailableWorlds().Any(n=>string.Equals(n.Advertisement.NodeId,lease.NodeId,StringComparison.OrdinalIgnoreCase)&&n.Advertisement.InstanceId==lease.InstanceId);
        /// <summary>
        /// Only a non-empty ticket is required here; the reply carries whatever checkpoint
        /// DiscardUnacceptedCheckpoint returns for that ticket, node and instance.
        /// </summary>
        [Route("/s76/nodes/sessions/reconcile", "post")]
        public HTTPResponsePacket ReconcileSession(HTTPRequestPacket request) => Handle(request, body => { var ack=System.Text.Json.JsonSerializer.Deserialize<SessionTransferAcknowledgement>(body, NodeControl.WireOptions); if(ack==null||string.IsNullOrEmpty(ack.Ticket)) return new NodeRegistrationResult(false,error:"Missing checkpoint identity."); return new NodeRegistrationResult(true,revertCheckpoint:Transfers.DiscardUnacceptedCheckpoint(ack.Ticket,ack.NodeId,ack.InstanceId)); }, 16*1024);
        /// <summary>
        /// WasCommitted makes a resent save with an already committed revision return success
        /// without reapplying it. In the commit callback, season state is applied first, then
        /// either the character is deleted or the player JSON is checked against the transfer's
        /// account and player ids and imported. Handle turns an InvalidDataException that reaches
        /// it into an error carrying its message. The live session's player is replaced only when
        /// its current player id matches. Limit 16 MiB.
        /// </summary>
        [Route("/s76/nodes/sessions/save", "post")]
        public HTTPResponsePacket SaveSession(HTTPRequestPacket request) => Handle(request, body => { var save=System.Text.Json.JsonSerializer.Deserialize<SessionSaveUpdate>(body, NodeControl.WireOptions); if(save==null) return new NodeRegistrationResult(false,error:"Missing save."); if(Transfers.WasCommitted(save.Ticket,save.NodeId,save.InstanceId,save.Revision)) return new NodeRegistrationResult(true); bool ok=Transfers.CommitSave(save.Ticket,save.NodeId,save.InstanceId,save.Revision,save.Release,transfer=>{ SeasonTransferState.Apply(ServiceHost.GetService<PlayerDataService>(requireRunning:true),transfer.Payload.Account.Id,save.Seasons,true); if(save.DeleteCharacter){ uint account=transfer.Payload.Account.Id; uint playerId=transfer.Payload.PlayerId; ServiceHost.GetService<SaveStateService>(requireRunning:true).DeleteTransferredPlayer(transfer); ServiceHost.GetService<AccountService>(requireRunning:true).DeleteTransferredPlayer(transfer); ServiceHost.GetService<AccountService>(requireRunning:true).GetSessionById(account)?.ClearDeletedCharacter(playerId); return; } var player=System.Text.Json.JsonSerializer.Deserialize<Player>(save.PlayerJson, NodeControl.WireOptions); if(player==null || player.AccountId!=transfer.Payload.Account.Id || player.Id!=transfer.Payload.PlayerId) throw new InvalidDataException("Save character ownership mismatch."); ServiceHost.GetService<SaveStateService>(requireRunning:true).ImportPlayer(player.AccountId,player.Id,save.AdventureSaveJson,save.NuclearWinterSaveJson); ServiceHost.GetService<PlayerDataService>(requireRunning:true).Add(player); var session=ServiceHost.GetService<AccountService>(requireRunning:true).GetSessionById(player.AccountId); if(session?.PlayerSession?.Id==player.Id) session.SetPlayerSession(new PlayerSession(player)); }); return new NodeRegistrationResult(ok,error:ok?null:"Save ownership or revision rejected."); }, 16*1024*1024);
        /// <summary>
        /// The default limit is 16*1024 = 16,384 bytes, used by any route that passes none.
        /// </summary>
        private static HTTPResponsePacket Handle(HTTPRequestPacket request, Func<string, NodeRegistrationResult> action, int maxBodySize=16*1024)
        {
            // Shared key from settings, compared with the presented header by
            // NodeAuthentication.Matches.
            string key = Settings.Instance?.NodeRegistrationKey;
            // The loop does not stop at the first match, so with duplicate headers the last one
            // wins.
            string presented = null;
            if (request.Headers != null)
                foreach (var header in request.Headers) if (string.Equals(header.Key, KeyHeader, StringComparison.OrdinalIgnoreCase)) presented = header.Value;
            // The node id is read only from a body within the limit; malformed JSON leaves it
            // null, and it is used only for profile authentication and the rejection log.
            string requestedNode=null;
            // A body the deserializer treats as JSON null also yields a null node id through ?..
            if(request.Body != null && request.Body.Length <= maxBodySize) { try { requestedNode=System.Text.Json.JsonSerializer.Deserialize<NodeLeaseRequest>(request.Body,WireOptions)?.NodeId; } catch(System.Text.Json.JsonException) {} }
            // Host node configuration from the Server service is preferred, falling back to global
            // settings when it yields null.
            var settings=ServiceHost.GetService<Server>(false, true)?.HostNodeConfiguration ?? Settings.Instance;
            // Passing either check admits the request; a rejection is logged with sanitized
            // origin, node and URL.
            if (!NodeAuthentication.Matches(key, presented) && !NodeAuthentication.AcceptsProfile(settings, requestedNode, presented))
            { Logging.Write(LogLevel.WARN,"Node authentication rejected: source={0}, node={1}, route={2}.",NodeControlLogging.Safe(request.Origin),NodeControlLogging.Safe(requestedNode),NodeControlLogging.Safe(request.Url)); return Result(new NodeRegistrationResult(false,error:"Node authentication failed.")); }
            // The size check comes after authentication, so an unauthenticated oversized request
            // gets the authentication error; a null body is rejected while an empty string passes.
            if (request.Body == null || request.Body.Length > maxBodySize) return Result(new NodeRegistrationResult(false, error: "Invalid node request size."));
            // JSON errors, InvalidDataException and the two persistence exceptions become error
            // results; other exceptions propagate to the caller.
            try { return Result(action(request.Body)); }
            catch (System.Text.Json.JsonException) { return Result(new NodeRegistrationResult(false, error: "Malformed node request.")); }
            catch (InvalidDataException ex) { return Result(new NodeRegistrationResult(false, error: ex.Message)); }
            catch (System.IO.IOException) { return Result(new NodeRegistrationResult(false, error: "Could not persist node save; retry required.")); }
            catch (UnauthorizedAccessException) { return Result(new NodeRegistrationResult(false, error: "Could not persist node state; retry required.")); }
        }
        /// <summary>
        /// The reply is serialized with the project's Json helper, not with WireOptions.
        /// </summary>
        private static HTTPResponsePacket Result(NodeRegistrationResult result) => new HTTPResponsePacket(Json.Serialize(result));
    }
}
