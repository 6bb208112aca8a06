namespace Server76.Common.DiffHandling
{
    public enum ConsolePatchState
    {
        Missing,
        NotPatched,
        Patched,
    }

    /// <summary>
    /// The developer-console patch on the game executable. A patched executable has its unpatched
    /// original kept beside it (Fallout76.exe.console.bak); removing the patch puts that original
    /// back.
    /// </summary>
    public static class ConsolePatch
    {
        public static string BackupPath(string exe) => exe + ".console.bak";

        public static ConsolePatchState GetState(string exe) =>
            !File.Exists(exe) ? ConsolePatchState.Missing
            : File.Exists(BackupPath(exe)) ? ConsolePatchState.Patched
            : ConsolePatchState.NotPatched;

        /// <summary>Nothing to do when the executable is not patched. A locked file throws an IOException.</summary>
        public static void Remove(string exe)
        {
            var backup = BackupPath(exe);
            if (!File.Exists(backup))
                return;
            File.Copy(backup, exe, true);
            File.Delete(backup);
        }
    }
}
