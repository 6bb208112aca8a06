namespace Server76.Common.Common;

/// <summary>
/// The flags of a combat style's data; the callers name no flag.
/// </summary>
[System.Flags]
public enum CSTY_DataFlags : int
{
}
