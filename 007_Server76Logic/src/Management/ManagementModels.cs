using System.Collections.Generic;

namespace Server76.Logic.Management;

/// <summary>
/// Public result for the key-protected 76client -> 76server account import
/// endpoints. The transaction password is never included in this result.
/// </summary>
public sealed record AccountImportResult(
    bool Ok,
    string Code,
    string? Error,
    string Username = null,
    string Suggestion = null,
    IReadOnlyList<ImportedCharacterResult>? Characters = null);

/// <summary>
/// Public result for import username availability.
/// </summary>
public sealed record AccountImportNameResult(
    bool Enabled,
    string Code,
    string? Error,
    bool Available,
    string Normalized = null,
    string Suggestion = null);
