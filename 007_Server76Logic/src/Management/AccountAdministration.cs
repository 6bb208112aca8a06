/*
 * Local account administration: an admin check, a list view and create, update and delete
 * operations. Save and Delete hold the lock shared with AccountService, and Save on an existing
 * account and every Delete also run inside a per-account local mutation scope. Save validates
 * input, rejects duplicate usernames and online accounts, then writes the account and drops its
 * cached tokens and live session. Delete clears a connected-free account's saves, players, tokens
 * and bans before removing the account row.
 */
using System.Linq.Expressions;
using Server76.Logic.Data.Models;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.MultiNode;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Common;

namespace Server76.Logic.Management;

/// <summary>
/// Local-only account administration.
/// </summary>
public static class AccountAdministration
{
	/// <summary>
	/// Reuses AccountService's lock object, so these edits cannot interleave with any code that
	/// locks the same object.
	/// </summary>
	private static readonly object Gate = AccountService.MutationGate;

	/// <summary>
	/// Determines whether an account is granted administrative authority.
	/// Accepts the explicit is-admin account property or an "admin" entry in the
	/// ';'-separated role list; a "*" role alone never qualifies.
	/// </summary>
	public static bool IsAdministrator(Account? account)
		=> account is not null
			&& (account.IsAdmin || (account.Role ?? "").Split(';')
				.Contains("admin", StringComparer.OrdinalIgnoreCase));

	/// <summary>
	/// The projection leaves out the password hash, so it is what list and save responses expose.
	/// </summary>
	public static object View(Account a) => new { a.Id, a.Username, a.DisplayName, a.Role, a.IsAdmin };
	public static object[] List() => ServiceHost.GetService<AccountService>().GetAccounts().Select(View).ToArray();
	/// <summary>
	/// A null id creates an account and a value updates that account; on update an empty password
	/// keeps the stored hash.
	/// </summary>
	public static object Save(uint? id, AccountInput input)
	{
		// The username length is checked after trimming, so "  bob  " counts as 3 characters; a
		// password is required only when creating.
		if (input is null || string.IsNullOrWhiteSpace(input.Username) || input.Username.Trim().Length > 128
			|| input.Password?.Length > 1024 || (!id.HasValue && string.IsNullOrEmpty(input.Password))
			|| input.DisplayName?.Length > 128 || input.Role?.Length > 256) throw new ArgumentException("Invalid account fields.");
		lock (Gate)
		{
			var service = ServiceHost.GetService<AccountService>();
			var data = ServiceHost.GetService<PlayerDataService>();
			// Only updates enter the mutation scope; a null using target is allowed and disposes
			// nothing, and the scope ends when the lock block exits.
			using var mutation = id.HasValue ? SessionOwnership.EnterLocalMutation(id.Value) : null;
			var username = input.Username.Trim();
			// On create the id is null, so a.Id != id is true for every account and all names are
			// checked; on update the account's own row is skipped, so "Bob" may be renamed to
			// "bob".
			if (service.GetAccounts().Any(a => a.Id != id && string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase)))
				throw new InvalidOperationException("Username already exists.");
			var account = id.HasValue ? service.GetAccountById(id.Value) : null;
			if (id.HasValue && account is null) throw new KeyNotFoundException();
			if (account is not null)
			{
				var session = service.GetSessionById(account.Id);
				// A disconnected session does not block the edit; only a connected one does.
				if (session is not null && !session.IsDisconnected)
					throw new InvalidOperationException("Account is online.");
			}
			account ??= service.CreateAccount(username, input.Password!,
				input.DisplayName ?? username, input.Role ?? "*");
			account.Username = username;
			// The assignments below apply to new and existing accounts alike; a blank display name
			// falls back to the trimmed username.
			account.DisplayName = string.IsNullOrWhiteSpace(input.DisplayName) ? username : input.DisplayName.Trim();
			// A missing role becomes "*", which IsAdministrator never treats as admin.
			account.Role = input.Role ?? "*";
			account.IsAdmin = input.IsAdmin;
			if (!string.IsNullOrEmpty(input.Password)) account.Password = PasswordHash.HashPassword(input.Password);
			data.Update(account);
			Logging.Write(Common.LogLevel.Info, "User management: saved account {0}", account.Id);
			// Dropping cached tokens and the active session entry forces the account to log in
			// again with its new data.
			foreach (var token in data.Query<CachedSessionToken>(t => t.AccountId == account.Id)) data.Delete(token);
			service.ActiveSessions.TryRemove(account.Id, out _);
			return View(account);
		}
	}
	public static void Delete(uint id)
	{
		lock (Gate)
		{
			using var mutation = SessionOwnership.EnterLocalMutation(id);
			var service = ServiceHost.GetService<AccountService>();
			var session = service.GetSessionById(id);
			if (session is not null && !session.IsDisconnected)
				throw new InvalidOperationException("Account is online.");
			var data = ServiceHost.GetService<PlayerDataService>();
			var account = service.GetAccountById(id) ?? throw new KeyNotFoundException();
			// Delete the account's owned data before the account row itself.
			var saveStates = ServiceHost.GetService<SaveStateService>();
			foreach (var state in saveStates.GetPlayerSaves(id))
				saveStates.DeletePlayer(id, state.PlayerId);
			foreach (var player in data.Query<Player>(p => p.AccountId == id)) data.Delete(player);
			foreach (var token in data.Query<CachedSessionToken>(t => t.AccountId == id)) data.Delete(token);
			foreach (var a in data.Query<BannedAccount>(b => b.AccountId == id)) data.Delete(a);
			service.ActiveSessions.TryRemove(id, out _);
			data.Delete(account);
			Logging.Write(Common.LogLevel.Info, "User management: deleted account {0}", id);
		}
	}
}
