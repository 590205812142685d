// Stand-in for BepInEx's Paths class (configuration API), written for this plugin.
// Only the members the plugin uses are provided.

using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string _gameRootPath;

        public static string GameRootPath
        {
            get
            {
                if (_gameRootPath == null)
                    _gameRootPath = Directory.GetCurrentDirectory();
                return _gameRootPath;
            }
            set { _gameRootPath = value; }
        }

        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}
