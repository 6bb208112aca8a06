/*
 * Routes local HTTP requests under /api/accounts to AccountAdministration. Unless the caller is
 * flagged as administrator, a bearer token must match the configured WebAPIKey. Failures from the
 * administration code are turned into JSON error replies: bad JSON or fields give 400, unknown
 * accounts 404, and conflicts 409.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Server76.Logic.Data.WebMessages.Routing;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Common;

namespace Server76.Logic.Management;

/// <summary>Local API: DELETE removes the account with its players, saves, cached session tokens, bans and live session.</summary>
public static class AccountApi
{
	/// <summary>
	/// Web defaults give camelCase output and case-insensitive property matching on input.
	/// </summary>
	public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

	/// <summary>
	/// Both sides are hashed to 32 bytes, so FixedTimeEquals compares equal-length values;
	/// header[7..] drops "Bearer ", and an empty key rejects every request.
	/// </summary>
	public static bool ValidBearer(string? header, string key)
		=> !string.IsNullOrEmpty(key) && header is not null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
		&& CryptographicOperations.FixedTimeEquals(SHA256.HashData(Encoding.UTF8.GetBytes(header[7..])), SHA256.HashData(Encoding.UTF8.GetBytes(key)));

	public static HTTPResponsePacket Handle(string method, string path, IDictionary<string, string>? headers, string body, bool administrator = false)
	{
		if (!administrator
			&& !ValidBearer(headers?.FirstOrDefault(h => h.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)).Value, Settings.Instance.WebAPIKey))
			return Reply(401, new { error = "Unauthorized" });
		// "/api/accounts/5/" splits into ["api","accounts","5"]; more than three segments, or
		// another prefix, gives 404.
		var parts = path.Trim('/').Split('/');
		if (parts.Length < 2 || parts[0] != "api" || parts[1] != "accounts" || parts.Length > 3) return Reply(404, new { error = "NotFound" });
		uint? id = null;
		if (parts.Length == 3)
		{
			if (!uint.TryParse(parts[2], out var parsed)) return Reply(400, new { error = "InvalidId" });
			id = parsed;
		}
		try
		{
			switch (method.ToUpperInvariant())
			{
				// Without an id, GET lists every account; an unknown id throws
				// KeyNotFoundException, which becomes a 404.
				case "GET": if (id is null) return Reply(200, AccountAdministration.List()); var account = ServiceHost.GetService<AccountService>().GetAccountById(id.Value) ?? throw new KeyNotFoundException(); return Reply(200, AccountAdministration.View(account));
				// POST is allowed only on the collection and replies 201, and PUT only with an id
				// and replies 200; any other combination falls to 405. A body of "null"
				// deserializes to null, which Save rejects as a 400.
				case "POST" when id is null:
				case "PUT" when id is not null: return Reply(id is null ? 201 : 200, AccountAdministration.Save(id, JsonSerializer.Deserialize<AccountInput>(body, Json)));
				case "DELETE" when id is not null: AccountAdministration.Delete(id.Value); return Reply(200, new { success = true });
				default: return Reply(405, new { error = "MethodNotAllowed" });
			}
		}
		catch (JsonException) { return Reply(400, new { error = "InvalidJson" }); }
		catch (ArgumentException) { return Reply(400, new { error = "InvalidFields" }); }
		catch (KeyNotFoundException) { return Reply(404, new { error = "NotFound" }); }
		catch (InvalidOperationException) { return Reply(409, new { error = "Conflict" }); }
	}

	/// <summary>
	/// The no-store header keeps account data out of HTTP caches.
	/// </summary>
	public static HTTPResponsePacket Reply(int status, object value) => new(JsonSerializer.Serialize(value, Json)) { StatusCode = status, Headers = new() { ["Cache-Control"] = "no-store" } };
}
