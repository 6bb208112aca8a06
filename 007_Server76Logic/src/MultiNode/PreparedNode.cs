/*
 * Result of Prepare: node id, settings, saved file, log path, key.
 */
namespace Server76.Logic.MultiNode;

using Server76.Logic.Common;

public sealed record PreparedNode(
    string Id,
    SettingsContainer Settings,
    string SettingsFile,
    string LogFile,
    string? ServerKey = null);
