/*
 * Sends node control requests to a master server over HTTPS. Each public method posts its payload
 * as JSON to a fixed path under s76/nodes/, puts the node key in a header, and reads back a
 * NodeRegistrationResult. The constructor limits the master to a bare HTTPS origin, and every
 * request URL is built from it.
 */
using System.Net.Http.Json;
using System.Text.Json;
namespace Server76.Logic.MultiNode
{
    public sealed class NodeControlClient
    {
        private readonly HttpClient client; private readonly Uri master; private readonly string key;
        public NodeControlClient(HttpClient client, Uri master, string key)
        {
            ArgumentNullException.ThrowIfNull(client);
            // The path must be exactly / so that relative resolution places each operation beneath
            // the origin; for example, sessions/poll becomes /s76/nodes/sessions/poll on the
            // master host. User info, a query and a fragment are all refused.
            if (master == null || !master.IsAbsoluteUri || master.Scheme != Uri.UriSchemeHttps || !String.IsNullOrEmpty(master.UserInfo) || master.AbsolutePath != "/" || !String.IsNullOrEmpty(master.Query) || !String.IsNullOrEmpty(master.Fragment)) throw new ArgumentException("Master must be an HTTPS origin, for example https://host:2102/.", nameof(master));
            // The key is sent unchanged in a header on every request, so it must be non-blank and
            // at most 1024 characters.
            if (string.IsNullOrWhiteSpace(key) || key.Length > 1024) throw new ArgumentException("A node registration key is required (maximum 1024 characters).", nameof(key));
            this.client = client; this.master = master; this.key = key;
        }
        public Task<NodeRegistrationResult> RegisterAsync(NodeAdvertisement node, CancellationToken token = default) => Send("register", node, token);
        public Task<NodeRegistrationResult> HeartbeatAsync(NodeAdvertisement node, CancellationToken token = default) => Send("heartbeat", node, token);
        public Task<NodeRegistrationResult> UnregisterAsync(NodeLeaseRequest node, CancellationToken token = default) => Send("unregister", node, token);
        public Task<NodeRegistrationResult> PollSessionsAsync(NodeLeaseRequest node, CancellationToken token = default) => Send("sessions/poll", node, token);
        public Task<NodeRegistrationResult> AcknowledgeSessionAsync(SessionTransferAcknowledgement ack, CancellationToken token = default) => Send("sessions/ack", ack, token);
        public Task<NodeRegistrationResult> SaveSessionAsync(SessionSaveUpdate save, CancellationToken token = default) => Send("sessions/save", save, token);
        public Task<NodeRegistrationResult> ReconcileSessionAsync(SessionTransferAcknowledgement checkpoint, CancellationToken token = default) => Send("sessions/reconcile", checkpoint, token);
        public Task<NodeRegistrationResult> PublishContentAsync(NodeContentManifest manifest, CancellationToken token = default) => Send("content/manifest", manifest, token);
        public Task<NodeRegistrationResult> UploadContentAsync(NodeContentChunk chunk, CancellationToken token = default) => Send("content/chunk", chunk, token);
        /// <summary>
        /// A non-success status throws from EnsureSuccessStatusCode, and a JSON null body throws
        /// InvalidOperationException; the token can cancel both the sending and the reading.
        /// </summary>
        private async Task<NodeRegistrationResult> Send<T>(string operation, T value, CancellationToken token)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(master, "s76/nodes/" + operation));
            // Sends the node key with every call.
            request.Headers.Add("x-s76-node-key", key);
            request.Content = new StringContent(JsonSerializer.Serialize(value, WireOptions), System.Text.Encoding.UTF8, "application/json");
            using var response = await client.SendAsync(request, token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<NodeRegistrationResult>(WireOptions, token).ConfigureAwait(false) ?? throw new InvalidOperationException("Master returned an empty node control response.");
        }
        /// <summary>
        /// Web defaults use camelCase property names on output and case-insensitive matching when
        /// reading the response.
        /// </summary>
        private static readonly JsonSerializerOptions WireOptions = new(JsonSerializerDefaults.Web);
    }
}
