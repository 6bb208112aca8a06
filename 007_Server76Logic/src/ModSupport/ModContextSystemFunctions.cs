/*
 * Exposes server settings to mods as strings and lets a mod send a blocking HTTP POST whose
 * response is thrown away.
 */
using Server76.Logic.Common;

namespace Server76.Logic.ModSupport;

public class ModContextSystemFunctions
{
    public string GetServerIP()
    {
        return Settings.Instance.ExternalIP;
    }

    public string GetServerPort()
    {
        return Settings.Instance.HttpsPort.ToString();
    }

    public string GetServerMOTD()
    {
        return Settings.Instance.ServerMessageOfTheDay;
    }

    public void HttpPost(string uri,string body)
    {
        try
        {
            using var httpClientHandler = new HttpClientHandler
            {
                ClientCertificateOptions = ClientCertificateOption.Manual
            };

            using var httpClient = new HttpClient(httpClientHandler);
            using var content = new StringContent(body);

            // Blocks until the response arrives, then disposes it unread, so the status code has
            // no effect.
            using var response = httpClient.PostAsync(uri, content).ConfigureAwait(false).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // Only the message is logged, and the exception is not rethrown to the mod.
            Logging.Write(LogLevel.ERROR, "HttpPost error by mod - {0}", ex.Message);
        }
    }
}
