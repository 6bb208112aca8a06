namespace Server76.Logic.Common
{
    /// <summary>
    /// The optional join password of this server. Its hash is kept in the settings' ServerPassword
    /// field; the caller saves the settings.
    /// </summary>
    public static class ServerPassword
    {
        public static bool IsRequired => !string.IsNullOrEmpty(Settings.Instance.ServerPassword);

        public static void Set(string password) => Settings.Instance.ServerPassword = PasswordHash.HashPassword(password);

        public static void Clear() => Settings.Instance.ServerPassword = "";

        public static bool Validate(string password) => PasswordHash.ValidatePassword(password, Settings.Instance.ServerPassword);
    }
}
