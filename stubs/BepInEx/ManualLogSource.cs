// Stand-in for the mod loader: a named log source; every line goes to the engine log as "[Level  : source] msg".
using UnityEngine;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        string Line(string level, object data) => $"[{level,-7}: {SourceName}] {data}";

        public void LogInfo(object data) => Debug.Log(Line("Info", data));
        public void LogMessage(object data) => Debug.Log(Line("Message", data));
        public void LogDebug(object data) => Debug.Log(Line("Debug", data));
        public void LogWarning(object data) => Debug.LogWarning(Line("Warning", data));
        public void LogError(object data) => Debug.LogError(Line("Error", data));
    }
}
