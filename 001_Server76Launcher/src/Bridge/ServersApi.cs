/*
 * Backs the launcher's server browser: it keeps the saved server entries and their remembered
 * passwords in the player data store, and asks remote hosts for their status, mods, worlds,
 * password requirement and account imports. Entries and credentials are kept in step by key:
 * editing an entry's address or port, deleting it, or a failed login removes the credential rows
 * that carry that entry's id. Remembered passwords go through LocalSecret in both directions, and
 * every entry handed to the UI carries a flag saying whether one is stored. Status checks query
 * the MOTD endpoint and the password requirement together, and ServerBrowserStatus turns the reply
 * into one browser row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using Server76.Logic.Common;
using Server76.Logic.Management;
using Server76.Logic.ModSupport;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Data.Models;
using Server76.Logic.World.Classes;

namespace Server76.Launcher.Bridge;

internal sealed record ServerBrowserStatus(bool Paused, bool Online, string Players, string Motd, bool PasswordProtected)
{
    // Turns the MOTD response into what the browser panel wants. Data is either the literal
    // "Offline" or a text body with GameMode and Players lines (a game still starting up can omit them
    // - render that as "?/52" rather than failing the whole row).
    public static ServerBrowserStatus Parse(string? data, bool locked)
    {
        // "Offline" is the value GetMOTD returns when any request fails, so it marks an
        // unreachable host rather than a message.
        if (data == "Offline")
            return new ServerBrowserStatus(false, false, "Offline", "", false);

        string[] lines = (data ?? "").Replace("\r\n", "\n").Split('\n');
        string? mode = lines.FirstOrDefault(l => l.StartsWith("GameMode:", StringComparison.OrdinalIgnoreCase));
        string? players = lines.FirstOrDefault(l => l.StartsWith("Players:", StringComparison.OrdinalIgnoreCase));
        // An unrecognised or missing mode falls to "INV". For example, "GameMode: Survival" with
        // "Players: 12" gives "12/52 (SRV)".
        string tag = (mode?["GameMode:".Length..].Trim().ToLowerInvariant()) switch
        {
            "adventure" => "ADV",
            "survival" => "SRV",
            "nwtemp" or "nuclearwinter" => "NW",
            "private" => "PRV",
            "opencustom" => "CUS",
            "privatecustom" => "PCUS",
            _ => "INV"
        };
        // Both lines must be found; a Players line without a GameMode line still yields "?/52".
        string count = players != null && mode != null
            ? players["Players:".Length..].Trim() + "/52 (" + tag + ")"
            : "?/52";
        // When a Players line exists anywhere, the message keeps every line except the first one.
        return new ServerBrowserStatus(false, true, count, string.Join('\n', lines.Skip(players != null ? 1 : 0)), locked);
    }
}

public class ServersApi : IBridgeApi
{
    public string Prefix => "servers";
    /// <summary>
    /// Resolved from ServiceHost on every access rather than held in a field.
    /// </summary>
    private PlayerDataService PlayerData => ServiceHost.GetService<PlayerDataService>(true, false)!;

    public object List()
    {
        try
        {
            // A null result from the store counts as no entries, and any failure yields an empty
            // list instead of an error.
            return (PlayerData.GetAll<Server76.Logic.Data.Models.ServerItem>() ?? Enumerable.Empty<Server76.Logic.Data.Models.ServerItem>())
                .Select(Map).ToList();
        }
        catch { return System.Array.Empty<object>(); }
    }

    public object Add(string serverName, string serverAddress, ushort serverPort)
    {
        var server = new Server76.Logic.Data.Models.ServerItem { ServerName = serverName, ServerAddress = serverAddress, ServerPort = serverPort };
        PlayerData.Add(server);
        return Map(server);
    }

    /// <summary>
    /// Returns null when no entry has this id. The address comparison ignores case, so renaming an
    /// entry or changing only letter case keeps its saved password.
    /// </summary>
    public object? Update(uint id, string serverName, string serverAddress, ushort serverPort)
    {
        var server = PlayerData.Get<Server76.Logic.Data.Models.ServerItem>(id);
        if (server == null) return null;
        bool addressChanged = !string.Equals(server.ServerAddress, serverAddress, StringComparison.OrdinalIgnoreCase)
                              || server.ServerPort != serverPort;
        server.ServerName = serverName; server.ServerAddress = serverAddress; server.ServerPort = serverPort;
        PlayerData.Update(server);
        // A stored password belongs to an address - pointing the entry elsewhere makes it a wrong attempt.
        if (addressChanged) DeleteCredential(id);
        return Map(server);
    }

    public void Delete(uint id)
    {
        var server = PlayerData.Get<Server76.Logic.Data.Models.ServerItem>(id);
        if (server != null) PlayerData.Delete(server);
        // Runs even when the entry is already gone, so credential rows left for that id are
        // removed too.
        DeleteCredential(id);
    }

    /// <summary>
    /// Each mapped entry does its own credential lookup to set HasSavedPassword.
    /// </summary>
    private object Map(Server76.Logic.Data.Models.ServerItem i)
        => new { i.Id, i.ServerName, i.ServerAddress, i.ServerPort,
            HasSavedPassword = LoadCredential(i.Id) != null };

    /// <summary>
    /// Everything the browser shows beyond what is stored: connectivity + player count and whether the host
    /// wants a password, fetched together.
    /// </summary>
    public async Task<object> FetchStatus(string address, ushort port)
    {
        // Returns the same shape as a parsed status, so the UI needs no separate case.
        if (HostApi.PauseChecks) return new { Paused = true, Online = false, Players = "", Motd = "", PasswordProtected = false };
        // Both requests start before either is awaited, so the two round trips overlap.
        var statusTask = GetMOTD($"{address}:{port}");
        var lockTask = ServerAuthClient.IsPasswordRequiredAsync(address, port);
        string data = await statusTask;
        bool locked = await lockTask;
        // ServerAuthClient is told to forget this address and port once the host is unreachable.
        if (data == "Offline") ServerAuthClient.Forget(address, port);
        return ServerBrowserStatus.Parse(data, locked);
    }

    // The host's active mods.
    public async Task<string> GetMods(string address, ushort port)
    {
        var mods = await new Server76.Logic.ModSupport.ModManager().GetActiveModsFromServerAsync(address, port);
        return mods.Count == 0 ? "No active mods" : "Mods: " + string.Join(",", mods);
    }

    // The host's world list (GET /s76/worlds) - one entry per loaded world with its occupancy. A response that
    // cannot be read is taken as the host having only the primary world.
    public async Task<WorldOption[]> GetWorlds(string address, ushort port)
    {
        // Only a body that fails to parse falls back to the primary world; a failed request throws
        // to the caller. A null result from deserialization becomes an empty array.
        using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
        var json = await client.GetStringAsync($"https://{address}:{port}/s76/worlds");
        try
        {
            return JsonSerializer.Deserialize<WorldOption[]>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? System.Array.Empty<WorldOption>();
        }
        catch (JsonException) { return new WorldOption[] { new(1, "Primary world", "", 0, 60) }; }
    }

    /// <summary>
    /// InstanceId defaults to an empty Guid when the host leaves it out.
    /// </summary>
    public sealed record WorldOption(int Id, string Name, string Mode, int PlayerCount, int Capacity,
        System.Guid InstanceId = default);

    public async Task<object> PasswordRequired(string address, ushort port)
        => new { Required = await ServerAuthClient.IsPasswordRequiredAsync(address, port) };

    // The remembered password for this server, so the login screen can show it instead of asking again.
    public object SavedPassword(uint id)
    {
        var credential = LoadCredential(id);
        string? password;
        // Gives a null password both when nothing is stored and when LocalSecret cannot unwrap the
        // stored value.
        return credential != null && LocalSecret.TryUnprotect(credential.Password, out password)
            ? new { Password = password }
            : new { Password = (string?)null };
    }

    public async Task<object> Authenticate(uint id, string address, ushort port, string password, bool save)
    {
        var (granted, error) = await ServerAuthClient.AuthenticateAsync(address, port, password);
        if (!granted)
        {
            // An id of 0 means the server has no stored entry, so nothing is deleted or saved for
            // it. A rejected attempt discards any saved password for the entry.
            if (id != 0) DeleteCredential(id);
            // The host's own error text is preferred, with a generic message only when it is
            // empty.
            return new { Ok = false, Error = string.IsNullOrEmpty(error) ? "Invalid server password." : error };
        }
        if (id != 0)
        {
            // Choosing not to save also clears a password remembered earlier.
            if (save) StoreCredential(id, password);
            else DeleteCredential(id);
        }
        return new { Ok = true, Error = "" };
    }

    public object ForgetPassword(uint id)
    {
        DeleteCredential(id);
        return new { Ok = true };
    }

    // The launcher's own accounts that have characters on a save played on this machine - what the import
    // dialog offers as the source side of a transfer.
    public object ImportSources()
    {
        try
        {
            var saves = ServiceHost.GetService<SaveStateService>(true, false)!;
            // Accounts with no characters are left out. The rest are sorted by username ignoring
            // case, with characters ordered by PlayerId.
            return PlayerData.GetAll<Server76.Logic.Data.Models.Account>()
                .Select(a => new { Id = a.Id, Username = a.Username, DisplayName = a.DisplayName,
                    Characters = saves.GetPlayerSaves(a.Id)
                        .OrderBy(s => s.PlayerId).Select(s => new { PlayerId = s.PlayerId, Name = s.Name, Level = Actor.NormalizePlayerLevel(s.Level) }).ToList() })
                .Where(a => a.Characters.Count > 0)
                .OrderBy(a => a.Username, StringComparer.OrdinalIgnoreCase)
                .ToList<object>();
        }
        catch (Exception e)
        {
            // The failure is logged at Debug level and the dialog gets an empty list.
            Logging.Write(LogLevel.Debug, "Could not list local accounts for import: {0}", e.Message);
            return System.Array.Empty<object>();
        }
    }

    public Task<AccountImportNameResult> ImportCheckName(string address, ushort port, string username)
        => AccountImportClient.CheckNameAsync(address, port, username);

    public async Task<AccountImportResult> ImportAccount(string address, ushort port, uint accountId,
        uint[] playerIds, string username, string password)
    {
        AccountImportRequest request;
        try
        {
            // A null username stays null. An InvalidOperationException from Build becomes a failed
            // result with code "invalid" and its message, so no request reaches the host.
            request = AccountExport.Build(accountId, playerIds, username?.Trim(), password,
                Server76.Logic.Common.LauncherSession.Id);
        }
        catch (InvalidOperationException bad) { return new AccountImportResult(false, "invalid", bad.Message, null, null, null); }

        return await AccountImportClient.ImportAsync(address, port, request);
    }

    private ServerCredential? LoadCredential(uint serverId)
    {
        // A failed query counts as no credential, which Map reports as no saved password.
        try { return PlayerData.QueryOne<ServerCredential>(item => item.ServerId == serverId); }
        catch { return null; }
    }

    // Replaces rather than adding, so the lookup above finds a single row for the server.
    private void StoreCredential(uint serverId, string password)
    {
        string wrapped = LocalSecret.Protect(password);
        // An empty result from Protect stores nothing and leaves any existing row unchanged.
        if (string.IsNullOrEmpty(wrapped)) return;
        try
        {
            // An existing row is updated in place, otherwise a new row is added.
            var existing = LoadCredential(serverId);
            if (existing != null)
            {
                existing.Password = wrapped;
                PlayerData.Update(existing);
            }
            else
            {
                PlayerData.Add(new ServerCredential { ServerId = serverId, Password = wrapped });
            }
        }
        catch (Exception e)
        {
            Logging.Write(LogLevel.Debug, "Could not save the password for server {0}: {1}", serverId, e.Message);
        }
    }

    private void DeleteCredential(uint serverId)
    {
        try
        {
            // Deletes every row for the server, not just the first, and ignores store errors.
            foreach (var existing in PlayerData.Query<ServerCredential>(item => item.ServerId == serverId))
                PlayerData.Delete(existing);
        }
        catch { }
    }

    /// <summary>
    /// The text is "address:port" as built in FetchStatus. It connects over TLS 1.2 with a 5-second
    /// timeout.
    /// </summary>
    private static async Task<string> GetMOTD(string text)
    {
        try
        {
            using var handler = new HttpClientHandler
            {
                ClientCertificateOptions = ClientCertificateOption.Manual,
                SslProtocols = SslProtocols.Tls12,
                ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, cetChain, policyErrors) => true
            };
            using var httpAPI = new HttpClient(handler);
            httpAPI.Timeout = TimeSpan.FromSeconds(5);
            return await httpAPI.GetStringAsync($"https://{text}/public/api/server/motd");
        }
        catch (Exception) { return "Offline"; }
    }
}
