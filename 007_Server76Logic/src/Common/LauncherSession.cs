using System;
using System.Collections.Generic;

namespace Server76.Logic.Common
{
    /// <summary>
    /// This launcher process's session: the id it presents to servers (X-S76-Launcher) and the
    /// world the player picked, which a local server reads for loopback logins.
    /// </summary>
    public static class LauncherSession
    {
        public static string Id { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>0 when no world is picked.</summary>
        public static int SelectedWorldId { get; set; }

        public static Guid SelectedWorldInstanceId { get; set; }

        /// <summary>World id to content instance of the worlds installed for the client; null when not known.</summary>
        public static IReadOnlyDictionary<int, Guid> InstalledWorlds { get; set; }
    }
}
