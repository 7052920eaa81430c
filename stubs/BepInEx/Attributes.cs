// Stand-in for the mod loader: the attributes a plugin class carries (its id and what it depends on).
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public string MinimumVersion { get; }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion = null)
        {
            this.DependencyGUID = DependencyGUID;
            MinimumVersion = MinimumDependencyVersion;
        }
    }
}
