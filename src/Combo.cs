using HarmonyLib;
using System;
using UnityEngine;
using Random = System.Random;

namespace QuameNix
{
    // A kill chain: the coin that drops escalates gold, platinum, ruby the longer the chain
    // runs. Fed by the player's kills only.
    internal static class Combo
    {
        const float Window = 6f;
        static bool on = true;
        static int count;
        /// <summary>
        /// -99 puts the last drop and tier change far in the past, so neither pulse shows at the
        /// start.
        /// </summary>
        static float dropAt = -99f, tierAt = -99f;
        static Runner runner;

        public static void Register()
        {
            new Harmony("rentenex.quamenix.combo").Patch(
                AccessTools.Method(typeof(GameEntity), nameof(GameEntity.Kill), new[] { typeof(string), typeof(Damageable.DamageInfo) }),
                prefix: new HarmonyMethod(typeof(Combo), nameof(KillPrefix)),
                postfix: new HarmonyMethod(typeof(Combo), nameof(KillPostfix)));
            WKMapLoader.MapApi.MapReset += Reset;
            ArenaConsole.Add("combo", args =>
            {
                // With no argument the command toggles; any word but "off" turns it on.
                on = args.Length > 0 ? args[0].ToLowerInvariant() != "off" : !on;
                // Turning off also drops the current chain, so turning back on starts from zero.
                if (!on) Reset();
                WKMapLoader.MapApi.Say("Kill chain " + (on ? "on" : "off"));
            }, "[on|off]: kill chain and roach meter", i => i == 0 ? new[] { "on", "off" } : null);
            var go = new GameObject("arena_combo");
            // Kept across scene loads so the meter keeps drawing after a level change.
            UnityEngine.Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<Runner>();
        }

        // A kill counts when the player personally killed a denizen that isn't a roach.
        static void KillPrefix(GameEntity __instance, out bool __state) { __state = __instance.dead; }
        static void KillPostfix(GameEntity __instance, Damageable.DamageInfo damageInfo, bool __state)
        {
            if (!on || __state || !__instance.dead || !(__instance is Denizen) || __instance is DEN_Roach) return;
            // Kills are not counted while Loot.Allowed is false.
            if (damageInfo?.sourceEntity == null || damageInfo.sourceEntity != ENT_Player.GetPlayer() || !Loot.Allowed) return;
            // The tier before this kill, compared at the end to set off the icon swell.
            var was = Next;
            count++;
            endsAt = Time.time + Window;
            // Every fifth kill of the chain drops a coin, and the count picks its tier; kill 15
            // drops platinum, kill 20 a ruby.
            if (++fill >= Barrel)
            {
                fill = 0;
                dropped++;
                dropAt = Time.time;
                Loot.Stand(__instance.transform.position, CoinAt(count));
            }
            if (Next != was) tierAt = Time.time;
        }

        const int Barrel = 5;
        const int PlatinumFrom = 8;
        const int RubyFrom = 16;
        static string CoinAt(int kill) => kill < PlatinumFrom ? "Denizen_Roach_Gold" : kill < RubyFrom ? "Denizen_Roach_Platinum" : "Denizen_Roach_Flying_Ruby";
        /// <summary>
        /// The kill that will drop the next coin; with count 6 and fill 1 that is kill 10, so
        /// platinum.
        /// </summary>
        static string Next => CoinAt(count + Barrel - fill);
        // The barrel fills one denizen at a time up to five, and each fill drops a coin:
        // gold to 7, platinum to 15, rubies after.
        static int fill;
        // Coins dropped in this chain.
        static int dropped;
        static float endsAt;

        /// <summary>
        /// endsAt is left alone; with count at 0, Update and OnGUI ignore it.
        /// </summary>
        static void Reset() { dropped = fill = count = 0; dropAt = tierAt = -99f; }

        class Runner : MonoBehaviour
        {
            static readonly Color GoldC = new Color(0.98f, 0.76f, 0.25f);
            static readonly Color PlatinumC = new Color(0.86f, 0.9f, 0.95f);
            static readonly Color RubyC = new Color(0.92f, 0.22f, 0.3f);
            static readonly Color Dark = new Color(0, 0, 0, 0.55f);
            GUIStyle text;
            void Update()
            {
                // The chain and coins dropped end when the window runs out, but fill is kept, so
                // the barrel carries over into the next chain.
                if (count > 0 && Time.time >= endsAt) count = dropped = 0;
            }

