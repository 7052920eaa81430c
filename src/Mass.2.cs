using HarmonyLib;

using TMPro;

using UnityEngine;

using UnityEngine.SceneManagement;

using Object = UnityEngine.Object;



namespace QuameNix;



/// The death floor brought back for a run: parked below the entrance, held for a while, then

/// raised at a set rate under the player, swallowing the monsters that end up below it.

internal static class Mass

{

    const float HoldBelow = 4f, CatchUp = 10f, FarBelow = 60f, KillEvery = 0.25f, WarnAt = 30f, BreachDelay = 10f, BreachTime = 60f;



    static bool running, settling, warned;

    static float floor, ceiling, rate, nextKill, holdLeft;

    static int ticked;



    public static float Top => DEN_DeathFloor.GetHeight();



    /// Called as the exit opens. Brought up to just below the entrance, held there for hold

    /// seconds, then rising so it covers the climb to the exit in lifespan seconds, stopping

    /// short of cap.

    public static void Enter(Transform? entrance, Transform? exit, float lifespan, float cap = float.PositiveInfinity,

                             float hold = 0f)

    {

        var d = DEN_DeathFloor.instance;

        if (d == null || entrance == null) { ArenaPlugin.Log.LogWarning("Mass: none in the scene to bring back"); return; }

        d.SetActive(true);

        Traverse.Create(d).Field("hasStarted").SetValue(true);   // skips its start-up grace

        d.SetSpeedMultiplier(0f);

        // Stops four units under the cap; with the default infinite cap it never stops.
        ceiling = cap - 4f;

        Rate(entrance, exit, lifespan);

        // Only a floor below the target is settled up to it; one already above it is left where it
        // is.
        settling = d.transform.position.y < floor;

        // only to where it has to be far below: a fresh one from the pit would drag the floor up with it

        if (d.transform.position.y < floor - FarBelow) Place(d, floor - FarBelow);

        holdLeft = hold;

        warned = false;

        if (hold > 0f) Countdown.Live();

        running = true;

        ArenaPlugin.Log.LogInfo($"Mass: coming up to {floor:0.#} (now {d.transform.position.y:0.#}), " +

                                (hold > 0f ? $"held {hold:0.#} s, " : "") + $"then {rate:0.##} m/s");

    }



    /// The middle boss getting back up: the rate is worked out again from the new entrance and

    /// exit, and the floor makes its way back to below the entrance.

    public static void Restart(Transform? entrance, Transform? exit, float lifespan)

    {

        Rate(entrance, exit, lifespan);

        settling = true;   // the raise is the way back up, not a climb

        ArenaPlugin.Log.LogInfo($"Mass: back to {floor:0.#}, " + (holdLeft > 0f ? $"still held {holdLeft:0.#} s, " : "") +

                                $"then {rate:0.##} m/s");

        // the countdown carries on across the scene change, so the time held isn't granted a second time

    }



    /// The boss room cleared: after a short delay it rises with nothing to stop it.

    public static void Breach(Transform? entrance, Transform? exit)

    {

        if (entrance == null) return;

        Rate(entrance, exit, BreachTime);

        ceiling = float.PositiveInfinity;               // nowhere to stop at

        var d = DEN_DeathFloor.instance;

        settling = d != null && d.transform.position.y < floor;

        holdLeft = BreachDelay;                          // nothing's rising while it's being said

        // Marked already warned so the hold doesn't announce again on top of the breach countdown.
        warned = true;

        Countdown.Live();

        running = true;

        ArenaPlugin.Log.LogInfo($"Mass: breaking in (boss room cleared), {BreachDelay:0} s, then {rate:0.##} m/s");

    }



    static void Rate(Transform entrance, Transform? exit, float lifespan)

    {

        // Rate is height to climb over lifespan; with no exit it assumes 60 units, and lifespan is
        // held at least 1, so 60 units over 30 s gives 2 m/s.
        floor = entrance.position.y - 4f;

        // in hardmode the floor climbs at twice the speed

        rate = (exit != null ? Mathf.Abs(exit.position.y - entrance.position.y) : FarBelow) / Mathf.Max(lifespan, 1);

        if (CL_GameManager.IsHardmode()) rate *= 2f;

    }



