// Stand-in for BepInEx's Paths: only ConfigPath, the folder that plug-ins keep their .cfg and data files in.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string _configPath;

        /// <summary>
        /// The config folder. Settable so a host or a test can point it elsewhere; until set it is
        /// "BepInEx/config" under the current directory.
        /// </summary>
        public static string ConfigPath
        {
            get => _configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            set => _configPath = value;
        }
    }
}
