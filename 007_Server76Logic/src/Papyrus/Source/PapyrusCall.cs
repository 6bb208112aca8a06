namespace Server76.Logic.Papyrus.Source;

/// <summary>
/// One call as the interpreter hands it to the server function registry. Target is the source text
/// before the function name ("Alias_Boss" in Alias_Boss.GetReference()), null for a call without
/// one. Arguments keep their source text (names, literals), so the registry resolves them itself;
/// an argument that needs working out first arrives as the literal of its value.
/// </summary>
public sealed class PapyrusCall
{
    public string Name { get; init; }
    public string Target { get; init; }
    public IReadOnlyList<string> Arguments { get; init; } = Array.Empty<string>();
}
