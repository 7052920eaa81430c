/*
 * Draws the spawn computer's trinket, weapon and play screens, a lag meter, and a trace of watched
 * game methods. The two list apps share one pattern: `Stale` compares `Campaign.Version` with the
 * last value drawn, and `Rebuild` redraws every tab from `Campaign`. Clicking a row toggles it
 * through `Campaign`, keeps the returned message and calls `Rebuild` at once. `Perf` hands out
 * named `Section` timers whose `Scope` adds ticks per frame, and a hidden `Runner` object folds
 * them into one-second reports. `PerkTrace` puts a Harmony prefix on a fixed list of game methods
 * and logs each call while `On` is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Application = UnityEngine.Application;
using Component = UnityEngine.Component;
using Object = UnityEngine.Object;
using WKMapLoader;

namespace QuameNix
{
    // =============================================================
    // Trinkets / Bindings app: a table of perks, click to toggle.
    // =============================================================
    public class TrinketApp : PcApp
    {
        /// <summary>
        /// Starting at -1 makes the first `Stale` check differ from `Campaign.Version`, so the
        /// first draw happens unless Version is -1 itself.
        /// </summary>
        int seen = -1;
        const int Cols = 2, Rows = 8;
        /// <summary>
        /// Holds the text from the last toggle. It stays on screen through later rebuilds until
        /// another click replaces it, possibly with null.
        /// </summary>
        string message;

        protected override string[] TabNames() => new[] { "Trinkets", "Bindings" };
        protected override bool Stale() => Campaign.Version != seen;

        protected override void Rebuild()
        {
            // Recording the version before drawing makes `Stale` false until `Campaign` changes
            // again.
            seen = Campaign.Version;
            // When trinkets are disabled, an empty list is passed so the page shows only the slot
            // bar and the explanation label.
            List(pages[0], Campaign.NoTrinkets ? new List<Trinket>() : Campaign.Trinkets.ToList(),
                Campaign.NoTrinkets ? "Trinkets are not available in Iron Knuckle" : "None found");
            List(pages[1], Campaign.Bindings.ToList(), "None found");
            if (counter != null) counter.text = $"{Campaign.SlotsUsed}/{Campaign.Slots}";
        }

        void List(Page p, List<Trinket> list, string empty = "None found")
        {
            Clear(p);
            // Each page shows 16 rows: two columns of eight.
            Paging(p, list.Count, Cols * Rows);
            SlotBar(p, 0.85f);
            // An empty list still gets paging and the slot bar, so the slot counts stay visible.
            if (list.Count == 0) { Label(p, empty, 0, 0.85f); return; }

            const int slotsPerPage = Cols * Rows;
            for (int i = 0; i < slotsPerPage; i++)
            {
                // The index runs across pages. For example, on page 1, cell i=9 shows list item
                // 16+9=25.
                int idx = p.page * slotsPerPage + i;
                if (idx >= list.Count) break;
                var t = list[idx];
                // Cells fill column by column. For i=9, c=9/8=1 and r=9%8=1, so the row spans x
                // 0.5 to 1. Its top is 0.85-1*0.85/8=0.74375 and its bottom is
                // 0.85-2*0.106=0.6375. The band above 0.85 is left for the slot bar.
                int c = i / Rows, r = i % Rows;
                float l = (float)c / Cols, rr = (float)(c + 1) / Cols;
                float top = 0.85f - r * 0.85f / Rows, bottom = 0.85f - (r + 1) * 0.85f / Rows;
                // A row is greyed out only when it is an unpicked trinket and every slot is used.
                // Bindings and trinkets already picked can always be clicked, so a picked trinket
                // can still be dropped.
                bool taken = !t.isBinding && !Campaign.IsPicked(t) && Campaign.SlotsUsed >= Campaign.Slots;
                string tip = t.description;
                // If `GetDescription` throws, the tooltip falls back to the plain `description`
                // field.
                try { tip = t.GetDescription(); } catch { }
                TickRow(p, l, bottom, rr, top, t.title, t.icon, Campaign.IsPicked(t), taken,
                    t.title + "\n" + tip + (taken ? "\n<color=#ff8080>No free slot - tick a binding.</color>" : ""),
                    () =>
                    {
                        message = Campaign.Toggle(t);
                        ArenaPlugin.Log.LogInfo(
                            $"Trinkets: clicked {t.name} ({(t.isBinding ? "binding" : "trinket")}) -> " +
                            $"picked [{string.Join(", ", Campaign.Picked.Select(x => x.name))}], " +
                            $"slots {Campaign.SlotsUsed}/{Campaign.Slots}{(message != null ? ", says: " + message : "")}");
                        // Redrawing straight after the toggle shows the new state and message
                        // without waiting for the next `Stale` check.
                        Rebuild();
                    });
            }
            // The message is drawn in the bottom strip of the page, from 0 to 0.07, below the
            // grid.
            if (message != null) Label(p, message, 0, 0.07f);
        }

        void SlotBar(Page p, float top)
        {
            int max = Campaign.Slots, used = Campaign.SlotsUsed;
            // Box width comes from the number of slots, capped at 0.045, with a 0.012 gap between
            // boxes. With 5 slots, 0.55/5-0.012=0.098, which is capped to 0.045. With 20 slots,
            // 0.0275-0.012 gives 0.0155. All boxes fit in the left 0.55 of the page.
            float w = Mathf.Min(0.045f, 0.55f / max - 0.012f);
            for (int i = 0; i < max; i++)
            {
                float x = i * (w + 0.012f);
                Box(p, x, 0.89f, x + w, 0.98f, Gold, null);
                // The inner box is inset 15% on each side. It is gold for the first `used` slots
                // and dark for the rest, so the bar reads as filled slots.
                Box(p, x + w * 0.15f, 0.902f, x + w * 0.85f, 0.968f, i < used ? Gold : Dark, null);
            }
            // Both labels sit at the right, from 0.58 to 1. Slots go on the top line. The score
            // multiplier fills the space between `top` and 0.935.
            Label(p, $"Slots {used}/{max}", 0.935f, 1f, TextAlignmentOptions.Right, 0.58f, 1f);
            Label(p, $"Score x{Campaign.ScoreMultiplier:0.##}", top, 0.935f, TextAlignmentOptions.Right, 0.58f, 1f);
        }
    }

    // =============================================================
    // Weapons app: the start-of-run hand and everything else that
    // unlocks by deed.
    // =============================================================
    public class WeaponsApp : PcApp
    {
        int seen = -1;
        const int Cols = 2, Rows = 8;
        string message;

        protected override string[] TabNames() => new[] { "Hand", "Support" };
        protected override bool Stale() => Campaign.Version != seen;

        protected override void Rebuild()
        {
            seen = Campaign.Version;
            HandPage(pages[0]);
            SupportPage(pages[1]);
            if (counter != null) counter.text = $"{Campaign.Hand.Count}/{1}";
        }

        // The stuff that is not a weapon.
        void SupportPage(Page p)
        {
            // Only unlocks that are not weapons are listed here. Locked items stay in the list,
            // shown as "LOCKED".
            var all = Campaign.Unlocks.Where(u => !u.weapon).ToList();
            Clear(p);
            Paging(p, all.Count, Cols * Rows);
            // A snapshot of the current support picks, used for both the header and each row's
            // tick.
            var on = Campaign.Support.ToList();
            Label(p, "Support: " + (on.Count > 0 ? string.Join(", ", on.Select(u => u.name)) : "none"),
                0.85f, 1f, TextAlignmentOptions.Left);
            const int per = Cols * Rows;
            for (int i = 0; i < per; i++)
            {
                int idx = p.page * per + i;
                if (idx >= all.Count) break;
                var u = all[idx];
                int c = i / Rows, r = i % Rows;
                TickRow(p, (float)c / Cols, 0.85f - (r + 1) * 0.85f / Rows,
                    (float)(c + 1) / Cols, 0.85f - r * 0.85f / Rows,
                    u.unlocked ? u.name : "LOCKED", null, on.Contains(u), !u.unlocked,
                    (u.unlocked ? u.name + "\n" + Tip(u) : "LOCKED\n" + u.how + u.Progress), () =>
                    {
                        message = Campaign.ToggleSupport(u);
                        Rebuild();
                    });
            }
            if (message != null) Label(p, message, 0, 0.07f);
        }

        /// <summary>
        /// Any id without its own case gets the generic "Unlocked." text.
        /// </summary>
        static string Tip(Campaign.Unlock u)
        {
            switch (u.id)
            {
                case "arena_coin_purse":
                    return "A pouch for roaches only. 5 gold make 1 platinum, 3 platinum make 1 ruby.";
                default:
                    return "Unlocked.";
            }
        }

        void HandPage(Page p)
        {
            // This page lists weapon unlocks only, the opposite filter to `SupportPage`, so each
            // unlock appears on exactly one tab.
            var all = Campaign.Unlocks.Where(u => u.weapon).ToList();
            Clear(p);
            Paging(p, all.Count, Cols * Rows);
            Label(p, "Hand: " + (Campaign.Hand.Count > 0 ? string.Join(", ", Campaign.Hand.Select(u => u.name)) : "none"), 0.85f, 1f, TextAlignmentOptions.Left);

            const int per = Cols * Rows;
            for (int i = 0; i < per; i++)
            {
                int idx = p.page * per + i;
                if (idx >= all.Count) break;
                var u = all[idx];
                int c = i / Rows, r = i % Rows;
                float top = 0.85f - r * 0.85f / Rows, bottom = 0.85f - (r + 1) * 0.85f / Rows;
                float l = (float)c / Cols, rr = (float)(c + 1) / Cols;
                TickRow(p, l, bottom, rr, top,
                    u.unlocked ? u.name : "LOCKED", null,
                    Campaign.InHand(u), !u.unlocked,
                    u.unlocked ? u.name + "\nUnlocked." : "LOCKED\n" + u.how + u.Progress,
                    () =>
                    {
                        message = Campaign.ToggleHand(u);
                        Rebuild();
                    });
            }
            if (message != null) Label(p, message, 0, 0.07f);
        }
    }

    // =============================================================
    // PLAY: the spawn computer's home screen. A settings page with
    // nothing on it yet; the counter shows the game's name.
    // =============================================================
    public class PlayApp : PcApp
    {
        protected override string[] TabNames() => new[] { "Settings" };

        protected override void Rebuild()
        {
            var p = pages[0];
            Clear(p);
            // Zero items with six per page leaves the page with no content to page through.
            Paging(p, 0, 6);
            Label(p, "Nothing here yet", 0, 1f);
            if (counter != null)
                counter.text = game.ToUpperInvariant();
        }
    }

    // =============================================================
    // Lag meter: console 'arenaperf [on|off]'. Shows FPS, frame times,
    // GC count and the ms per frame of each timed part of the mod,
    // refreshed every second and written to the log every five.
    // =============================================================
    internal static class Perf
    {
        /// <summary>
        /// The length of one report window in seconds of unscaled time. `Runner` compares it with
        /// `Time.unscaledTime`, so pausing or slowing game time does not stretch it.
        /// </summary>
        const float Window = 1f;
        const float LogEvery = 5f;
        static Runner runner;
        static readonly List<Section> sections = new List<Section>();

        public static bool On { get; private set; }

        /// <summary>
        /// Every section is kept for the life of the process, and `Runner` walks the whole list
        /// each frame. Calling this again with the same name adds a second, separate entry.
        /// </summary>
        public static Section Make(string name)
        {
            var s = new Section(name);
            sections.Add(s);
            return s;
        }

        public static void Register()
        {
            ArenaConsole.Add("arenaperf", args =>
            {
                // With no argument, the command flips the meter. With an argument, anything except
                // "off" (case ignored) turns it on.
                On = args.Length != 0 ? args[0].ToLowerInvariant() != "off" : !On;
                // The runner is created once and kept across scene loads. Turning the meter off
                // only makes its `Update` and `OnGUI` return early.
                if (On && runner == null)
                {
                    var go = new GameObject("arena_perf");
                    Object.DontDestroyOnLoad(go);
                    runner = go.AddComponent<Runner>();
                }
                MapApi.Say("Lag meter " + (On ? "on" : "off"));
            }, "[on|off]: FPS and ms per frame of each part of the mod",
            i => i == 0 ? new[] { "on", "off" } : null);
        }

        /// <summary>
        /// Converts `Stopwatch` ticks to milliseconds. For example, at 10,000,000 ticks per second,
        /// 25,000 ticks is 2.5 ms.
        /// </summary>
        static double Ms(long ticks) => ticks * 1000d / Stopwatch.Frequency;

        internal class Section
        {
            public readonly string name;
            /// <summary>
            /// `frame` and `calls` collect one frame's ticks and calls. `sum`, `worst` and
            /// `callsSum` collect over the current report window.
            /// </summary>
            public long frame, sum, worst;
            public int calls, callsSum;
            public string shown = "";

            public Section(string name) { this.name = name; }

            /// <summary>
            /// While the meter is off, this returns a default `Scope` whose section is null, so its
            /// `Dispose` records nothing.
            /// </summary>
            public Scope Time() => On ? new Scope(this, Stopwatch.GetTimestamp()) : default(Scope);
        }

        internal struct Scope : IDisposable
        {
            readonly Section s;
            readonly long start;

            public Scope(Section s, long start)
            {
                this.s = s;
                this.start = start;
            }

            public void Dispose()
            {
                if (s == null) return;
                // Adds the elapsed ticks to the current frame's total, so nested or repeated
                // scopes in one frame add up.
                s.frame += Stopwatch.GetTimestamp() - start;
                s.calls++;
            }
        }

        /// <summary>
        /// The very early execution order makes this `Update` run before most other scripts. It
        /// therefore folds the ticks gathered since its previous `Update` before new ones arrive.
        /// </summary>
        [DefaultExecutionOrder(-30000)]
        class Runner : MonoBehaviour
        {
            float windowStart, nextLog, frameSum, frameWorst;
            int frames, gcStart;
            GUIStyle style;
            string fps = "";
            string text = "";

            void Update()
            {
                if (!On) return;
                float dt = Time.unscaledDeltaTime;
                frames++;
                frameSum += dt;
                frameWorst = Mathf.Max(frameWorst, dt);
                foreach (var s in sections)
                {
                    // Moves each section's per-frame ticks into the window totals and keeps the
                    // largest single frame, then clears the frame counters for the next frame.
                    s.sum += s.frame;
                    s.worst = Math.Max(s.worst, s.frame);
                    s.callsSum += s.calls;
                    s.frame = 0;
                    s.calls = 0;
                }

                float now = Time.unscaledTime;
                // Between reports, only the per-frame sums are updated.
                if (now - windowStart < Window) return;

                int gc = GC.CollectionCount(0);
                // FPS is frames divided by the window's real length. For example, 60 frames in
                // 1.02 s gives about 59. GC is the number of generation-0 collections since the
                // last report.
                fps = $"FPS {frames / (now - windowStart):0}   frame avg {frameSum / frames * 1000f:0.0} ms, " +
                      $"worst {frameWorst * 1000f:0.0} ms   GC {gc - gcStart}";
                var lines = new List<string> { fps, "mod part: avg ms/frame | worst | calls/frame" };
                double total = 0;
                foreach (var s in sections)
                {
                    // A section with no calls in the window is skipped and its shown text is
                    // cleared. Its sums are already zero, because ticks are only added together
                    // with a call.
                    if (s.callsSum == 0)
                    {
                        s.shown = "";
                        continue;
                    }
                    s.shown = $"{s.name}: {Ms(s.sum) / frames:0.000} | {Ms(s.worst):0.00} | {(float)s.callsSum / frames:0.#}";
                    lines.Add(s.shown);
                    // Only sections whose name starts with "*" count toward the total. This lets
                    // nested sections be shown without being counted twice.
                    if (s.name.StartsWith("*")) total += Ms(s.sum) / frames;
                    s.sum = 0;
                    s.worst = 0;
                    s.callsSum = 0;
                }
                lines.Add($"mod total (* parts): {total:0.000} ms/frame");
                text = string.Join("\n", lines);

                // The log gets the same text at most once every five seconds, with line breaks
                // replaced so it fits on one log line.
                if (now >= nextLog)
                {
                    nextLog = now + LogEvery;
                    ArenaPlugin.Log.LogInfo("[arenaperf] " + text.Replace("\n", "  //  "));
                }

                windowStart = now;
                frames = 0;
                frameSum = 0;
                frameWorst = 0;
                gcStart = gc;
            }

            void OnGUI()
            {
                // Drawing happens only on repaint events and only after a first report exists.
                if (!On || Event.current.type != EventType.Repaint || text.Length == 0) return;
                if (style == null)
                    style = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, fontSize = 14, richText = false };
                Vector2 size = style.CalcSize(new GUIContent(text));
                GUI.color = new Color(1f, 1f, 1f, 0.9f);
                GUI.Box(new Rect(10f, 10f, size.x + 10f, size.y + 6f), text, style);
                GUI.color = Color.white;
            }
        }
    }

    // =============================================================
    // Perk trace: on by default. It prints one line for every watched
    // page/button/camera/player method the game runs: frame, name,
    // whose object it runs on, and its arguments (collections show
    // their first six items). Console 'perktrace' toggles it.
    // =============================================================
    internal static class PerkTrace
    {
        /// <summary>
        /// The trace is on by default. The Harmony patches stay installed when the trace is off;
        /// the prefix just returns early.
        /// </summary>
        public static bool On = true;

        static readonly (Type, string[])[] Watched =
        {
            (typeof(App_PerkPage), new[] { "SelectCard", "SubmitCard", "PurchaseSelected", "StandardPurchaseSequence",
                                           "UnstablePurchaseSequence", "PurchaseRefresh" }),
            (typeof(App_PerkPage_Card), new[] { "OnPointerClick", "Select", "Submit", "SubmitCard", "SelectCard", "BuyCard" }),
            (typeof(CL_ToggleButton), new[] { "Interact", "SetState", "SetStateWithoutEvent" }),
            (typeof(UT_CameraTakeover), new[] { "TakeoverCamera", "EndTakeover" }),
            (typeof(OS_Computer_Interface), new[] { "SetLeverState" }),
            (typeof(OS_Manager), new[] { "Deactivate", "SetInteractable", "CreateAppWindow" }),
            (typeof(ENT_Player), new[] { "AddPerk", "Lock", "UnLock", "SetInteractWhitelist", "StopInteractWhitelist" }),
            (typeof(UT_EventController), new[] { "PlayEvent" }),
        };

        public static void Register()
        {
            var harmony = new Harmony("rentenex.quamenix.perktrace");
            var prefix = new HarmonyMethod(typeof(PerkTrace).GetMethod("Prefix",
                BindingFlags.NonPublic | BindingFlags.Static));
            int patched = 0;
            // `DeclaredOnly` patches only methods declared on each listed type. Every overload
            // with a listed name is patched. Abstract and open generic methods are skipped, and a
            // failure to patch one method is logged without stopping the rest.
            foreach (var (t, names) in Watched)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Static |
                                               BindingFlags.Public | BindingFlags.NonPublic |
                                               BindingFlags.DeclaredOnly))
                    if (names.Contains(m.Name) && !m.IsAbstract && !m.ContainsGenericParameters)
                        try { harmony.Patch(m, prefix: prefix); patched++; }
                        catch (Exception e)
                        {
                            ArenaPlugin.Log.LogWarning($"perktrace: can't watch {t.Name}.{m.Name}: {e.Message}");
                        }
            ArenaPlugin.Log.LogInfo($"perktrace: watching {patched} game methods (console 'perktrace' = on / off).");
            MapApi.RegisterCommand("perktrace", _ =>
            {
                On = !On;
                MapApi.Say("perktrace " + (On ? "on" : "off"));
            });
        }

        /// <summary>
        /// Harmony fills these parameters by their special names: the patched method, its target
        /// (null for static methods), and its arguments.
        /// </summary>
        static void Prefix(System.Reflection.MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (!On) return;
            try
            {
                string owner;
                // The second null check uses Unity's overloaded comparison, so a destroyed
                // component gives an empty owner instead of throwing.
                if (__instance is Component c) owner = c != null ? c.gameObject.name : "";
                else owner = "";
                string args = __args == null ? "" : string.Join(", ",
                    System.Linq.Enumerable.Select(__args, a => Show(a)));
                ArenaPlugin.Log.LogInfo($"[perktrace] f{Time.frameCount} {__originalMethod.DeclaringType?.Name}.{__originalMethod.Name}({args}) on '{owner}'");
            }
            catch { }
        }

        static string Show(object a)
        {
            if (a == null) return "null";
            // Strings are checked before `IEnumerable`. Otherwise a string would be shown as a
            // list of its first six characters.
            if (a is string s) return "\"" + s + "\"";
            if (a is UnityEngine.Object u) return u != null ? u.name : "(gone)";
            if (a is System.Collections.IEnumerable en)
                return "[" + string.Join(", ", System.Linq.Enumerable.Take(System.Linq.Enumerable.Cast<object>(en), 6)
                    .Select(x => x == null ? null : x.ToString())) + "]";
            return a.ToString();
        }
    }
}
