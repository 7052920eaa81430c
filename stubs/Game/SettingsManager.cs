// Stand-in for the game: the player's settings.
using System;

public class SettingsManager
{
    [Serializable]
    public class Settings
    {
        public bool entomophobia;
        public float screenShakeMultiplier = 1f;
    }

    public static Settings settings = new Settings();
}
