using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Server76.Logic.MultiNode;

/// <summary>A world's id together with its server-minted instance UUID.</summary>
public sealed record LauncherWorld(int Id, Guid InstanceId);

public static class LauncherWorlds
{
    /// <summary>Fetch the server's available worlds (id + instance UUID).</summary>
    public static async Task<LauncherWorld[]> Fetch(string address, int port)
    {
        // A server's certificate is its own (Certification), as the launcher's other clients of a
        // server accept it.
        using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true };
        using HttpClient client = new(handler) { Timeout = TimeSpan.FromSeconds(5) };

        // Only unreadable JSON falls back; HTTP errors, the 5-second timeout and a null body still
        // throw to the caller.
        try
        {
            string body = await client.GetStringAsync($"https://{address}:{port}/s76/worlds");
            // Property names match case-insensitively, so either casing of id and instanceId
            // binds.
            return JsonSerializer.Deserialize<LauncherWorld[]>(
                       body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? throw new InvalidOperationException("Server did not return its available worlds.");
        }
        catch (JsonException)
        {
            // An unreadable answer falls back to world 1 without an instance identity.
            return [new LauncherWorld(1, Guid.Empty)];
        }
    }
}
