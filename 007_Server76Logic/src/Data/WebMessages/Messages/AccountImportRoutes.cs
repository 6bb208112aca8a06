using System.Text.Json;
using Server76.Common;
using Server76.Logic.Data.WebMessages.Routing;
using Server76.Logic.Management;

namespace Server76.Logic.Data.WebMessages.Messages
{
    /// <summary>
    /// Server side of AccountImportClient: the name check and the import of an account with its
    /// characters from another server.
    /// </summary>
    internal class AccountImportRoutes
    {
        [Route("/s76/accounts/import/name", "post")]
        public HTTPResponsePacket CheckName(HTTPRequestPacket request)
        {
            if (!TryRead(request, out AccountImportNameRequest body))
                return Reply(new AccountImportNameResult(true, AccountImport.CodeInvalid, "Malformed request.", false));
            return Reply(AccountImport.CheckName(body));
        }

        [Route("/s76/accounts/import", "post")]
        public HTTPResponsePacket Import(HTTPRequestPacket request)
        {
            if (!TryRead(request, out AccountImportRequest body))
                return Reply(new AccountImportResult(false, AccountImport.CodeInvalid, "Malformed request."));
            return Reply(AccountImport.Import(body, request.Origin));
        }

        private static bool TryRead<T>(HTTPRequestPacket request, out T body) where T : class
        {
            try
            {
                body = Json.Deserialize<T>(request.Body);
            }
            catch (JsonException)
            {
                body = null;
            }
            return body != null;
        }

        private static HTTPResponsePacket Reply(object result) => new(Json.Serialize(result));
    }
}
