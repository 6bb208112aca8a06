// Stand-in for the game client executable, which can't be had here. The launch (ClientHelper in
// part 007, through the relaunch mode of part 001 or 005) starts it as <GameDirectory>/Fallout76.exe
// with "--s76-http=HOST:PORT": the plain-HTTP address the client talks to (the launcher's relay to
// a remote server, or a local server's own HTTP port). It signs in the way the client does there:
// with the launcher's sign-in code when auto sign-in is on (environment S76_LOGIN_CODE), else with
// the account named by S76_CLIENT_USER and S76_CLIENT_PASSWORD (what a player types in the game).
// Then it reads its account with the session token; with a character chosen (S76_CHARACTER_ID, an id
// or "new", which creates one first) it joins a world over UDP (WorldSession.cs). Then it exits,
// which ends the launch.
// Exit codes: 0 signed in (and, with a character, joined), 1 no account to sign in with, sign-in
// refused, unreachable or the world join failed, 2 no address given.
using System.Text;
using System.Text.Json;

namespace GameClientStub;

public static class Program
{
    public static int Main(string[] args)
    {
        const string addressPrefix = "--s76-http=";
        string address = args.FirstOrDefault(a => a.StartsWith(addressPrefix, StringComparison.Ordinal))?[addressPrefix.Length..];
        if (string.IsNullOrWhiteSpace(address))
        {
            Console.Error.WriteLine("client: no " + addressPrefix + "HOST:PORT argument");
            return 2;
        }

        using var http = new HttpClient { BaseAddress = new Uri("http://" + address + "/"), Timeout = TimeSpan.FromSeconds(30) };
        try
        {
            string code = Environment.GetEnvironmentVariable("S76_LOGIN_CODE");
            if (string.IsNullOrEmpty(code) && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("S76_CLIENT_USER")))
            {
                Console.Error.WriteLine("client: no account to sign in with");
                return 1;
            }
            string token = string.IsNullOrEmpty(code)
                ? SignIn(http, "session/login", new
                {
                    username = Environment.GetEnvironmentVariable("S76_CLIENT_USER"),
                    password = Environment.GetEnvironmentVariable("S76_CLIENT_PASSWORD"),
                    client_id = "s76-client-stand-in",
                    language = "en",
                })
                : SignIn(http, "session/game-code-login", new { code, client_id = "s76-client-stand-in", language = "en" });
            if (token == null)
            {
                Console.Error.WriteLine("client: sign-in refused");
                return 1;
            }
            Console.WriteLine("client: signed in");

            using var me = new HttpRequestMessage(HttpMethod.Get, "beam/accounts/me");
            me.Headers.TryAddWithoutValidation("X-Session-Token", token);
            using var reply = http.Send(me);
            using var account = JsonDocument.Parse(reply.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            Console.WriteLine("client: account " + account.RootElement.GetProperty("account").GetProperty("username").GetString());
            // "new" is a player's choice of a new character (an account with none has only that).
            string chosen = Environment.GetEnvironmentVariable("S76_CHARACTER_ID");
            return chosen == "new" || int.TryParse(chosen, out _)
                ? WorldSession.Join(http, address, token, chosen == "new" ? WorldSession.CreateCharacter(http, token) : int.Parse(chosen))
                : 0;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException
                                   or IOException or System.Net.WebSockets.WebSocketException or System.Net.Sockets.SocketException)
        {
            Console.Error.WriteLine("client: " + ex.GetBaseException().Message);
            return 1;
        }
    }

    /// <summary>The session token of a sign-in answer, or null when the server refused it.</summary>
    private static string SignIn(HttpClient http, string path, object body)
    {
        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var reply = http.PostAsync(path, content).GetAwaiter().GetResult();
        using var doc = JsonDocument.Parse(reply.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        return doc.RootElement.TryGetProperty("platform", out var platform)
               && platform.TryGetProperty("response", out var response)
               && response.ValueKind == JsonValueKind.Object
               && response.TryGetProperty("session_token", out var token)
            ? token.GetString()
            : null;
    }
}
