/*
 * Serves a group of HTTP routes for a game client: liveness and health probes, a service-discovery
 * document, a notification capability list, JWKS and OpenID documents, and intake of client error
 * reports, log data, incident reports and bulk telemetry events. Each public method marked with
 * Route answers one path and verb and returns an HTTPResponsePacket. ReturnDDSFile instead builds
 * raw response bytes for texture requests, falling back to converting an ordinary image file and
 * caching the result by source path and modification time. Telemetry events carry ordered JSON
 * arrays, which are decoded by position into the small data classes at the bottom. Apart from that
 * cache and the account notification on a logout log event, the handlers keep no state of their
 * own.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.WebMessages.Managers;
using Server76.Logic.Data.WebMessages.Routing;
using Server76.Logic.ESM.Raw;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace Server76.Logic.Data.WebMessages.Messages
{
    class Systems
    {
        /// <summary>
        /// Resolves the MTXManager from ServiceHost on every access rather than holding a
        /// reference, so the JWKS and OpenID routes always use whatever instance the host currently
        /// registers.
        /// </summary>
        private static MTXManager Mtx
        {
            get
            {
                return ServiceHost.GetService<MTXManager>();
            }
        }

        /// <summary>
        /// Answers the ping with an empty octet-stream body, so the client only learns that the
        /// server is reachable.
        /// </summary>
        [Route("/ping", "get")]
        public HTTPResponsePacket GetPingRequest(HTTPRequestPacket request)
        {
            return new HTTPResponsePacket("") { MimeType = "application/octet-stream" };
        }

        /// <summary>
        /// Conversion cache shared by every instance for the life of the process, keyed by the full
        /// path of the source image. The value pairs the source file's last-write time in UTC ticks
        /// with the DDS bytes. Being concurrent lets simultaneous texture requests read and replace
        /// entries without extra locking.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (long ts, byte[] data)> DdsConversionCache = new();
        /// <summary>
        /// Searched in this order, so when several source images share a base name the earliest
        /// extension wins: with both foo.png and foo.jpg present, foo.dds is built from foo.png.
        /// </summary>
        private static readonly string[] ConvertibleExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tga", ".webp" };

        /// <summary>
        /// Builds a complete HTTP response as bytes for a DDS texture request. A file already in
        /// the dds folder under the server data path is preferred; otherwise a convertible image
        /// with the same base name is encoded; failing both, a 404 is logged and returned. The
        /// caller's headers dictionary is passed on to the response builder and gains the
        /// attachment header on success.
        /// </summary>
        public byte[] ReturnDDSFile(Dictionary<string, string> headers, string url)
        {
            byte[] incomingBuffer;
            // Keeps only the final path segment, so directory parts of the URL never reach the
            // file lookup. For "/textures/foo.dds?v=2" this yields "foo.dds?v=2", and the query
            // cut below leaves "foo.dds".
            var ddsFileName = Path.GetFileName(url);
            var queryStart = ddsFileName.IndexOf('?');
            if (queryStart >= 0)
            {
                ddsFileName = ddsFileName.Substring(0, queryStart);
            }
            var ddsDir = Path.Combine(Settings.Instance.ServerDataPath, "dds");
            var path = Path.Combine(ddsDir, ddsFileName);

            if (File.Exists(path))
            {
                // Dictionary.Add throws if the caller already put a Content-Disposition entry in
                // headers, so this header must be left to this method.
                headers.Add("Content-Disposition", "attachment; filename=\"" + ddsFileName + "\"");
                // The stream stays open only while GetHttpResponse reads it into the returned
                // buffer.
                using (var ddsStream = System.IO.File.OpenRead(path))
                {
                    incomingBuffer = HTMLHelpers.GetHttpResponse(200, "image/vnd.ms-dds", ddsStream, false, headers);
                }
            }
            else if (TryGetConvertedDds(ddsDir, ddsFileName, out var ddsBytes))
            {
                // The same download header as for a file on disk, so the client cannot tell a
                // converted texture from a stored one.
                headers.Add("Content-Disposition", "attachment; filename=\"" + ddsFileName + "\"");
                using (var ddsStream = new System.IO.MemoryStream(ddsBytes))
                {
                    incomingBuffer = HTMLHelpers.GetHttpResponse(200, "image/vnd.ms-dds", ddsStream, false, headers);
                }
            }
            else
            {
                Logging.Write(LogLevel.Warning, "HTTP;DDS Image - 404 for {0}", url);
                // A null stream gives a 404 with no body content.
                incomingBuffer = HTMLHelpers.GetHttpResponse(404, "text/html", null, false, headers);
            }
            return incomingBuffer;
        }

        /// <summary>
        /// Produces DDS bytes for a requested .dds name by finding a same-named image in the dds
        /// folder and encoding it, reusing the cached result while the source is unchanged. Returns
        /// false for a non-.dds name, when no source image exists, when the encoder returns null,
        /// or on any exception, and each of these ends in a 404 in ReturnDDSFile.
        /// </summary>
        private static bool TryGetConvertedDds(string ddsDir, string ddsFileName, out byte[] dds)
        {
            dds = null;
            // Only .dds requests are converted; a request for "foo.png" that is missing from disk
            // goes straight to the 404 path.
            if (!ddsFileName.EndsWith(".dds", StringComparison.OrdinalIgnoreCase))
                return false;

            var baseName = Path.GetFileNameWithoutExtension(ddsFileName);
            string sourceFile = null;
            foreach (var ext in ConvertibleExtensions)
            {
                var candidate = Path.Combine(ddsDir, baseName + ext);
                if (File.Exists(candidate))
                {
                    sourceFile = candidate;
                    break;
                }
            }
            if (sourceFile == null)
                return false;

            try
            {
                // The modification time serves as the cache version: editing or replacing the
                // source image changes these ticks and forces a fresh encode on the next request.
                long sourceTs = File.GetLastWriteTimeUtc(sourceFile).Ticks;

                // Return cached conversion if the source file hasn't changed
                if (DdsConversionCache.TryGetValue(sourceFile, out var cached) && cached.ts == sourceTs)
                {
                    dds = cached.data;
                    // Cache entries are only written with a non-null result, so a hit here always
                    // reports success.
                    return dds != null;
                }

                // The whole source file is read into memory and handed to the encoder; a null
                // result means the encoder could not handle the image.
                var result = DdsEncoder.EncodeToDds(File.ReadAllBytes(sourceFile));
                if (result == null)
                {
                    Logging.Write(LogLevel.Warning, "HTTP;DDS Image - failed to convert {0} to DDS", sourceFile);
                    // Failed conversions are not cached, so the same source is read and encoded
                    // again on every later request for it.
                    return false;
                }
                // Overwrites any older entry for this path, so at most one converted version per
                // source file is kept.
                DdsConversionCache[sourceFile] = (sourceTs, result);
                Logging.Write(LogLevel.Information, "HTTP;DDS Image - converted {0} to DDS ({1} bytes)", Path.GetFileName(sourceFile), result.Length);
                dds = result;
                return true;
            }
            catch (Exception ex)
            {
                // Covers I/O and encoder exceptions alike; the request then falls through to the
                // 404 response instead of failing.
                Logging.Write(LogLevel.Warning, "HTTP;DDS Image - conversion error for {0}: {1}", sourceFile, ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Logs a client error report whose error field is a dot-separated list of positional
        /// codes, decoded into ErrorData and logged next to the last routed call. The reply is
        /// always the empty OK message, whether or not the body parsed.
        /// </summary>
        [Route("/log/collect_errordata", "post")]
        public HTTPResponsePacket LogCollectError(HTTPRequestPacket request)
        {
            Logging.Write(LogLevel.Warning, "LogError called Last method: {0} - body: {1}", WebRoutingService.LastCall, request.Body);
            var errorMessage = Server76.Common.Json.Deserialize<ErrorMessage>(request.Body);

            if (errorMessage != null)
            {
                // Parts are assigned by position: "1.2.3.X.404.0.1A.2B.7.1000" sets Unknown0=1,
                // Unknown1=2, ErrorType=3, Code="X", HttpResponseCode=404, MessageResponseCode=0,
                // the two enum fields from hex 1A and 2B, ClientRequestId=7 and the time. Missing
                // trailing parts keep their defaults and parts after the tenth are ignored. A
                // non-numeric part makes int.Parse or long.Parse throw FormatException, which
                // escapes this method.
                var codes = errorMessage.error.Split('.');
                var errorData = new ErrorData();
                var i = 0;
                foreach (var code in codes)
                {
                    switch (i)
                    {
                        case 0:
                            errorData.Unknown0 = int.Parse(code);
                            break;
                        case 1:
                            errorData.Unknown1 = int.Parse(code);
                            break;
                        case 2:
                            errorData.ErrorType = int.Parse(code);
                            break;
                        case 3:
                            // The fourth part is kept as text and never parsed.
                            errorData.Code = code;
                            break;
                        case 4:
                            errorData.HttpResponseCode = int.Parse(code);
                            break;
                        case 5:
                            errorData.MessageResponseCode = int.Parse(code);
                            break;
                        case 6:
                            errorData.ErrorCode = ParseErrorCode(code);
                            break;
                        case 7:
                            errorData.ErrorTypeID = ParseErrorCode(code);
                            break;
                        case 8:
                            errorData.ClientRequestId = int.Parse(code);
                            break;
                        case 9:
                            // The tenth part is milliseconds since the Unix epoch in UTC, shown in
                            // server local time: "1000" becomes 1970-01-01 00:00:01 UTC converted
                            // to the local zone.
                            errorData.TimeStamp = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(long.Parse(code)).ToLocalTime();
                            break;
                        default:
                            break;
                    }
                    i++;
                }
                Logging.Write(LogLevel.Warning, "LogError called - Last method: {0} - Error Data: {1}", WebRoutingService.LastCall, errorData.ToString());
            }

            return new HTTPResponsePacket(WebRoutingService.EmptyOkMessage);
        }

        /// <summary>
        /// Reads the text as base 16, so "1A" gives 26, and casts that number to ErrorCodeEnum
        /// without checking that it names a defined member.
        /// </summary>
        private static ErrorCodeEnum ParseErrorCode(string error) {
            return (ErrorCodeEnum)Convert.ToInt64(error, 16);
        }

        /// <summary>
        /// HEAD health probe answered with an empty body.
        /// </summary>
        [Route("/regionalgateway/bps/healthcheck", "head")]
        public HTTPResponsePacket HealthCheck(HTTPRequestPacket request)
        {
            return new HTTPResponsePacket("");
        }

        /// <summary>
        /// Returns a fixed JSON list of notification subsystems with their ids; nothing in it
        /// depends on the request.
        /// </summary>
        [Route("/notification/v1/system", "get")]
        public HTTPResponsePacket GetNotificationCapabilities(HTTPRequestPacket request)
        {
            Logging.Write(LogLevel.Information, "Notification system request");
            var response = Server76.Common.Json.Serialize(new
            {
                code = 18000,
                response = new[]
                {
                    new {id = 16479, name = "Friend", description = "Friend system"},
                    new {id = 4334, name = "GSP", description = "GSP Python Core: Profiles, Achievements, Leaderboards"},
                    new {id = 1219, name = "Matchmaking", description = "Matchmaking"},
                    new {id = 24697, name = "nat_traversal", description = "NAT Traversal"},
                    new {id = 11727, name = "Presence", description = "Presence system"},
                    new {id = 14301, name = "VCCS", description = "Virtual Currency"},
                }
            });

            return new HTTPResponsePacket(response);
        }

        /// <summary>
        /// Builds the service-discovery document. Every service URL is the client-reachable base
        /// URI derived from the request's origin plus a fixed path, and every entry carries the
        /// same certificate public key, so the client is pointed back at this server for all listed
        /// services.
        /// </summary>
        [Route("/titlestorage/config", "get")]
        public HTTPResponsePacket GenerateTitleConfiguration(HTTPRequestPacket request)
        {
            var publicKey = Certification.PublicKey;

            Logging.Write(LogLevel.Information, "Title storage download req");

            var response = Server76.Common.Json.Serialize(new
            {
                regions = new object[]
                {
                    new
                    {
                        services = new[] { new { pubkey = publicKey, name = "bps-gatewayreg", url = NetworkHelper.GetAccessableURI(request.Origin) + "/services/bpsgatewayreg" } },
                        ping_url = NetworkHelper.GetAccessableURI(request.Origin) + "/services/bpsgatewayreg",
                        id = 2
                    }
                },
                @global = new
                {
                    services = new[]
                    {
                        new { pubkey = publicKey, name = "bps-loginqueue", url = NetworkHelper.GetAccessableURI(request.Origin) + "/global/bpsloginqueue" },
                        new { pubkey = publicKey, name = "bps-gateway", url = NetworkHelper.GetAccessableURI(request.Origin) + "/global/bpsgateway" },
                        new { pubkey = publicKey, name = "bps-bigateway", url = NetworkHelper.GetAccessableURI(request.Origin) + "/global/bpsbigateway" },
                        new { pubkey = publicKey, name = "bps-pushy", url = NetworkHelper.GetAccessableURI(request.Origin) + "/global/bpsbigateway" },
                    }
                },
                matchmakers = new[]
                {
                    new
                    {
                        // The matchmaker and its single region both use id 2, the same id as the
                        // region entry above.
                        pubkey = publicKey,
                        url = NetworkHelper.GetAccessableURI(request.Origin) + "/matchmakers/match",
                        id = 2,
                        regions = new[]
                        {
                            new
                            {
                                ping_url = NetworkHelper.GetAccessableURI(request.Origin) + "/matchmakers/ping",
                                id = 2
                            }
                        }
                    }
                }
            });

            return new HTTPResponsePacket(response);
        }

        /// <summary>
        /// HEAD ping for the matchmaker; the ping_url in the title configuration document points
        /// here.
        /// </summary>
        [Route("/matchmakers/ping", "head")]
        public HTTPResponsePacket MatchmakerPing(HTTPRequestPacket request)
        {
            return new HTTPResponsePacket();
        }
        /// <summary>
        /// Handles client log events. Always replies with the empty OK response. Bodies that are
        /// empty, fail to deserialize, or carry product_id 27 are dropped without logging; a logout
        /// event tells AccountService that the account identified by the payload's buid has left;
        /// game_start is ignored; any other event type is only logged.
        /// </summary>
        [Route("/log/v3/collect_logdata", "post")]
        public HTTPResponsePacket LogCollectV3(HTTPRequestPacket request)
        {
            if (request.Body.Length > 0)
            {
                var v3Packet = Server76.Common.Json.Deserialize<Packets.LogDataV3Packet>(request.Body);
                if(v3Packet == null)
                {
                    return new HTTPResponsePacket(WebRoutingService.EmptyOkResponse);
                }
                if (v3Packet.product_id == 27)
                    return new HTTPResponsePacket(WebRoutingService.EmptyOkResponse);

                switch (v3Packet.event_type)
                {
                    case "game_start":
                        break;
                    case "logout":
                        // Guid.Parse throws FormatException if buid is not a GUID string, so a
                        // malformed logout event fails the request instead of being acknowledged.
                        ServiceHost.GetService<AccountService>().NotifyExit(Guid.Parse(v3Packet.logdata.payload.buid));
                        break;
                    default:
                        Logging.Write(LogLevel.Information, "LogData v3 called :: event {0}, buid {1}", v3Packet.event_type, v3Packet.logdata.payload.buid);
                        break;
                }
            }

            return new HTTPResponsePacket(WebRoutingService.EmptyOkResponse);
        }

        [Route("/.well-known/jwks.json", "get")]
        public HTTPResponsePacket JWKSRequest(HTTPRequestPacket request)
        {
            Logging.Write(LogLevel.Information, "JWKS requested");
            return new HTTPResponsePacket(Mtx.SerializeJwks());
        }

        [Route("/.well-known/openid-configuration", "get")]
        public HTTPResponsePacket GetOpenIdConfig(HTTPRequestPacket request)
        {
            Logging.Write(LogLevel.Information, "Open ID Config requested");
            return new HTTPResponsePacket(Mtx.SerializeOpenIdConfig());
        }

        [Route("/gateway/bps/pub/cs/incident", "post")]
        public HTTPResponsePacket HandleIncident(HTTPRequestPacket request)
        {
            Logging.Write(LogLevel.Information, "Incident report: {0}", request.Body);
            var response = Server76.Common.Json.Serialize(new CSIncident {id = 123456});
            return new HTTPResponsePacket(response);
        }

        // Bulk Event tracking

        [Route("/bigateway/bps/pub/bi/session/event/bulk", "post")]
        public HTTPResponsePacket BiGatewayLog(HTTPRequestPacket request)
        {
            var biSessionHeader = request.Headers["x-bps-bi-session"];
            var originatingClient = request.Origin;
            Logging.Write(LogLevel.Information, "Bulk event: {0}", request.Body);

            var bpsEvents = Server76.Common.Json.Deserialize<BPSBulkEvents>(request.Body);

            foreach (var bpsEvent in bpsEvents.Events)
            {
                HandleBPSEvent(bpsEvent, biSessionHeader, originatingClient);
            }

            return new HTTPResponsePacket(WebRoutingService.EmptyOkResponse);
        }

        /// <summary>
        /// Dispatches one telemetry event by its exact, case-sensitive name. Most names only
        /// produce a log line naming the client; the hardware, region stats and team join events
        /// first decode their positional payload and log it as JSON. Names not listed fall to the
        /// default branch, which logs the name as unhandled.
        /// </summary>
        private void HandleBPSEvent(BPSBulkEvent bpsevent, object accountSession, string originatingClient)
        {
            switch(bpsevent.Event)
            {
                case "ClientPerformancev7":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server of performance.", originatingClient);
                    break;
                case "ClientHitchingv3":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server of Hitching?", originatingClient);
                    break;
                case "ClientHardwareSpecificationv2":
                // Both versions of the hardware event share one decoder, so their payloads are
                // read by the same positions.
                case "ClientHardwareSpecificationv3":
                    var bpsHardware = ParseClientHardware(bpsevent);
                    Logging.Write(LogLevel.Information, "Client {0} has notified server of hardware specs. {1}", originatingClient, Server76.Common.Json.Serialize(bpsHardware));
                    break;
                case "ClientStartupv1":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server that it has started.", originatingClient);
                    break;
                case "ClientShutdownv2":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server that it is shutting down.", originatingClient);
                    break;
                case "ClientRegionStatsv1":
                    var regionStats = ParseClientRegionStats(bpsevent);
                    Logging.Write(LogLevel.Information, "Client {0} has notified server of region stats. {1}", originatingClient, Server76.Common.Json.Serialize(regionStats));
                    break;
                case "ClientCellStateChangev2":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server of cell state change.", originatingClient);
                    break;
                case "PhotomodeSessionv2":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server that is in photomode.", originatingClient);
                    break;
                case "PhotomodePhotoTakenv3":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server that has taken a photo.", originatingClient);
                    break;
                case "MTXStorePurchasev6":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server that it has purchased an item in the Atomic Shop.", originatingClient);
                    break;
                case "MTXStoreSessionv5":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server that it has entered the Atomic Shop.", originatingClient);
                    break;
                case "MTXItemInspectedv4":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server that it has inspected an item in the Atomic Shop.", originatingClient);
                    break;
                case "MTXItemFavoritedv1":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server that it has favorited an item in the Atomic Shop.", originatingClient);
                    break;
                case "SplashSessionv2":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server of Splash Session?", originatingClient);
                    break;
                case "MMRequestOpenv1":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server that it has started a matchmatching request.", originatingClient);
                    break;
                case "MMRequestCompletev1":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server that it has completed a matchmatching request.", originatingClient);
                        break;
                case "MMInitializedConnectionv1":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server that it has initialized a matchmatching request.", originatingClient);
                        break;
                case "MMFullyConnectedv1":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server that it has fully connected a matchmatching request.", originatingClient);
                        break;  
                case "FO1MembershipUpsellv1":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server that it has requested a FO1st Membership", originatingClient);
                        break;
                case "ChallengeMenuSessionv1":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server that it has entered the challenge menu.", originatingClient);
                        break;
                case "WorldTeamInvitationSentv1":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server that it has sent a team invitation.", originatingClient);
                    break;
                case "WorldTeamJoinv1":
                    var teamEvent = ParseWorldTeamJoin(bpsevent);
                    Logging.Write(LogLevel.Information, "Client {0} has notified server that it has joined a team. {1}", originatingClient, Server76.Common.Json.Serialize(teamEvent));
                    break;
                case "ChallengePassBoardSessionv1":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server that it has started a challenge pass board session.", originatingClient);
                    break;
                case "ChallengePassBoardInteractionv1":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server that it has interacted with the challenge pass board.", originatingClient);
                    break;
                case "ClientConsoleCommandv1":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server that it has executed a console command.", originatingClient);
                    break;
                case "ClientGraphicsSettingsv3":
                    Logging.Write(LogLevel.Information, "Client {0} has notified server that it has executed a console command.", originatingClient);
                    break;
                default:
                    Logging.Write(LogLevel.Information, "Client {0} has notified server of an event type [{1}] that is unhandled.", originatingClient, bpsevent.Event.ToString());
                    break;
            }
        }

        /// <summary>
        /// Decodes a team join payload by position: lobby id, a flag, team type, a second flag,
        /// then lobby leader id. Extra elements are ignored and missing ones leave defaults. A
        /// JsonElement of the wrong kind makes GetInt64 or GetBoolean throw
        /// InvalidOperationException.
        /// </summary>
        private BPSTeamJoin ParseWorldTeamJoin(BPSBulkEvent Event)
        {
            BPSTeamJoin clientRegionStats = new BPSTeamJoin();
            int i = 0;
            foreach (var data in Event.Payload)
            {
                switch (i)
                {
                    case 0:
                        clientRegionStats.lobbyid = data.GetInt64();
                        break;
                    case 1:
                        clientRegionStats.UnknownBool1 = data.GetBoolean();
                        break;
                    case 2:
                        clientRegionStats.TeamType = data.GetInt64();
                        break;
                    case 3:
                        clientRegionStats.UnknownBool2 = data.GetBoolean();
                        break;
                    case 4:
                        clientRegionStats.lobbyleaderID = data.GetInt64();
                        break;
                }

                i++;
            }

            return clientRegionStats;
        }

        /// <summary>
        /// Decodes a hardware payload by position into seventeen fields (indices 0 through 16).
        /// Extra elements are ignored and missing ones leave defaults. An element of the wrong JSON
        /// kind makes its getter throw.
        /// </summary>
        private BPSClientHardware ParseClientHardware(BPSBulkEvent Event)
        {
            BPSClientHardware clientHardwareSpecs = new BPSClientHardware();
            int i = 0;
            foreach (var data in Event.Payload)
            {
                switch (i)
                {
                    case 0:
                        // TryGetUInt64 fails for a negative or fractional number, and a non-number
                        // element throws. On failure a fresh random Guid is used, so such clients
                        // get a different HardwareGUID in every report.
                        if(data.TryGetUInt64(out ulong hardwareGuid))
                        {
                            // The cast keeps all 64 bits: a value above long.MaxValue becomes
                            // negative but ToGuid still receives the same eight bytes.
                            clientHardwareSpecs.HardwareGUID = ToGuid((long)hardwareGuid);
                        }
                        else
                        {
                            // handle negatives
                            clientHardwareSpecs.HardwareGUID = Guid.NewGuid();
                        }

                        break;
                    case 1:
                        clientHardwareSpecs.CPUDeviceID = data.GetInt64();
                        break;
                    case 2:
                        clientHardwareSpecs.ProcessorType = data.GetString();
                        break;
                    case 3:
                        clientHardwareSpecs.ProcessorFamily = data.GetString();
                        break;
                    case 4:
                        clientHardwareSpecs.ProcessorSockets = data.GetInt64();
                        break;
                    case 5:
                        clientHardwareSpecs.LogicalProcessors = data.GetInt64();
                        break;
                    case 6:
                        clientHardwareSpecs.ProcessorCores = data.GetInt64();
                        break;
                    case 7:
                        clientHardwareSpecs.ProcessorBaseSpeed = data.GetInt64();
                        break;
                    case 8:
                        clientHardwareSpecs.GPUType = data.GetString();
                        break;
                    case 9:
                        // GPU identifiers are stored as uppercase hexadecimal without a prefix, so
                        // 255 becomes "FF" and a negative value shows its 64-bit two's complement,
                        // -1 giving "FFFFFFFFFFFFFFFF".
                        clientHardwareSpecs.GPUDeviceID = data.GetInt64().ToString("X");
                        break;
                    case 10:
                        clientHardwareSpecs.GPUVendorID = data.GetInt64().ToString("X");
                        break;
                    case 11:
                        clientHardwareSpecs.GPUSubsystemID = data.GetInt64().ToString("X");
                        break;
                    case 12:
                        clientHardwareSpecs.GPURevisionID = data.GetInt64().ToString("X");
                        break;
                    case 13:
                        clientHardwareSpecs.GPUDedicatedMemory = data.GetInt64();
                        break;
                    case 14:
                        clientHardwareSpecs.GPUSharedMemory = data.GetInt64();
                        break;
                    case 15:
                        clientHardwareSpecs.TotalSystemMemory = data.GetInt64();
                        break;
                    case 16:
                        clientHardwareSpecs.ClientOS = data.GetString();
                        break;
                }

                i++;
            }

            return clientHardwareSpecs;
        }
        /// <summary>
        /// Places the eight bytes of the value, in machine byte order, at the front of an otherwise
        /// zero 16-byte Guid. On a little-endian machine 1 becomes
        /// 00000001-0000-0000-0000-000000000000, and equal values always give equal Guids.
        /// </summary>
        public static Guid ToGuid(long value)
        {
            var bytes = new byte[16];
            Array.Copy(BitConverter.GetBytes(value), bytes, 8);
            return new Guid(bytes);
        }

        /// <summary>
        /// Decodes a region stats payload by position: region name, four ping values, a flag, then
        /// the region id. Extra elements are ignored and missing ones leave defaults. Wrong element
        /// kinds make the getters throw.
        /// </summary>
        private BPSClientRegionStats ParseClientRegionStats(BPSBulkEvent Event)
        {
            BPSClientRegionStats clientRegionStats = new BPSClientRegionStats();
            int i = 0;
            foreach(var data in Event.Payload)
            {
                switch (i)
                {
                    case 0:
                        clientRegionStats.Region = data.GetString();
                        break;
                    case 1:
                        clientRegionStats.ping1 = data.GetInt64();
                        break;
                    case 2:
                        clientRegionStats.ping2 = data.GetInt64();
                        break;
                    case 3:
                        clientRegionStats.ping3 = data.GetInt64();
                        break;
                    case 4:
                        clientRegionStats.ping4 = data.GetInt64();
                        break;
                    case 5:
                        clientRegionStats.UnknownBool = data.GetBoolean();
                        break;
                    case 6:
                        clientRegionStats.RegionID = data.GetInt64();
                        break;
                }

                i++;
            }

            return clientRegionStats;
        }
    }

    /// <summary>
    /// Shape of the bulk telemetry body: a list of events under Events.
    /// </summary>
    public class BPSBulkEvents
    {
        public List<BPSBulkEvent> Events { get; set; }
    }

    public class BPSBulkEvent
    {
        public string Event { get; set; }
        /// <summary>
        /// Kept as raw JsonElements because one payload mixes numbers, strings and booleans, and
        /// only the parser chosen by the event name knows each position's type.
        /// </summary>
        public List<System.Text.Json.JsonElement> Payload { get; set; }
        public float ts_delta_ms { get; set; }
    }

    /// <summary>
    /// Decoded hardware report, serialized back to JSON for logging in HandleBPSEvent.
    /// </summary>
    public class BPSClientHardware
    {
        public Guid HardwareGUID { get; set; }

        public long CPUDeviceID { get; set; }
        public string ProcessorType { get; set; }
        public string ProcessorFamily { get; set; }
        public long ProcessorSockets { get; set; }
        public long LogicalProcessors { get; set; }
        public long ProcessorCores { get; set; }
        public long ProcessorBaseSpeed { get; set; }
        public string GPUType { get; set; }
        public string GPUDeviceID { get; set; } // hex stored as string
        public string GPUVendorID { get; set; } // hex stored as string
        public string GPUSubsystemID { get; set; } // hex stored as string
        public string GPURevisionID { get; set; } // hex stored as string
        public long GPUDedicatedMemory { get; set; }
        public long GPUSharedMemory { get; set; }
        public long TotalSystemMemory { get; set; }
        public string ClientOS { get; set; }
    }

    /// <summary>
    /// Decoded region stats, filled in payload order by ParseClientRegionStats.
    /// </summary>
    public class BPSClientRegionStats
    {
        public string Region { get; set; }
        public long ping1 { get; set; }
        public long ping2 { get; set; }
        public long ping3 { get; set; }
        public long ping4 { get; set; }
        public bool UnknownBool { get; set; }
        public long RegionID { get; set; }
    }



    /// <summary>
    /// Decoded team join event, filled in payload order by ParseWorldTeamJoin.
    /// </summary>
    public class BPSTeamJoin
    {
        public long lobbyid { get; set; }
        public bool UnknownBool1 { get; set; }
        public long TeamType { get; set; }
        public bool UnknownBool2 { get; set; }
        public long lobbyleaderID { get; set; }
    }

    /// <summary>
    /// Holds a graphics settings payload as numbered numeric and boolean fields plus a language
    /// string, in the same positional style as the other payload classes.
    /// </summary>
    public class BPSClientGraphicsSettings
    {
        public long Unknown0 { get; set; }
        public long Unknown1 { get; set; }
        public long Unknown2 { get; set; }
        public long Unknown3 { get; set; }
        public long Unknown4 { get; set; }
        public long Unknown5 { get; set; }
        public long Unknown6 { get; set; }
        public long Unknown7 { get; set; }
        public long Unknown8 { get; set; }
        public double Unknown9 { get; set; }
        public long Unknown10 { get; set; }
        public long Unknown11 { get; set; }
        public long Unknown12 { get; set; }
        public long Unknown13 { get; set; }
        public long Unknown14 { get; set; }
        public long Unknown15 { get; set; }
        public bool Unknown16 { get; set; }
        public bool Unknown17 { get; set; }
        public bool Unknown18 { get; set; }

        public string Language { get; set; }
    }


    /// <summary>
    /// Body of a client error report; error holds the dot-separated code list that LogCollectError
    /// splits.
    /// </summary>
    public class ErrorMessage
    {
        public long product_id { get; set; }
        /// <summary>
        /// Defaulting to an empty string means Split still has a string to work on when the
        /// property is missing from the JSON.
        /// </summary>
        public string error { get; set; } = "";

    }

    /// <summary>
    /// Positional fields decoded from the error string; its string form is what LogCollectError
    /// writes to the log.
    /// </summary>
    public class ErrorData
    {
        public int Unknown0 { get; set; }
        public int Unknown1 { get; set; }
        public int ErrorType { get; set; }

        public string Code { get; set; } = "";
        public int HttpResponseCode { get; set; }
        public int MessageResponseCode { get; set; }
        public ErrorCodeEnum ErrorCode { get; set; }
        public ErrorCodeEnum ErrorTypeID { get; set; }
        public int ClientRequestId { get; set; }
        public DateTime TimeStamp { get; set; }

        public override string ToString()
        {
            return ObjectToString.ToString(this);
        }
    }

    public class CSIncident
    {
        /// <summary>
        /// Serialized under the JSON name "ref" when written with System.Text.Json; HandleIncident
        /// always sends the fixed value 123456 here.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("ref")]
        public int id { get; set; }
    }
}