    public static void Tick()

    {

        // Several callers can reach Tick in a frame; only the first one moves the floor.
        if (Time.frameCount == ticked) return;

        ticked = Time.frameCount;

        var d = DEN_DeathFloor.instance;

        if (!running || d == null || !d.isActiveAndEnabled || !d.IsActive() || Freeze.On || CL_GameManager.gMan.isPaused) return;

        d.SetSpeedMultiplier(0f); // its own drift paused above the challengers

        var y = d.transform.position.y;

        float dt = Time.deltaTime;

        // Settling is first, so the hold doesn't count down until the floor has reached its place
        // below the entrance.
        if (settling) { y = Mathf.MoveTowards(y, floor, CatchUp * dt); settling = y != floor; }

        else if (holdLeft > 0f)

        {

            holdLeft -= dt;                              // not counted while paused

            if (!warned && holdLeft <= WarnAt)

            {

                warned = true;

                // announced once, when the hold gets short

                BigText.Show($"THE MASS RISES IN {Mathf.CeilToInt(holdLeft)} SECONDS");

            }

        }

        else if (y < ceiling) y = Mathf.Min(y + rate * dt, ceiling);

        Place(d, y);

        // Swallowing runs at most every 0.25 s instead of every frame.
        if (Time.time >= nextKill) { nextKill = Time.time + KillEvery; Swallow(y); }

    }



    /// The floor is what's being walked on, so it travels toward the player, the way the real one

    /// follows whoever it's catching.

    static void Place(DEN_DeathFloor d, float y)

    {

        var p = ENT_Player.playerObject;

        var c = p != null ? p.transform.position : d.transform.position;

        d.transform.position = new Vector3(c.x, y, c.z);

    }



    /// Whether a denizen is spared by the mass.

    public static void Immune(GameEntity e, bool on) { if (e is Denizen d) d.diesInMass = !on; }



    static void Swallow(float y)

    {

        if (GameEntity.entities == null) return;

        // Copied first, since Kill can change the entity list while it is being walked.
        foreach (var e in GameEntity.entities.ToArray())

        {

            // challengers and their loot, not player parts: limbs register as GameEntity and Kill's the torso

            if (e is AIGameEntity && !e.dead && e.transform.position.y < y)

            {

                // Non-denizen AI entities always die; denizens only if diesInMass is on.
                if (e is not Denizen dd || dd.diesInMass)

                { ArenaPlugin.Log.LogInfo($"Mass: swallowed {((Object)e).name}"); e.Kill(""); }

            }

        }

    }



    public static void Reset() { running = false; settling = false; holdLeft = 0; }



    /// The time left on the hold, top right, drawn with OnGUI.

    class Countdown : MonoBehaviour

    {

        static Countdown? runner;

        GUIStyle? text;



        public static void Live()

        {

            if (runner != null) return;

            var go = new GameObject("arena_mass_countdown");

            Object.DontDestroyOnLoad(go);

            runner = go.AddComponent<Countdown>();

        }



        void OnGUI()

        {

            // Drawn only on Repaint, so each label is drawn once per frame rather than for every
            // GUI event.
            if (!running || holdLeft <= 0 || Event.current.type != EventType.Repaint) return;

            text ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperRight,fontStyle = FontStyle.Bold,wordWrap = false,richText = true };

            text.fontSize = (int)Mathf.Clamp(Screen.height * 0.035f, 18, 40);

            int s = Mathf.CeilToInt(holdLeft);

            // Minutes and seconds, rounded up: 61.2 s left shows 1:02.
            string line = $"MASS RISES IN {s/60}:{s%60:00}";

            var rect = new Rect(Screen.width - 620, 20, 600, text.fontSize * 1.5f);

            // A black copy two pixels down and right, drawn first, as a shadow under the red text.
            GUI.Label(new Rect(rect.x+2, rect.y+2, rect.width, rect.height), $"<color=#000000>{line}</color>", text);

            GUI.Label(rect, $"<color=#ff3030>{line}</color>", text);

        }

    }

}
