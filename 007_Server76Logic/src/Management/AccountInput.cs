namespace Server76.Logic.Management;

/// <summary>The fields an administrator may set when creating a host-auth account.</summary>
public sealed record AccountInput(
    string Username,
    string Password,
    string? DisplayName = null,
    string Role = "*",
    bool IsAdmin = false);
