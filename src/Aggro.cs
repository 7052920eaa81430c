/*
 * Makes creatures turn on the player once they see it, and lets other code force a creature to
 * hunt it at once. Tick runs on the map loader's tick but scans only every quarter second, passing
 * each active Denizen to Look. Look takes one of three paths: bloodbugs through their private
 * target field, drones through GetTarget, and any other creature through a targetComponent field
 * found by reflection and cached per type. Each path checks the creature's tags against the
 * player's before writing the player in as its target. Alert does the same without a sight check
 * and also switches the creature into its hunting state.
 */
using System.Collections.Generic;
using System.Reflection;
using DarkMachine.AI;
using HarmonyLib;
using UnityEngine;

namespace QuameNix;

/// <summary>Creatures that can see the player and would hunt it take it as their target.</summary>
internal static class Aggro
{
    /// <summary>
    /// Seconds between scans, so there are at most four scans a second whatever the frame rate.
    /// </summary>
    private const float Every = 0.25f;
    /// <summary>
    /// Seconds a generic creature keeps the player marked visible after Look spots it.
    /// </summary>
    private const float Memory = 4f;
    /// <summary>
    /// Time.time from which the next scan may run; it starts at zero, so the first tick scans.
    /// </summary>
    private static float next;

    /// <summary>
    /// Holds null for types without a usable field too, so a miss is looked up only once per type.
    /// </summary>
    private static readonly Dictionary<System.Type, FieldInfo> targetFields = new Dictionary<System.Type, FieldInfo>();
    private static readonly AccessTools.FieldRef<DEN_Bloodbug, DEN_Bloodbug.Target> BugTarget =
        AccessTools.FieldRefAccess<DEN_Bloodbug, DEN_Bloodbug.Target>("bloodbugTarget");
    private static readonly Perf.Section PerfTick = Perf.Make("*aggro");

    public static void Register() => WKMapLoader.MapApi.Tick += Tick;

    private static void Tick()
    {
        if (Time.time < next) return;
        next = Time.time + Every;
        ENT_Player player = ENT_Player.playerObject;
        if (player == null || player.dead || CL_GameManager.noTarget || GameEntity.entities == null) return;
        using (PerfTick.Time())
        {
            // The loop runs over a copy, so changes to the entity list during a scan cannot break
            // it.
            foreach (GameEntity e in GameEntity.entities.ToArray())
            {
                if (e == null || e.dead) continue;
                if (!(e is Denizen d) || !d.gameObject.activeInHierarchy) continue;
                // A failing creature only logs a warning, and the rest are still scanned.
                try { Look(d, player); }
                catch (System.Exception ex) { ArenaPlugin.Log.LogWarning("Aggro: " + d.name + ": " + ex.Message); }
            }
        }
    }

    /// <summary>Makes the creature hunt the player at once, remembering it for <paramref name="memory"/>
    /// seconds; false if it would not take the player as its target.</summary>
    public static bool Alert(GameEntity e, ENT_Player p, float memory)
    {
        if (e == null || e.dead || !e.gameObject.activeInHierarchy || p == null || p.dead || CL_GameManager.noTarget) return false;
        // Hopper balls are woken in their own way, and the result of that wake is returned as is.
        if (HopperBall.Is(e)) return HopperBall.Wake(e, p);
        Transform you = p.transform;
        ObjectTagger tagger = p.GetTagger();
        if (e is DEN_Bloodbug bug)
        {
            DEN_Bloodbug.Target t = BugTarget(bug);
            // Unlike Look, a bug that already targets the player is alerted again unless it can
            // see the player right now.
            if (bug.alwaysTargetPlayer || t == null || (t.transform == you && t.isVisible) || !Hunts(tagger, bug.targetTags, null)) return false;
            t.transform = you;
            t.tagger = tagger;
            t.entity = p;
            // No sighting is claimed, so the bug works from lastSighted and the memory timer.
            t.isVisible = false;
            t.lastSighted = you.position;
            t.lastSightedTimer = memory;
            bug.aiState = DEN_Bloodbug.AIStates.hunting;
            return true;
        }
        if (!(e is Denizen d)) return false;
        AITargetComponent target = TargetOf(d);
        // A creature that still remembers the player is left alone and returns false, so repeated
        // alerts don't reset its memory.
        if (target == null || d.disableAI || d.sight == null || (target.target.targetTransform == you && d.sight.CanRemember())) return false;
        if (!Hunts(tagger, target.targetScanTags, target.targetIgnoreTags) || Pacified(d, p)) return false;
        target.SetTarget(you);
        d.sight.SetTargetAsVisible(you, memory);
        d.target = you;
        // Only Alert forces the hunt state; Look just sets the target and lets the creature's AI
        // react.
        d.ChangeState("hunt");
        return true;
    }

