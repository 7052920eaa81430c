using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace QuameNix
{
    // The plugin's art: png files in the plugin's folder (beside its assembly), read once and kept.
    // The art does not ship with the code; a missing file gives a blank placeholder, or null where
    // the caller checks for it (Icon, Tex). The shield's files:
    //   Shield_Icon.png                                   the item's icon
    //   Shield_T<tier>_<Open|Mid|Closed>.png              the shield in hand, by curl frame
    //   Shield_T<tier>_<Mid|Closed>_Legs.png              its legs while curling
    //   Shield_T<tier>_Legs<pair>_<Out|Half|In>.png       a pair of legs, 0 to 3, while flat
    //   ..._Shine.png beside each of those three          the shimmer texture of that piece
    //   Shield_Fist_<Open|Clench>.png, Shield_Fingers_<Open|Clench>.png   the hand holding it
    internal static class ShieldArt
    {
        private const float PixelsPerUnit = 100f;
        private static readonly string[] Frames = { "Open", "Mid", "Closed" };   // Shield.Open, Mid, Closed
        private static readonly string[] LegStates = { "Out", "Half", "In" };    // ShieldHand.LegOut, LegHalf, LegIn

        // Misses are kept as null, so a missing file is looked for only once.
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
        private static Texture2D blank;
        private static string folder;

        private static string Folder
        {
            get
            {
                if (folder == null)
                {
                    // Empty for an assembly loaded from bytes: the files are then looked for in the
                    // working folder.
                    string at = typeof(ShieldArt).Assembly.Location;
                    folder = string.IsNullOrEmpty(at) ? "" : Path.GetDirectoryName(at) ?? "";
                }
                return folder;
            }
        }

        /// <summary>The item's icon, or null without its file, so the hammer's icon stays.</summary>
        public static Sprite Icon()
        {
            return Art("Shield_Icon.png", true);
        }

        public static Sprite HandSprite(int tier, int frame, bool legs)
        {
            return Art(HandName(tier, frame, legs) + ".png", false);
        }

        public static Texture2D HandShine(int tier, int frame, bool legs)
        {
            return Tex(HandName(tier, frame, legs) + "_Shine.png") ?? Blank;
        }

        public static Sprite Fist(bool clench, bool fingers)
        {
            return Art((fingers ? "Shield_Fingers_" : "Shield_Fist_") + (clench ? "Clench" : "Open") + ".png", false);
        }

        public static Sprite LegSprite(int tier, int pair, int state)
        {
            return Art(LegName(tier, pair, state) + ".png", false);
        }

        public static Texture2D LegShine(int tier, int pair, int state)
        {
            return Tex(LegName(tier, pair, state) + "_Shine.png") ?? Blank;
        }

        /// <summary>A png of the plugin's folder by file name, or null when it is missing or unreadable.</summary>
        public static Texture2D Tex(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }
            if (textures.TryGetValue(fileName, out Texture2D known))
            {
                return known;
            }
            Texture2D tex = null;
            string path = Path.Combine(Folder, fileName);
            try
            {
                if (File.Exists(path))
                {
                    // LoadImage (the engine's ImageConversion) sizes the texture to the image.
                    tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = Path.GetFileNameWithoutExtension(fileName) };
                    if (tex.LoadImage(File.ReadAllBytes(path)))
                    {
                        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    }
                    else
                    {
                        ArenaPlugin.Log.LogWarning("Art: " + fileName + " is not an image");
                        UnityEngine.Object.Destroy(tex);
                        tex = null;
                    }
                }
                else
                {
                    ArenaPlugin.Log.LogInfo("Art: no " + fileName + " in " + Folder + ", a blank instead");
                }
            }
            catch (Exception e)
            {
                ArenaPlugin.Log.LogWarning("Art: " + fileName + ": " + e.Message);
                tex = null;
            }
            textures[fileName] = tex;
            return tex;
        }

        // Tier 1 to 4 and frame 0 to 2; values outside are clamped.
        private static string HandName(int tier, int frame, bool legs)
        {
            return $"Shield_T{Mathf.Clamp(tier, 1, Shield.MaxTier)}_{Frames[Mathf.Clamp(frame, 0, Frames.Length - 1)]}{(legs ? "_Legs" : "")}";
        }

        private static string LegName(int tier, int pair, int state)
        {
            return $"Shield_T{Mathf.Clamp(tier, 1, Shield.MaxTier)}_Legs{pair}_{LegStates[Mathf.Clamp(state, 0, LegStates.Length - 1)]}";
        }

        // A sprite over the whole image, pivot in the middle. Without the file: null when orNull,
        // otherwise a sprite of the same name over the blank.
        private static Sprite Art(string fileName, bool orNull)
        {
            if (sprites.TryGetValue(fileName, out Sprite known))
            {
                return known;
            }
            Texture2D tex = Tex(fileName);
            Sprite art = null;
            if (tex != null || !orNull)
            {
                tex = tex ?? Blank;
                tex.wrapMode = TextureWrapMode.Clamp;
                art = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), PixelsPerUnit);
                art.name = Path.GetFileNameWithoutExtension(fileName);
                art.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            sprites[fileName] = art;
            return art;
        }

        // Four clear pixels, shared by every missing image.
        private static Texture2D Blank
        {
            get
            {
                if (blank != null)
                {
                    return blank;
                }
                blank = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "arena_blank" };
                for (int y = 0; y < 4; y++)
                {
                    for (int x = 0; x < 4; x++)
                    {
                        blank.SetPixel(x, y, Color.clear);
                    }
                }
                blank.Apply();
                blank.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return blank;
            }
        }
    }
}
