namespace Server76.Common.Common;

/// <summary>
/// The flags of a combat style record (CSTY DATA); the callers only cast the value to it, so no
/// bit is named.
/// </summary>
[Flags]
public enum CSTY_DataFlags
{
}
