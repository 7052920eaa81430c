// Stand-in for the mod loader: the config namespace (src names it in a using; no settings are read through it).
namespace BepInEx.Configuration
{
    /// <summary>A plugin's config file, by path; nothing is stored in it.</summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        public ConfigFile(string configPath, bool saveOnInit) { ConfigFilePath = configPath; }
    }
}
