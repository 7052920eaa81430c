using HarmonyLib;
using UnityEngine;

namespace QuameNix;

// The rising hostile floor, `DEN_DeathFloor`. Gone in stock on a mapped round, so
// arena rounds bring it back, and `ArenaPlugin` lets each one choose how.
internal static class Mass
{
    /// <summary>
    /// The held floor sits this far below the entrance, and a `cap` is lowered by the same 4 m.
    /// </summary>
    private const float HoldBelow = 4f;
    private const float CatchUp = 10f; // m/s, back to the floor after a respawn
    /// <summary>
    /// A floor further down than this is snapped up to it first, so catching up at 10 m/s takes no
    /// more than 6 s.
    /// </summary>
    private const float FarBelow = 60f;
    private const float KillEvery = 0.25f; // seconds
    private const float WarnAt = 30f; // seconds left on the hold when the warning shows

    /// <summary>
    /// `Tick` may be called more than once a frame; this lets only the first call in a frame run.
    /// </summary>
    private static int ticked;

    public static float Top => DEN_DeathFloor.GetHeight();

    private static bool running, settling, warned, stopped;
    private static float floor, ceiling;
    private static float rate;
    private static float nextKill;
    private static float holdLeft, releaseAt;

    // `cap` keeps the floor from climbing past it.
    public static void Enter(Transform entrance, Transform exit, float lifespan, float cap = float.PositiveInfinity, float hold = 0f)
    {
        var d = DEN_DeathFloor.instance;
        if (d == null || !entrance)
        {
            ArenaPlugin.Log.LogWarning("Mass: none in the scene to bring back");
            return;
        }
        d.SetActive(true);
        Traverse.Create(d).Field("hasStarted").SetValue(true);
        // The game's own movement is held at zero so that only `Tick` places the floor.
        d.SetSpeedMultiplier(0);
        stopped = false;
        // With the default infinite cap there is no ceiling.
        ceiling = cap - HoldBelow;
        Rate(entrance, exit, lifespan);
        // It settles only if it is below the new floor. A floor already above it stays where it is
        // and climbs from there.
        settling = d.transform.position.y < floor;
        if (d.transform.position.y < floor - FarBelow)
        {
            Place(d, floor - FarBelow);
        }
        // `hold` keeps it down for that many seconds, then it climbs for `lifespan`.
        holdLeft = hold;
        warned = false;
        // The countdown object is created only for a held start.
        if (hold > 0) Countdown.Live();
        running = true;
        ArenaPlugin.Log.LogInfo($"Mass: coming up to {floor:0.#} (now {d.transform.position.y:0.#}), " +
            (hold > 0 ? $"held {hold:0.#} s, " : "") +
            $"then {rate:0.##} m/s");
    }

    // A restart point back — up to the new entrance's and climbing at the new round's time.
    public static void Restart(Transform entrance, Transform exit, float lifespan)
    {
        Rate(entrance, exit, lifespan);
        // `MoveTowards` works in both directions, so this can also lower the floor to a new
        // entrance below it.
        settling = true; // down to the new floor and stay there until `holdLeft` runs out
        ArenaPlugin.Log.LogInfo($"Mass: back to {floor:0.#}, " +
            (holdLeft > 0 ? $"still held {holdLeft:0.#} s, " : "") +
            $"then {rate:0.##} m/s");
    }

    // The death floor handed back to the game.
    public static void Vanilla()
    {
        var d = DEN_DeathFloor.instance;
        if (d == null)
        {
            ArenaPlugin.Log.LogWarning("Mass: none in the scene to bring back");
            return;
        }
        // If the game already drives an active floor, it is left alone.
        if (!running && d.IsActive()) return; // already there — a second `arena` shouldn't restart it
        d.SetActive(true);
        Traverse.Create(d).Field("hasStarted").SetValue(true);
        Release();
    }

    // Frozen where it stands until `ReleaseIn`'s time comes.
    public static void Stop()
    {
        var d = DEN_DeathFloor.instance;
        if (d == null)
        {
            ArenaPlugin.Log.LogWarning("Mass: none in the scene to stop");
            return;
        }
        d.SetActive(true);
        Traverse.Create(d).Field("hasStarted").SetValue(true);
        d.SetSpeedMultiplier(0);
        settling = false;
        holdLeft = 0;
        // `running` stays true so `Tick` keeps the speed at zero while stopped.
        stopped = running = true;
        ArenaPlugin.Log.LogInfo($"Mass: stopped at {d.transform.position.y:0.#}");
    }

    // Lets a stopped floor go after `s` seconds.
    public static void ReleaseIn(float s) => releaseAt = Time.time + s;

    // Back to the game, if this was driving it.
    public static void LetGo()
    {
        if (running) Release();
    }

    public static void Release()
    {
        stopped = settling = running = false;
        holdLeft = releaseAt = 0;
        var d = DEN_DeathFloor.instance;
        if (d == null) return;
        // Undoes the zero speed `Reset` sets on custom-map modes.
        GameSpeed(1);
        d.SetSpeedMultiplier(1);
        ArenaPlugin.Log.LogInfo($"Mass: back to the game at {d.transform.position.y:0.#}, speed {d.GetCurrentSpeed():0.##}, active {d.IsActive()}");
    }

    private static void Rate(Transform entrance, Transform exit, float lifespan)
    {
        floor = entrance.position.y - HoldBelow;
        // For example, an entrance at 0 and an exit at 120 with a lifespan of 60 gives 2 m/s, and
        // 4 in hard mode. With no exit it climbs 60 m. A lifespan under 1 s counts as 1.
        rate = (exit != null ? Mathf.Abs(exit.position.y - entrance.position.y) : 60f) / Mathf.Max(lifespan, 1f);
        if (CL_GameManager.IsHardmode()) rate *= 2;
    }

