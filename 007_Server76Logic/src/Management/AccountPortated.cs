/*
 * Records for importing an account: its characters as player, adventure and nuclear-winter save
 * JSON, optional seasons, a username request, and a per-character result.
 */
using Server76.Logic.MultiNode;

namespace Server76.Logic.Management;

public sealed record ImportedCharacter(
	uint SourcePlayerId,
	string PlayerJson,
	string AdventureSaveJson,
	string NuclearWinterSaveJson);

/// <summary>
/// An account to import, with its characters and saves.
/// </summary>
public sealed record AccountImportRequest(
	string Session,
	string Username,
	string Password,
	IReadOnlyList<ImportedCharacter> Characters,
	IReadOnlyList<TransferredSeason>? Seasons = null);

public sealed record AccountImportNameRequest(string Session, string Username);

public sealed record ImportedCharacterResult(uint PlayerId, string Name, int Level);