    private static void Look(Denizen d, ENT_Player p)
    {
        Transform you = p.transform;
        ObjectTagger tagger = p.GetTagger();
        if (d is DEN_Bloodbug bug)
        {
            DEN_Bloodbug.Target t = BugTarget(bug);
            // Any existing target on the player skips the bug, whether it is visible or not.
            if (bug.alwaysTargetPlayer || t == null || t.transform == you || !Hunts(tagger, bug.targetTags, null)) return;
            if (!bug.CanSeeTarget(you, bug.sightDistance)) return;
            t.transform = you;
            t.tagger = tagger;
            t.entity = p;
            t.isVisible = true;
            t.lastSighted = you.position;
            t.lastSightedTimer = bug.loseTargetTimer;
            bug.aiState = DEN_Bloodbug.AIStates.hunting;
        }
        else if (d is DEN_Drone drone)
        {
            DEN_Drone.Target t = drone.GetTarget();
            if (drone.alwaysTargetPlayer || !drone.lookForTarget || t == null || t.transform == you || !Hunts(tagger, drone.targetTags, null)) return;
            if (drone.sight == null || !drone.sight.CanSeeTarget(drone.transform.position, you, drone.sight.sightDistance, null, false, true)) return;
            t.transform = you;
            t.tagger = tagger;
            t.entity = p;
            t.isVisible = true;
            t.lastSighted = you.position;
            t.lastSightedTimer = drone.loseTargetTimer;
            drone.aiState = DEN_Drone.AIStates.hunting;
        }
        else
        {
            AITargetComponent target = TargetOf(d);
            if (target == null || d.disableAI || d.sight == null || target.target.targetTransform == you) return;
            if (!Hunts(tagger, target.targetScanTags, target.targetIgnoreTags) || Pacified(d, p)) return;
            // The sight test comes after the cheaper tag and pacify checks.
            if (!d.sight.CanSeeTarget(d.transform.position, you, d.sight.sightDistance, null, false, true)) return;
            target.SetTarget(you);
            d.sight.SetTargetAsVisible(you, Memory);
            d.target = you;
        }
    }

    /// <summary>
    /// With scan {"Player"} and ignore null, this is true only when the player's tagger carries
    /// "Player". A null tagger or null scan list always gives false.
    /// </summary>
    private static bool Hunts(ObjectTagger you, string[] scan, string[] ignore)
        => you != null && scan != null && you.HasTagInList(scan) && (ignore == null || !you.HasTagInList(ignore));

    /// <summary>
    /// Only hoppers are pacified, either by the pheromone perk or by the pacifyroaches flag.
    /// </summary>
    private static bool Pacified(Denizen d, ENT_Player p)
        => d is DEN_Hopper && (p.HasPerk("Perk_PheromoneGlands") || CL_GameManager.HasActiveFlag("pacifyroaches", false));

    private static AITargetComponent TargetOf(Denizen d)
    {
        System.Type type = d.GetType();
        if (!targetFields.TryGetValue(type, out FieldInfo field))
        {
            field = AccessTools.Field(type, "targetComponent");
            // A field of any other type counts as missing and is cached as null.
            if (field != null && field.FieldType != typeof(AITargetComponent)) field = null;
            targetFields[type] = field;
        }
        return field?.GetValue(d) as AITargetComponent;
    }
}
