/*
 * Storage container choice: None (0) or Scrap (1).
 */
namespace Server76.Common.Common;

public enum PlayerStorageContainer : uint
{
    None,
    Scrap
}
