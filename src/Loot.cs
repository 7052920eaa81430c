using System.Collections;

using System.Collections.Generic;

using System.Linq;


using HarmonyLib;

using UnityEngine;

using Object = UnityEngine.Object;



namespace QuameNix;



/// Beetle and rhino coins falling out of the middle boss for every player who still has cash to

/// win. Denizens are Rigidbodies on a flight path of their own, so they can't just be thrown at the

/// player: each coin is simply placed on its way down, landing on the floor, and handed over

/// afterwards. Off in Iron Knuckle, so that mode is untouched.

internal static class Loot

{

    internal const string Gold = "Denizen_Roach_Gold";

    internal const string Platinum = "Denizen_Roach_Platinum";

    internal const string Ruby = "Denizen_Roach_Flying_Ruby";



    static readonly Harmony harmony = new("rentenex.quamenix.loot");

    static readonly HashSet<System.Type> guarded = new();

    static Runner? runner;



    const float Every = 0.08f, SpeedMin = 6f, SpeedMax = 10f, Spread = 0.8f;

    const float Gravity = 9f, MaxFlight = 5f, FloorBelow = 30f;



    /// Off outside the arena and in Iron Knuckle.

    internal static bool Allowed => RoachBank.Active && !CL_GameManager.IsIronKnuckle();



    /// The middle boss's drop.

    public static void Boss(Vector3 at, bool mini, Transform parent)

    {

        if (!Allowed) return;

        bool hard = CL_GameManager.IsHardmode();

        var pool = new List<string>();

        if (!mini && !hard) pool.Add(Platinum);

        // Mini drops get 1 gold in hardmode, otherwise 5; full drops get 3 in hardmode, otherwise
        // 5, plus one platinum outside hardmode.
        pool.AddRange(Enumerable.Repeat(Gold, mini ? (hard ? 1 : 5) : (hard ? 3 : 5)));

        Live();

        // Starts one unit above the drop point so the first coins don't spawn inside the floor.
        runner!.StartCoroutine(Burst(at + Vector3.up, pool, parent));

    }



    /// A coin where a downed challenger fell.

    public static void Stand(Vector3 at, string coin)