            // The roach meter: a bar that fills as you kill, in the colour of the coin that
            // drops next, with a drain bar for the window; the count on it is the kill chain.
            void OnGUI()
            {
                // Drawn only on Repaint, because OnGUI also runs for layout and input events.
                if (!on || count == 0 || Event.current.type != EventType.Repaint) return;
                if (text == null)
                    text = new GUIStyle(GUI.skin.label)
                    { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false };
                // Sizes are set for 1080 pixels high and scaled to the screen.
                float s = Screen.height / 1080f;
                var nextCoin = Next;
                var coin = nextCoin == "Denizen_Roach_Flying_Ruby" ? RubyC : nextCoin == "Denizen_Roach_Platinum" ? PlatinumC : GoldC;
                float w = 36 * s, h = 160 * s;
                float x = Screen.width - 30 * s - w, y = Screen.height * 0.5f - h * 0.5f;
                // A white flash that fades over 0.3 seconds after each coin drop.
                float pulse = Mathf.Clamp01(1f - (Time.time - dropAt) / 0.3f);
                Box(x - 2 * s, y - 2 * s, w + 4 * s, h + 4 * s, new Color(1, 1, 1, 0.5f));
                Box(x, y, w, h, Dark);
                // fill: how close the next coin is, from the bottom
                float fill = h * Combo.fill / Barrel;
                Box(x, y + h - fill, w, fill, coin);
                if (pulse > 0f) Box(x, y, w, h, new Color(1, 1, 1, pulse * 0.8f));
                // fill marks between the kills of one coin
                for (int i = 1; i < Barrel; i++)
                    Box(x, y + h * i / Barrel, w, 1.5f * s, new Color(0, 0, 0, 0.5f));
                text.fontSize = (int)(26 * s);
                Label(new Rect(x - 20 * s, y, w + 40 * s, h), count.ToString(), Color.white);
                // the window: a drain bar, recent kills keep it alive; it flickers at the end
                float left = Mathf.Clamp01((endsAt - Time.time) / Window);
                float dw = 5 * s;
                float dx = x - 8 * s - dw;
                // In the last quarter of the window the bar blinks about twice a second.
                bool flicker = left < 0.25f && Mathf.Sin(Time.time * 14f) < 0f;
                Box(dx, y, dw, h, new Color(1, 1, 1, 0.15f));
                Box(dx, y + h * (1 - left), dw, h * left, flicker ? new Color(coin.r, coin.g, coin.b, 0.35f) : coin);
                // the next coin's icon above the bar, swelling when the tier changes; the text is
                // the number of coins dropped
                float scale = 1 + 0.4f * Mathf.Clamp01(1f - (Time.time - tierAt) / 0.25f);
                float iw = 34 * s * scale;
                float ix = x + w * 0.5f - iw * 0.5f - 10 * s;
                float iy = y - 8 * s - iw;
                var icon = Loot.Icon(nextCoin);
                if (icon != null) DrawSprite(new Rect(ix, iy, iw, iw), icon);
                else Diamond(ix + iw * 0.5f, iy + iw * 0.5f, iw * 0.6f, coin);
                text.fontSize = (int)(20 * s * (1 + 0.3f * pulse));
                Label(new Rect(ix + iw, iy, 40 * s, iw), dropped.ToString(), Color.white);
            }

            void Label(Rect r, string s, Color c)
            {
                text.normal.textColor = new Color(0, 0, 0, 0.8f);
                // A dark copy two pixels down-right acts as a drop shadow.
                GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), s, text);
                text.normal.textColor = c;
                GUI.Label(r, s, text);
            }

            static void DrawSprite(Rect r, Sprite sp)
            {
                var tex = sp.texture;
                var tr = sp.textureRect;
                // Texture coordinates are normalised, so a sprite from an atlas shows only its own
                // part.
                GUI.DrawTextureWithTexCoords(r, tex, new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height));
            }

            static void Diamond(float cx, float cy, float d, Color c)
            {
                var m = GUI.matrix;
                GUIUtility.RotateAroundPivot(45f, new Vector2(cx, cy));
                Box(cx - d / 2, cy - d / 2, d, d, c);
                // The matrix is put back so the rotation doesn't carry into later drawing.
                GUI.matrix = m;
            }

            static void Box(float x, float y, float w, float h, Color c)
            {
                GUI.color = c;
                GUI.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture);
                // GUI.color is global and is reset so other IMGUI drawing is not tinted.
                GUI.color = Color.white;
            }
        }
    }
}
