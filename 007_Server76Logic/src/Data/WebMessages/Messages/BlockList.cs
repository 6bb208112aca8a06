/*
 * Stores each account's block list as a JSON array in its own file under the server data path, and
 * rereads that file on every call. A missing file, or JSON that deserializes to null, reads as an
 * empty list.
 */
using Server76.Common;
using Server76.Logic.Common;

namespace Server76.Logic.Data.WebMessages.Messages;

public static class BlockList
{
    private static string FilePath(Guid owner) =>
        Path.Combine(Settings.Instance.ServerDataPath, "World", owner.ToString(), "FriendList", "blocklist.json");

    public static List<BlockedAccount> Read(Guid owner)
    {
        string path = FilePath(owner);
        return File.Exists(path) ? Json.Deserialize<List<BlockedAccount>>(File.ReadAllText(path)) ?? [] : [];
    }

    public static void Write(Guid owner, List<BlockedAccount> blocked)
    {
        string path = FilePath(owner);
        // Creates the owner's folder first, so the first block written for an account does not
        // fail on a missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, Json.Serialize(blocked));
    }

    // Compared as strings
    public static bool IsBlocked(Guid owner, Guid other)
    {
        string key = other.ToString();
        // Matches only the Guid's default hyphenated string form, so a buid stored in any other
        // form is never found.
        return Read(owner).Any(b => b.buid == key);
    }
}
