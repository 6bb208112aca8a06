/*
 * Validates an import request and installs it as a new account on the main server. IsOpen gates
 * both CheckName and Import on node role, settings and the server password. Usernames are trimmed,
 * checked, and compared case-insensitively against existing accounts, with SuggestUsername
 * proposing a free variant. Import parses and normalizes every character before taking
 * AccountService.MutationGate; under that lock it re-checks the name, creates the account, adds a
 * player row and installs saves per character, then rebinds season claims to the new identifiers.
 * Any exception inside the lock leads to RollBack, which deletes what was added for the new
 * account.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Models;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.MultiNode;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Management;

/// <summary>
/// Installs an imported account and its characters on the main server.
/// Imported players are new rows - identifiers are never reused from the source server.
/// </summary>
public static class AccountImport
{
    /// <summary>Import outcome codes that need special handling by the caller.</summary>
    public const string CodeDisabled = "disabled";
    public const string CodePasswordRequired = "password_required";
    public const string CodeNameTaken = "name_taken";
    /// <summary>
    /// CodeInvalid marks a problem in the request itself; CodeFailed marks a server-side failure
    /// whose detail only reaches the log.
    /// </summary>
    public const string CodeInvalid = "invalid";
    public const string CodeFailed = "failed";

    /// <summary>Durable DTO limits, enforced before anything is installed.</summary>
    public const int MaxUsernameLength = 128;
    public const int MaxPasswordLength = 1024;
    public const int MaxCharacters = 32;
    /// <summary>
    /// Applied in TryParse to the trimmed character name.
    /// </summary>
    private const int MaxCharacterNameLength = 128;

    /// <summary>
    /// Whether this node accepts account imports at all - an opt-in setting
    /// (Settings.AllowAccountImport) that still defers to the normal account rules
    /// and to the server password when one is set.
    /// </summary>
    public static bool IsOpen(string session, out string code, out string error)
    {
        // Arms are tried in order and the first match wins, so a secondary node reports the
        // main-server message even when imports are also switched off.
        var denied = Settings.Instance switch
        {
            { } settings when settings.SecondaryNode != null => (CodeDisabled, "Accounts can only be imported on the main server."),
            { AllowAccountImport: false } => (CodeDisabled, "This server does not accept imported accounts."),
            { CreateAccountOnNonExist: false } => (CodeDisabled, "This server does not allow new accounts."),
            { WhitelistOnly: true } => (CodeDisabled, "This server does not allow new accounts."),
            _ when ServerPassword.IsRequired && !ServerAccessControl.IsAuthorized(session)
                => (CodePasswordRequired, "Enter the server password before importing."),
            _ => (string.Empty, string.Empty)
        };
        code = denied.Item1;
        error = denied.Item2;
        // An empty code means open; callers read code and error only when this returns false.
        return code.Length == 0;
    }

    /// <summary>Live availability for the name being typed on the main server.</summary>
    public static AccountImportNameResult CheckName(AccountImportNameRequest request)
    {
        // A closed server answers before the name is looked at.
        if (!IsOpen(request?.Session, out var code, out var error))
        {
            return new AccountImportNameResult(false, code, error, false);
        }

        if (!TryNormalizeUsername(request.Username, out var username, out error))
        {
            return new AccountImportNameResult(true, CodeInvalid, error, false);
        }

        // The set ignores case, so an existing "Alice" makes "alice" taken; the suggestion is
        // checked against the same set.
        var taken = TakenUsernames();
        return taken.Contains(username)
            ? new AccountImportNameResult(true, CodeNameTaken, "That account name is already taken on this server.", false,
                Normalized: username, Suggestion: SuggestUsername(username, taken.Contains))
            : new AccountImportNameResult(true, string.Empty, string.Empty, true, Normalized: username);
    }

    /// <summary>
    /// Validates and installs an account plus its characters. Either the whole import
    /// is accepted and every character is installed, or nothing is left behind.
    /// </summary>
    public static AccountImportResult Import(AccountImportRequest request, string origin)
    {
        if (!IsOpen(request?.Session, out var code, out var error))
        {
            return Fail(code, error);
        }

        if (!TryNormalizeUsername(request.Username, out var username, out error))
        {
            return Fail(CodeInvalid, error);
        }

        // The password is checked for presence and length only and is not trimmed.
        if (string.IsNullOrEmpty(request.Password) || request.Password.Length > MaxPasswordLength)
        {
            return Fail(CodeInvalid, "Choose a password for the imported account.");
        }

        // The pattern rejects both a null list and an empty one.
        if (request.Characters is not { Count: > 0 })
        {
            return Fail(CodeInvalid, "Select at least one character to import.");
        }

        if (request.Characters.Count > MaxCharacters)
        {
            return Fail(CodeInvalid, $"An import can carry at most {MaxCharacters} characters.");
        }

        var saveState = ServiceHost.GetService<SaveStateService>();
        var parsed = new List<ParsedCharacter>(request.Characters.Count);
        // Every character is parsed before anything is written, so one bad character rejects the
        // whole request with its own message.
        foreach (var character in request.Characters)
        {
            if (!TryParse(character, out var entry, out error))
            {
                return Fail(CodeInvalid, error);
            }

            parsed.Add(entry);
        }

        // updates is keyed by source id, so a repeated id would leave one mapping for two
        // installed rows.
        if (parsed.Select(p => p.SourcePlayerId).Distinct().Count() != parsed.Count)
        {
            return Fail(CodeInvalid, "The same character was included twice.");
        }

        // Holding the gate keeps the name check and the account creation together against any
        // other code that locks MutationGate.
        lock (AccountService.MutationGate)
        {
            var accountService = ServiceHost.GetService<AccountService>();
            var data = ServiceHost.GetService<PlayerDataService>();

            // Checked again here because a CheckName answer may be stale by the time the import
            // arrives.
            var taken = TakenUsernames();
            if (taken.Contains(username))
            {
                return new AccountImportResult(false, CodeNameTaken, "That account name is already taken on this server.",
                    username, SuggestUsername(username, taken.Contains));
            }

            // Declared outside the try so the catch can roll back what exists; a null account
            // means nothing was created.
            Account account = null;
            var installed = new List<Player>();
            try
            {
                // A null result becomes an exception so it takes the same failure path; RollBack
                // then finds no account and removes nothing.
                account = accountService.CreateAccount(username, request.Password, username, "*")
                          ?? throw new InvalidOperationException("The account could not be created.");

                // One timestamp is shared by every row of this import.
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var updates = new Dictionary<uint, uint>();
                var results = new List<ImportedCharacterResult>();
                foreach (var entry in parsed)
                {
                    var player = entry.CreateRow(account.Id, now);
                    data.Add(player);
                    // The row is tracked right after it is added, so a failing save install still
                    // gets it removed by RollBack.
                    installed.Add(player);

                    // Saves are bound to the new account and to player.Id read after the row was
                    // added; the source identifiers are not kept.
                    entry.Save.AccountId = account.Id;
                    entry.Save.PlayerId = player.Id;
                    if (entry.NuclearWinter != null)
                    {
                        entry.NuclearWinter.AccountId = account.Id;
                        entry.NuclearWinter.PlayerId = player.Id;
                    }

                    saveState.InstallImportedPlayer(entry.Save, entry.NuclearWinter);
                    // Maps the source id to the new one, for example 17 to 402, for RebindSeasons.
                    updates[entry.SourcePlayerId] = player.Id;
                    results.Add(new ImportedCharacterResult(player.Id, player.Name, player.Level));
                }

                SeasonTransferState.Apply(data, account.Id,
                    RebindSeasons(request.Seasons, account.Id, updates), replace: true);

                Logging.Write(LogLevel.Information,
                    "Account import: created account {0} ({1}) with {2} character(s) for {3}",
                    account.Id, account.Username, results.Count, origin);

                return new AccountImportResult(true, string.Empty, string.Empty, account.Username, Characters: results);
            }
            catch (Exception ex)
            {
                RollBack(account, installed);
                Logging.Write(LogLevel.Error, "Account import of {0} from {1} failed: {2}",
                    username, origin, ex.Message);
                // An InvalidDataException message goes back to the caller; any other exception
                // returns a generic message and is only logged.
                return ex is InvalidDataException ? Fail(CodeInvalid, ex.Message) : Fail(CodeFailed, "The server could not complete the import.");
            }
        }
    }

    /// <summary>
    /// A free variant of <paramref name="desired"/>: a trailing number is counted up,
    /// so the result is "Name2" or "Name6" rather than a random suffix; the random
    /// suffix is the fallback when the next thousand numbers are all taken.
    /// </summary>
    public static string SuggestUsername(string desired, Func<string, bool> isTaken)
    {
        // A null or blank name falls back to "Player", which has no digits, so desired is
        // dereferenced below only when it was non-null.
        var stem = (desired ?? string.Empty).Trim();
        stem = stem.Length == 0 ? "Player" : stem;

        var digits = 0;
        // Counts trailing ASCII digits: "Name5" gives 1, "Bob" gives 0.
        while (digits < stem.Length && char.IsAsciiDigit(stem[^(digits + 1)]))
        {
            digits++;
        }

        // The digits are stripped only when there are one to nine of them and they are not the
        // whole name; "123" keeps its stem and yields "1232".
        if (digits > 0 && digits <= 9 && digits < stem.Length)
        {
            stem = stem[..^digits];
        }

        long next = 2;
        if (digits > 0 && digits <= 9 && digits < desired.Trim().Length)
        {
            // "Name5" starts at 6, giving "Name6"; at most nine digits keeps the parsed value and
            // the +1000 scan well inside long.
            next = long.Parse(desired.Trim()[^digits..]) + 1;
        }

        // Tries 1000 consecutive numbers, "Name6" through "Name1005".
        for (long value = next; value < next + 1000; value++)
        {
            var candidate = WithSuffix(stem, value.ToString());
            if (!isTaken(candidate))
            {
                return candidate;
            }
        }

        for (var attempt = 0; attempt < 100; attempt++)
        {
            // GetInt32's upper bound is exclusive, so the suffix is "_" plus a five-digit number
            // from 10000 to 99999.
            var candidate = WithSuffix(stem, "_" + System.Security.Cryptography.RandomNumberGenerator.GetInt32(10000, 100000));
            if (!isTaken(candidate))
            {
                return candidate;
            }
        }

        // Null when all 1100 candidates are taken; callers hand this on as the suggestion.
        return null;
    }

    private static string WithSuffix(string stem, string suffix)
    {
        // The suffix must survive the length cap - otherwise every trimmed candidate
        // is "stem..." + the same cut-off text and the scan never finds a free name.
        if (stem.Length + suffix.Length > MaxUsernameLength)
        {
            // A 128-character stem with suffix "6" is cut to 127 characters before "6" is
            // appended.
            stem = stem[..(MaxUsernameLength - suffix.Length)];
        }

        return stem + suffix;
    }

    /// <summary>
    /// Returns the trimmed name even on failure; an empty error means the name is valid.
    /// </summary>
    private static bool TryNormalizeUsername(string raw, out string username, out string error)
    {
        username = (raw ?? string.Empty).Trim();
        error = string.Empty;
        if (username.Length == 0)
        {
            error = "Enter an account name.";
        }
        else if (username.Length > MaxUsernameLength)
        {
            error = $"Account names can be at most {MaxUsernameLength} characters.";
        }
        else if (username.Any(char.IsControl))
        {
            error = "Account names cannot contain control characters.";
        }

        return error.Length == 0;
    }

    private static HashSet<string> TakenUsernames()
    {
        // Accounts with a null username are skipped; the set compares ignoring case.
        return ServiceHost.GetService<AccountService>()
            .GetAccounts()
            .Select(a => a.Username)
            .Where(u => u != null)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static bool TryParse(ImportedCharacter character, out ParsedCharacter result, out string error)
    {
        result = null;
        error = string.Empty;
        if (string.IsNullOrEmpty(character?.AdventureSaveJson))
        {
            error = "A character in the import has no save.";
            return false;
        }

        var save = Json.Deserialize<SaveStateActorModel>(character.AdventureSaveJson);
        if (save == null)
        {
            error = "A character save in the import could not be read.";
            return false;
        }

        // The trimmed name is stored back on the save and later becomes the player row's name.
        save.Name = save.Name?.Trim();
        if (string.IsNullOrEmpty(save.Name) || save.Name.Length > MaxCharacterNameLength || save.Name.Any(char.IsControl))
        {
            error = "A character in the import has no usable name.";
            return false;
        }

        BabylonSaveStateActorModel nuclearWinterSave = null;
        if (!string.IsNullOrEmpty(character.NuclearWinterSaveJson))
        {
            nuclearWinterSave = Json.Deserialize<BabylonSaveStateActorModel>(character.NuclearWinterSaveJson);
            if (nuclearWinterSave == null)
            {
                error = $"The Nuclear Winter save of {save.Name} could not be read.";
                return false;
            }
        }

        // The player JSON is optional; a null source makes CreateRow use its defaults.
        var source = string.IsNullOrEmpty(character.PlayerJson)
            ? null
            : Json.Deserialize<Player>(character.PlayerJson);

        // A save without a valid exterior destination starts at a random location.
        if (!AdventureSavePolicy.HasValidExteriorDestination(save))
        {
            // Without a world service or its data service, no random start can be chosen, so the
            // character is rejected.
            var world = ServiceHost.GetService<WorldStateService>(nofail: true);
            if (world?.DataService == null)
            {
                error = $"{save.Name} has no saved location this server can start from.";
                return false;
            }

            // The position and rotation from GetRandomLocation replace the saved ones, and the
            // location becomes Appalachia.
            var (position, rotation, _) = world.DataService.GetRandomLocation();
            save.LocationId = WorldStateService.Appalachia;
            save.Position = position.ToFloat();
            save.Rotation = rotation.ToFloat();
        }

        save.Level = Actor.NormalizePlayerLevel(save.Level);
        // Negative XP becomes 0; a save with BaseHealth 0 and Health 0 ends with both at 100.
        save.XP = Math.Max(0, save.XP);
        save.BaseHealth = save.BaseHealth > 0 ? save.BaseHealth : 100f;
        save.Health = save.Health > 0 ? save.Health : save.BaseHealth;
        // Missing collections become empty ones, so installation never receives null for them.
        save.Inventory ??= new();
        save.Stash ??= new();
        save.ScrapBox ??= new();
        save.Currencies ??= new();
        save.CharGen ??= new();

        result = new ParsedCharacter
        {
            SourcePlayerId = character.SourcePlayerId,
            Source = source,
            Save = save,
            NuclearWinter = nuclearWinterSave
        };
        return true;
    }

    private static IReadOnlyList<TransferredSeason> RebindSeasons(
        IReadOnlyList<TransferredSeason> seasons,
        uint accountId,
        IReadOnlyDictionary<uint, uint> players)
    {
        if (seasons == null)
        {
            return null;
        }

        // A null list, season or claim list stays null; each claim's Id is rebuilt from the new
        // account, e.g. account 900, season 3, rank 50 gives "season:900:3:50".
        return seasons.Select(s => s == null ? null : s with
        {
            // Claims move to the new account; a claim whose character was not
            // imported is bound to no character.
            Claims = s.Claims?.Select(c => c == null ? null : new SeasonRewardClaim
            {
                Id = $"season:{accountId}:{c.SeasonNumber}:{c.Rank}",
                AccountId = accountId,
                SeasonNumber = c.SeasonNumber,
                Rank = c.Rank,
                PlayerId = players.TryGetValue(c.PlayerId, out var identifier) ? identifier : 0U,
                EntitlementsJson = c.EntitlementsJson,
                GrantsJson = c.GrantsJson,
                Atoms = c.Atoms,
                ClaimedUtc = c.ClaimedUtc
            }).ToArray()
        }).ToArray();
    }

    /// <summary>
    /// Deletes the installed players' saves and rows, then every season progress and reward claim
    /// of the account, then the account.
    /// </summary>
    private static void RollBack(Account account, List<Player> installed)
    {
        if (account == null)
        {
            return;
        }

        try
        {
            var data = ServiceHost.GetService<PlayerDataService>();
            var saveState = ServiceHost.GetService<SaveStateService>();
            foreach (var player in installed)
            {
                saveState.DeletePlayer(account.Id, player.Id);
                data.Delete(player);
            }

            foreach (var season in data.Query<SeasonProgress>(p => p.AccountId == account.Id))
            {
                data.Delete(season);
            }

            foreach (var claim in data.Query<SeasonRewardClaim>(c => c.AccountId == account.Id))
            {
                data.Delete(claim);
            }

            data.Delete(account);
        }
        catch (Exception ex)
        {
            // Errors are logged rather than thrown, so Import still returns its failure result; a
            // failure partway leaves the remaining items in place.
            Logging.Write(LogLevel.Error, "Account import: could not roll back account {0}: {1}", account.Id, ex.Message);
        }
    }

    /// <summary>
    /// Failures built here carry no username or suggestion.
    /// </summary>
    private static AccountImportResult Fail(string code, string error)
    {
        return new AccountImportResult(false, code, error);
    }

    /// <summary>
    /// Holds one validated character between parsing and installation.
    /// </summary>
    private sealed class ParsedCharacter
    {
        public uint SourcePlayerId;
        public Player Source;
        public SaveStateActorModel Save;
        public BabylonSaveStateActorModel NuclearWinter;

        /// <summary>
        /// A fresh identifier for this server's player table - the source identifier is
        /// only the key back into the import, it is never written here.
        /// </summary>
        public Player CreateRow(uint accountId, long now)
        {
            // A positive source Created or Region is kept; otherwise Created falls back to now and
            // Region to 2. Overseer numbers are clamped to at least 0, and a null source gives 0
            // for each.
            return new Player
            {
                AccountId = accountId,
                Name = Save.Name,
                Created = Source?.Created > 0 ? Source.Created : now,
                Updated = now,
                Region = Source?.Region > 0 ? Source.Region : 2,
                OverseerRank = Math.Max(0, Save.OverseerRank),
                OverseerExperience = Math.Max(0, Source?.OverseerExperience ?? 0),
                OverseerProgressionVersion = Source?.OverseerProgressionVersion ?? 0,
                OverseerUnopenedPacks = Math.Max(0, Source?.OverseerUnopenedPacks ?? 0),
                Level = Save.Level,
                ExperiencePoints = Save.XP,
                IsComplete = true,
                CharGen = Source?.CharGen
            };
        }
    }
}
