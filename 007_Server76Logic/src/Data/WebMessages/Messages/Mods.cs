/*
 * Serves mod lists and mod file content to clients, either from this server's own world state or
 * from another registered node's world named in the request. Each content route first calls
 * SelectedNode. It returns null when no world header is sent or the header names this server's
 * world, and returns the registered node otherwise. The route then reads from
 * WorldStateService.Mods or from NodeRegistryService.Content accordingly. A separate route lists
 * the worlds that matchmaking offers for the caller's origin.
 */
#nullable disable

using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.WebMessages.Managers;
using Server76.Logic.Data.WebMessages.Models;
using Server76.Logic.Data.WebMessages.Models.Mtx;
using Server76.Logic.Data.WebMessages.Routing;
using Server76.Logic.ModSupport;
using Server76.Logic.MultiNode;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Linq.Expressions;
using static Server76.Logic.Common.Logging;

namespace Server76.Logic.Data.WebMessages.Messages
{
    public class Mods
    {
        /// <summary>
        /// Resolved from the service host on each access.
        /// </summary>
        private WorldStateService worldState => ServiceHost.GetService<WorldStateService>();

        [Route("/mods/list", "get")]
        public HTTPResponsePacket ListEnabledMods(HTTPRequestPacket request)
        {
            var selected = SelectedNode(request);
            if (selected != null)
            {
                // A remote world's accepted content must already be registered. If it is not, the
                // request fails with InvalidDataException instead of falling back to local mods.
                var accepted = ServiceHost.GetService<NodeRegistryService>().Content.Get(
                    selected.Advertisement.NodeId,
                    selected.Advertisement.InstanceId)
                    ?? throw new System.IO.InvalidDataException("Selected world's content is not ready.");
                return new HTTPResponsePacket(Json.Serialize(accepted.Mods));
            }

            var mods = worldState.Mods.GetServerEnabledMods();
            return new HTTPResponsePacket
            {
                Response = Json.Serialize(mods)
            };
        }

        [Route("/s76/worlds", "get")]
        public HTTPResponsePacket Worlds(HTTPRequestPacket request) =>
            new(Json.Serialize(MultiNode.WorldMatchmaking.Available(request.Origin)
                .Select(w => new
                {
                    Id = w.WorldId,
                    w.Advertisement.InstanceId,
                    w.Advertisement.Name,
                    Mode = w.Advertisement.WorldType.ToString(),
                    w.Advertisement.PlayerCount,
                    w.Advertisement.Capacity
                }).ToArray()));

        [Route("/mods/get/?", "post")]
        public HTTPResponsePacket GetEnabledMod(HTTPRequestPacket request)
        {
            // A missing or empty body returns an empty string rather than an error.
            var response = string.Empty;
            if (!string.IsNullOrEmpty(request.Body))
            {
                // The body is read as modName,fileName; any text after a second comma is ignored.
                var items = request.Body.Split(',');
                var modName = items[0];
                var fileName = items[1];

                var selected = SelectedNode(request);
                // File bytes from the local mod store or from the remote node are returned as
                // Base64 text.
                response = System.Convert.ToBase64String(
                    selected == null
                        ? worldState.Mods.GetFileFor(modName, fileName)
                        : ServiceHost.GetService<NodeRegistryService>().Content.ReadFile(
                            selected.Advertisement.NodeId,
                            selected.Advertisement.InstanceId,
                            modName,
                            fileName));
            }

            return new HTTPResponsePacket
            {
                Response = response
            };
        }

        [Route("/s76/content/read", "post")]
        public HTTPResponsePacket ReadContentChunk(HTTPRequestPacket request)
        {
            // A null body or one over 16 KiB (16,384 characters) is refused before deserializing.
            if (request.Body == null || request.Body.Length > 16 * 1024)
                throw new System.IO.InvalidDataException("Invalid content request.");
            var payload = Json.Deserialize<ClientContentRequest>(request.Body)
                ?? throw new System.IO.InvalidDataException("Invalid content request.");
            var selected = SelectedNode(request);
            // A local read first maps the mod and file names to a client file path and fails if
            // they are unknown; a remote read passes the names and offset to the node registry.
            // Either way one chunk starting at payload.Offset is returned as JSON.
            var chunk = selected == null
                ? ClientContentTransfer.Read(worldState.Mods.GetClientFilePath(payload.Mod, payload.File)
                    ?? throw new System.IO.InvalidDataException("Unknown client content file."), payload.Offset)
                : ServiceHost.GetService<NodeRegistryService>().Content.ReadChunk(
                    selected.Advertisement.NodeId, selected.Advertisement.InstanceId,
                    payload.Mod, payload.File, payload.Offset);
            return new HTTPResponsePacket(Json.Serialize(chunk));
        }

        private RegisteredNode SelectedNode(HTTPRequestPacket request)
        {
            // The header name is matched case-insensitively; without it, the request targets this
            // server.
            var selectedValue = request.Headers?.FirstOrDefault(h =>
                string.Equals(h.Key, "x-s76-world-id", StringComparison.OrdinalIgnoreCase)).Value;
            if (selectedValue == null)
                return null;
            // Non-numeric, zero or negative ids such as "abc", "0" or "-3" are rejected.
            if (!int.TryParse(selectedValue, out var worldId) || worldId <= 0)
                throw new System.IO.InvalidDataException("Invalid selected world.");
            var selectedInstance = SessionWorldSelection.ReadInstance(request);
            // For this server's own world, the requested instance is still checked against this
            // server's NodeInstanceId; the method then returns null so callers use local state.
            if (worldId == worldState.WorldID)
            {
                SessionWorldSelection.ValidateInstance(
                    selectedInstance, ServiceHost.GetService<Server>().NodeInstanceId);
                return null;
            }
            // No match raises InvalidDataException. SingleOrDefault also throws if more than one
            // available world shares the id.
            var selected = ServiceHost.GetService<NodeRegistryService>().Registry.GetAvailableWorlds()
                .SingleOrDefault(n => n.WorldId == worldId)
                ?? throw new System.IO.InvalidDataException("Selected world is unavailable.");
            SessionWorldSelection.ValidateInstance(selectedInstance, selected.Advertisement.InstanceId);
            return selected;
        }
    }
}