    {

        if (!Allowed) return;

        Live();

        var e = Make(coin, at, Quaternion.identity, null);

        // Only a roach is stood on the floor; any other entity keeps its spawn spot and just has
        // its force zeroed.
        if (e is not DEN_Roach r) return;

        if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out var hit, FloorBelow, r.worldMask,

                            QueryTriggerInteraction.Ignore))

            Land(r, hit, Vector3.forward);

        e.SetForce(Vector3.zero);

    }



    static readonly Dictionary<string, Sprite?> icons = new();



    /// The coin the loot window shows. Walking a prefab every frame while looking was what lagged.

    internal static Sprite? Icon(string coin)

    {

        // A null result is cached too, so a missing prefab isn't searched for again.
        if (icons.TryGetValue(coin, out var s)) return s;

        var prefab = Spawner.Prefab(coin);

        s = prefab != null ? prefab.GetComponentInChildren<Item_Object>(true)?.itemData?.normalSprite : null;

        icons[coin] = s;

        return s;

    }



    /// Hosts the coroutines, kept across scene loads so a flight in progress finishes.

    static void Live()

    {

        if (runner != null) return;

        var go = new GameObject("arena_loot");

        Object.DontDestroyOnLoad(go);

        runner = go.AddComponent<Runner>();

    }



    static GameEntity? Make(string id, Vector3 at, Quaternion rot, Transform? parent)

    {

        var prefab = Spawner.Prefab(id);

        if (prefab == null) { ArenaPlugin.Log.LogWarning($"Loot: no '{id}' in the game"); return null; }

        var go = Object.Instantiate(prefab, at, rot, parent);

        go.SetActive(true);   // the asset ships switched off

        var e = go.GetComponentInChildren<GameEntity>();

        if (e != null)

        {

            // Patched once per runtime type; the HashSet makes repeat calls for the same type
            // return early.
            Guard(e.GetType());

            e.gameObject.AddComponent<Shield>();

        }

        // Set after the shield so every spawned roach, flying or standing, can't be squashed.
        if (e is DEN_Roach roach) roach.canSquish = false;  // No CanSquishThis: a landing doesn't squash coins

        ArenaPlugin.Log.LogInfo($"Loot: {id} at {at}");

        return e;

    }



    /// Comes out thick and a little high, in whichever direction it pleases.

    static IEnumerator Burst(Vector3 at, List<string> ids, Transform? parent)

    {

        foreach (var id in ids)

        {

            var e = Make(id, at, Random.rotation, parent);

            var a = Random.insideUnitCircle * Spread;

            // The spread is at most 0.8 sideways against 1 up before normalizing, so every coin
            // leaves upward at 6 to 10 units a second.
            var v = new Vector3(a.x, 1f, a.y).normalized * Random.Range(SpeedMin, SpeedMax);

            if (e is DEN_Roach roach) runner!.StartCoroutine(Fly(roach, v));   // doesn't wait for it

            else if (e != null) e.SetForce(v);

            yield return new WaitForSeconds(Every);

        }

    }



    /// Flight by hand, resting where it meets the floor, geometry included: between the previous

    /// step and that rest there's only this coin on the path. Moving by rigidbody velocity would

    /// sink through the floor on the frame it's placed.

    static IEnumerator Fly(DEN_Roach r, Vector3 v)

    {

        // Switched off during the hand-driven flight and back on after, so its own movement
        // doesn't fight the placement.
        r.active = false;

        float t = 0f;

        // Capped at five seconds: a coin that never meets the floor is released where it is.
        while (r != null && !r.dead && t < MaxFlight)

        {

            float dt = Time.deltaTime;

            t += dt;

            var from = r.transform.position;

            var step = v * dt;

            // Velocity is updated after the step is taken, so this frame moves with the old
            // velocity and gravity applies from the next.
            v += Vector3.down * Gravity * dt;

            // The ray reaches 0.05 past the step so a coin about to touch the floor lands instead
            // of resting just above it.
            if (step.sqrMagnitude > 0 &&

                Physics.Raycast(from, step, out var hit, step.magnitude + 0.05f, r.worldMask,

                                QueryTriggerInteraction.Ignore))

            { Land(r, hit, v); break; }

            r.transform.position = from + step;

            if (step.sqrMagnitude > 0) r.transform.rotation = Quaternion.LookRotation(step);

            yield return null;

        }

        if (r != null) { r.active = true; r.SetForce(Vector3.zero); }

    }



    /// Standing on the floor it struck, the way the boss hoards stand: axis along the surface,

    /// nose roughly the way it was going.

    static void Land(DEN_Roach r, RaycastHit hit, Vector3 dir)

    {

        var fwd = Vector3.ProjectOnPlane(dir, hit.normal);

        // When travel is along the normal the projection vanishes, so any vector across the normal
        // stands in for forward.
        if (fwd.sqrMagnitude < 1e-3f) fwd = Vector3.Cross(hit.normal, Vector3.right);

        r.transform.position = hit.point + hit.normal * r.floorOffset;

        // The normal becomes forward and the travel direction becomes up, leaving the coin's axis
        // lying along the surface.
        r.transform.rotation = Quaternion.LookRotation(hit.normal, fwd);

    }



    /// Kill() dies the moment a coin goes below the floor: the kill band, the death field and the

    /// respawn height all mean a coin that falls off the map is replaced by a fresh one up top. So

    /// while there's going to be a floor under it, that Kill is refused. Unpatched outside the

    /// arena, so coins everywhere else die as they always have.

    static void Guard(System.Type t)

    {

        if (!guarded.Add(t)) return;

        try

        {

            // Kill(string, DamageInfo) is looked up by its exact signature; if it doesn't exist
            // the catch logs it and the coin stays unshielded.
            harmony.Patch(AccessTools.Method(t, "Kill", new System.Type[] { typeof(string), typeof(Damageable.DamageInfo) }),

                          prefix: new HarmonyMethod(typeof(Loot), nameof(KillPrefix)));

            ArenaPlugin.Log.LogInfo($"Loot: {t.Name}.Kill shielded");

        }

        catch (System.Exception ex) { ArenaPlugin.Log.LogWarning($"Loot: couldn't shield {t.Name}: {ex.Message}"); }

    }



    /// <summary>
    /// Returning false skips the original Kill, so a shielded coin only dies once the death floor
    /// is above it.
    /// </summary>
    static bool KillPrefix(GameEntity __instance)

        => __instance.GetComponent<Shield>() == null     // every coin in the game shares this Kill

        || DEN_DeathFloor.GetHeight() > __instance.transform.position.y;



    /// Marks the coins that are going to be allowed to fall, so the guard can't touch another one.

    class Shield : MonoBehaviour { }



    class Runner : MonoBehaviour { }

}
