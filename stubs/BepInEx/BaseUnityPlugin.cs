// Stand-in for the mod loader: the base class of a plugin, a MonoBehaviour with its own log source.
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>The plugin's attribute, read from its class.</summary>
        public BepInPlugin Info { get; }

        /// <summary>The plugin's log, named after the plugin (its BepInPlugin name).</summary>
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(Info?.Name ?? GetType().Name);
        }
    }
}
