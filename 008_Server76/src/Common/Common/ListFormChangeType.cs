/*
 * Kinds of list form change, as a uint from Add (0) to Remove (3).
 */
namespace Server76.Common.Common;

public enum ListFormChangeType : uint
{
    Add,
    RemoveAdded,
    Revert,
    Remove
}
