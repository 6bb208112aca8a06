/*
 * Pairs a user name with a GUID; the name serves as its display text.
 */
namespace Server76.Launcher.Classes
{
    public class AutoLoginUser
    {
        public string Username { get; set; }
        public string GUID { get; set; }
        public override string ToString() => Username;
    }
}