    public static void Tick()
    {
        if (Time.frameCount == ticked) return;
        ticked = Time.frameCount;
        var d = DEN_DeathFloor.instance;
        // The hold does not count down while frozen or paused.
        if (!running || d == null || !d.isActiveAndEnabled || !d.IsActive() || Freeze.On || CL_GameManager.gMan.isPaused) return;
        d.SetSpeedMultiplier(0);
        var y = d.transform.position.y;
        var dt = Time.deltaTime;
        // The steps run in order: settle, then stopped, then hold, then climb. The hold counts
        // down only once the floor has settled.
        if (settling)
        {
            y = Mathf.MoveTowards(y, floor, CatchUp * dt);
            // `MoveTowards` never overshoots, so settling ends exactly on `floor`.
            settling = y != floor;
        }
        else if (stopped)
        {
            if (releaseAt > 0 && Time.time >= releaseAt) { Release(); return; }
        }
        else if (holdLeft > 0)
        {
            holdLeft -= dt;
            // The warning shows once per `Enter`. If the hold starts at 30 s or less, it shows on
            // the first counted frame.
            if (!warned && holdLeft <= WarnAt)
            {
                warned = true;
                BigText.Show($"THE MASS RISES IN {Mathf.CeilToInt(holdLeft)} SECONDS", 60, null);
            }
        }
        else if (y < ceiling)
        {
            y = Mathf.Min(y + rate * dt, ceiling);
        }
        // The floor follows the player's x and z every frame and keeps only its own height.
        Place(d, y);
        if (Time.time >= nextKill)
        {
            // Creatures are swept every 0.25 s, not every frame.
            nextKill = Time.time + KillEvery;
            Swallow(y);
        }
    }

    private static void Place(DEN_DeathFloor d, float y)
    {
        // With no player, the floor keeps its own x and z.
        var c = ENT_Player.playerObject != null ? ENT_Player.playerObject.transform.position : d.transform.position;
        d.transform.position = new Vector3(c.x, y, c.z);
    }

    // Keeps a denizen from dying in the mass, or lets it again.
    public static void Immune(GameEntity e, bool on)
    {
        if (e is Denizen dn) dn.diesInMass = !on;
    }

    // A roach killed without damage info gets an empty one.
    public static void Register()
    {
        new Harmony("rentenex.quamenix.mass").Patch(
            AccessTools.Method(typeof(DEN_Roach), nameof(DEN_Roach.Kill), new[] { typeof(string), typeof(Damageable.DamageInfo) }),
            prefix: new HarmonyMethod(typeof(Mass), nameof(RoachKillPrefix)));
    }

    private static void RoachKillPrefix(ref Damageable.DamageInfo info)
    {
        // `Swallow` kills without damage info, so a zero-damage info stands in for null.
        if (info == null) info = Damageable.DamageInfo.CreateDamageInfo(0, "");
    }

    private static void Swallow(float y)
    {
        if (GameEntity.entities == null) return;
        // Loops over a copy, so kills that change the list don't disturb the loop.
        foreach (var e in GameEntity.entities.ToArray())
        {
            // Only living AI entities strictly below the top are caught. One exactly level with it
            // survives.
            if (e is not AIGameEntity || e.dead || e.transform.position.y >= y) continue;
            // AI entities that aren't denizens always die. Denizens die only if `diesInMass` is
            // set.
            if (e is not Denizen dn || dn.diesInMass)
            {
                ArenaPlugin.Log.LogInfo("Mass: swallowed " + e.name);
                e.Kill("");
            }
        }
    }

    public static void Reset()
    {
        running = settling = stopped = false;
        holdLeft = releaseAt = 0;
        // Holds a custom-map mode's floor speed at zero until `Release` restores it.
        GameSpeed(0);
    }

    // Custom-map rounds drive the floor's speed through the game mode; this holds it or gives it back.
    private static void GameSpeed(float m)
    {
        var g = CL_GameManager.gamemode;
        if (g == null || g.modeTags == null || !g.modeTags.Contains("custommap")) return;
        g.gooSpeedMult = m;
        g.gooSpeedIncreaseMult = m;
    }

    private class Countdown : MonoBehaviour
    {
        private static Countdown runner;

        public static void Live()
        {
            if (runner != null) return;
            var g = new GameObject("arena_mass_countdown");
            DontDestroyOnLoad(g);
            runner = g.AddComponent<Countdown>();
        }

        private GUIStyle text;

        private void OnGUI()
        {
            if (!running || !Hud.Shown || holdLeft <= 0 || Event.current.type != EventType.Repaint) return;
            text ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperRight, fontStyle = FontStyle.Bold, wordWrap = false, richText = true };
            // The font is 3.5% of the screen height, kept within 18 to 40. At 1080 px this gives
            // 37.
            text.fontSize = (int)Mathf.Clamp(Screen.height * 0.035f, 18, 40);
            var left = Mathf.CeilToInt(holdLeft);
            // For example, 95 s shows as "1:35".
            var msg = $"MASS RISES IN {left / 60}:{left % 60:00}";
            var r = new Rect(Screen.width - 620, 20, 600, text.fontSize * 1.5f);
            // The black copy is drawn first, offset by 2 px, so the red text sits on top of its
            // shadow.
            GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), $"<color=#000000>{msg}</color>", text);
            GUI.Label(r, $"<color=#ff3030>{msg}</color>", text);
        }
    }
}
