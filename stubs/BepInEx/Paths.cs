// Stand-in for the mod loader: its folders. The host sets ConfigPath (the plugins' config folder).
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
    }
}
