/*
 * Gathers a local account's chosen characters into an import request for a main server. Build
 * resolves the account, refuses while a connected session exists, and deduplicates and caps the
 * character ids. It exports each character's adventure save and optional second save through the
 * save-state service, and attaches the serialized player row when it belongs to the account. Saves
 * are re-serialized compactly, and the account's season transfer state is captured with them.
 * Every rejection is raised as an InvalidOperationException carrying a message meant for the user.
 */
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Models;
using Server76.Logic.MultiNode;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Management;

/// <summary>
/// Builds an <see cref="AccountImportRequest"/> from an account on this server,
/// to be imported on a main server.
/// </summary>
public static class AccountExport
{
    /// <summary>
    /// Same cap as AccountImport.MaxCharacters, so an oversized export fails here before the main
    /// server would reject it.
    /// </summary>
    private const int MaxCharacters = 32;
    private static readonly System.Text.Json.JsonSerializerOptions CompactOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static AccountImportRequest Build(
        uint accountId,
        IReadOnlyCollection<uint> playerIds,
        string username,
        string password,
        string session)
    {
        var data = ServiceHost.GetService<PlayerDataService>();
        var account = data.Get<Account>(accountId) ?? throw new InvalidOperationException("Local account not found.");

        // A session that is still connected may hold progress that is not saved yet.
        var live = ServiceHost.GetService<AccountService>(nofail: true)?.GetSessionById(account.Id);
        // live is null when the account service is absent (nofail) or holds no session for the
        // account, and a disconnected session also passes; only a connected one blocks the export.
        if (live is { IsDisconnected: false })
        {
            throw new InvalidOperationException(
                "This account is playing on your local server. Quit the game first so its progress is saved.");
        }

        // A null list counts as empty, and duplicates collapse before the cap is checked: {5, 5,
        // 7} becomes {5, 7}, length 2.
        var ids = (playerIds ?? Array.Empty<uint>()).Distinct().ToArray();
        if (ids.Length == 0)
        {
            throw new InvalidOperationException("Select at least one character to import.");
        }

        if (ids.Length > MaxCharacters)
        {
            throw new InvalidOperationException($"An import can carry at most {MaxCharacters} characters.");
        }

        var saveState = ServiceHost.GetService<SaveStateService>();
        var characters = new List<ImportedCharacter>(ids.Length);
        foreach (var playerId in ids)
        {
            var (saveJson, nuclearWinterJson) = saveState.ExportPlayer(account.Id, playerId);
            // One character without an adventure save aborts the whole export; nothing partial is
            // returned.
            if (saveJson == null)
            {
                throw new InvalidOperationException($"Character {playerId} has no save yet - finish creating it before importing.");
            }

            // The row must belong to this account; when none matches, the character is still sent
            // with a null player JSON.
            var player = data.QueryOne<Player>(p => p.Id == playerId && p.AccountId == account.Id);
            characters.Add(new ImportedCharacter(
                playerId,
                player == null ? null : Json.Serialize(player),
                Compact(saveJson),
                Compact(nuclearWinterJson)));
        }

        return new AccountImportRequest(
            session,
            username,
            password,
            characters,
            SeasonTransferState.Capture(data, account.Id));
    }

    /// <summary>The request carries saves minified.</summary>
    private static string Compact(string json)
    {
        // A null save, such as an absent second save, passes through as null; anything else is
        // parsed and written back without indentation.
        return json is null ? null : System.Text.Json.Nodes.JsonNode.Parse(json)?.ToJsonString(CompactOptions);
    }
}
