namespace Server76.Logic.StoryTeller;

/// <summary>
/// One terminal menu selection proposed by Story-Teller.
/// <see cref="Summary"/> is its log text.
/// </summary>
public sealed class StoryTellerTerminalSelection
{
	public uint ActorEntityId { get; set; }

	public uint TerminalRefId { get; set; }

	public uint TerminalBaseId { get; set; }

	public uint TerminalIndex { get; set; }

	public ushort MenuItemId { get; set; }

	public uint QuestInstanceId { get; set; }

	public string MenuItemText { get; set; }

	public string ResponseText { get; set; }

	public string DisplayText { get; set; }

	public uint Submenu { get; set; }

	public int Type { get; set; }

	/// <summary>
	/// Example: terminal ref 0x0000ABCD base 0x00001234 menu 3 "Open". The quoted text is omitted
	/// when MenuItemText is null or empty, and it is not escaped.
	/// </summary>
	public string Summary => $"terminal ref 0x{TerminalRefId:X8} base 0x{TerminalBaseId:X8} menu {MenuItemId}" +
		(string.IsNullOrEmpty(MenuItemText) ? "" : " \"" + MenuItemText + "\"");
}

/// <summary>
/// Terminal menu-item types (TERM ANAM) named by quests. No menu-item type in the data is known to
/// be Radionuclide, so it takes -1, a value no menu item carries.
/// </summary>
public enum StoryTellerItemTerminalType
{
	Radionuclide = -1,
}

/// <summary>
/// One alias event proposed by Story-Teller.
/// </summary>
public sealed class StoryTellerAliasEvent
{
	public uint AliasId { get; set; }

	public string Kind { get; set; }

	public uint ActorEntityId { get; set; }

	public uint TargetEntityId { get; set; }

	public StoryTellerTerminalSelection TerminalSelection { get; set; }
}
