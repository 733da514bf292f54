using System;

namespace MelreTix
{
    /// <summary>Launcher settings.</summary>
    internal static class Config
    {
        /// <summary>
        /// The update server's updater.php; launcher.php is found beside it.
        /// The environment variable NORDEZO_UPDATER_URL points it elsewhere.
        /// </summary>
        public static readonly string UpdaterUrl =
            Environment.GetEnvironmentVariable("NORDEZO_UPDATER_URL") ?? "https://nordezo.example/updater.php";
    }
}
