/*
 * Every quarter second, each live, active denizen that can see the player is made to target it.
 * Bloodbugs and drones have their target records written directly. Every other denizen type has
 * its targetComponent field found by reflection, and that lookup is cached per type. A throw from
 * one denizen is logged and skipped, so the other denizens are still handled in that pass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DarkMachine.AI;
using HarmonyLib;
using UnityEngine;

namespace QuameNix
{
    /// <summary>
    /// Every quarter second, every living denizen that can see the player and would hunt it
    /// takes the player as its target. It fills in the same sighting state that its own vision
    /// update fills in, so it goes on by its own rules.
    /// </summary>
    internal static class Aggro
    {
        /// <summary>
        /// Every is the spacing between passes in seconds. Memory is how many seconds the sight
        /// component keeps the player marked visible for generic denizens.
        /// </summary>
        const float Every = 0.25f, Memory = 4f;
        /// <summary>
        /// Holds the time of the next allowed pass. It starts at zero, so the first tick runs.
        /// </summary>
        static float next;

        public static void Register()
        {
            WKMapLoader.MapApi.Tick += Tick;
        }

        static void Tick()
        {
            // Throttle: a pass at 10.1 sets next to 10.35, so ticks before that return early. next
            // is set before the player checks, so a pass with no valid player still waits out the
            // interval.
            if (Time.time < next)
                return;
            next = Time.time + Every;

            var player = ENT_Player.playerObject;
            if (player == null || player.dead || CL_GameManager.noTarget || GameEntity.entities == null)
                return;
            using (PerfTick.Time())
            {
                // Iterates over a copied array, so a change to the entity list during the pass
                // does not disturb the loop.
                foreach (var entity in GameEntity.entities.ToArray())
                {
                    if (entity == null || entity.dead)
                        continue;
                    if (!(entity is Denizen den) || !den.gameObject.activeInHierarchy)
                        continue;
                    try
                    {
                        Look(den, player);
                    }
                    catch (Exception ex)
                    {
                        ArenaPlugin.Log.LogWarning($"Aggro: {den.name}: {ex.Message}");
                    }
                }
            }
        }

        static void Look(Denizen d, ENT_Player p)
        {
            var you = p.transform;
            var tagger = p.GetTagger();
            // Bloodbug branch. It retargets only when the bug does not already always target the
            // player, has a target record that is not the player, hunts the player's tags and can
            // see the player within sightDistance. It returns either way, so bloodbugs never reach
            // the generic path.
            if (d is DEN_Bloodbug bug)
            {
                var target = BugTarget(bug);
                if (!bug.alwaysTargetPlayer && target != null && target.transform != you
                    && Hunts(tagger, bug.targetTags, null) && bug.CanSeeTarget(you, bug.sightDistance))
                {
                    target.transform = you;
                    target.tagger = tagger;
                    target.entity = p;
                    target.isVisible = true;
                    target.lastSighted = you.position;
                    // Starting the timer at loseTargetTimer gives the bug its full countdown
                    // before it forgets the sighting.
                    target.lastSightedTimer = bug.loseTargetTimer;
                    bug.aiState = DEN_Bloodbug.AIStates.InvestigateLastSeenPosition;
                }
                return;
            }
            if (d is DEN_Drone drone)
            {
                var target = drone.GetTarget();
                // Same rules as for bloodbugs, plus the drone must be looking for a target and
                // have a sight component.
                if (!drone.alwaysTargetPlayer && drone.lookForTarget && target != null
                    && target.transform != you && Hunts(tagger, drone.targetTags, null)
                    && drone.sight != null && drone.sight.CanSeeTarget(drone.transform.position, you, drone.sight.sightDistance))
                {
                    target.transform = you;
                    target.tagger = tagger;
                    target.entity = p;
                    target.isVisible = true;
                    target.lastSighted = you.position;
                    target.lastSightedTimer = drone.loseTargetTimer;
                    drone.aiState = DEN_Drone.AIStates.Investigate;
                }
                return;
            }

            var ai = TargetOf(d);
            // Generic path: skip denizens with no AITargetComponent field, with AI disabled,
            // without sight, or already targeting the player.
            if (ai == null || d.disableAI || d.sight == null || ai.target.targetTransform == you)
                return;
            if (!Hunts(tagger, ai.targetScanTags, ai.targetIgnoreTags) || Pacified(d, p))
                return;
            if (!d.sight.CanSeeTarget(d.transform.position, you, d.sight.sightDistance))
                return;
            // The target component, the sight memory and the denizen's own target are all set, so
            // every place the denizen reads its target agrees.
            ai.SetTarget(you);
            d.sight.SetTargetAsVisible(you, Memory);
            d.target = you;
        }

        /// <summary>The AITargetComponent field of each denizen type, or null where the type has none.</summary>
        static readonly Dictionary<Type, FieldInfo> targetFields = new Dictionary<Type, FieldInfo>();

        /// <summary>
        /// True only if the player carries a scan tag and no ignore tag. A null ignore list ignores
        /// nothing.
        /// </summary>
        static bool Hunts(ObjectTagger you, string[] scan, string[] ignore)
            => you != null && scan != null && you.HasTagInList(scan) && (!(ignore != null && you.HasTagInList(ignore)));

        /// <summary>Hoppers leave the player alone with the pheromone perk or the pacify flag.</summary>
        static bool Pacified(Denizen d, ENT_Player p)
            => d is DEN_Hopper && (p.HasPerk("Perk_PheromoneGlands") || CL_GameManager.HasActiveFlag("pacifyroaches", false));

        static AITargetComponent TargetOf(Denizen d)
        {
            var t = d.GetType();
            // Results are cached per runtime type, including null, so a field that is missing or
            // of another type is looked up only once.
            if (!targetFields.TryGetValue(t, out var f))
            {
                f = AccessTools.Field(t, "targetComponent");
                if (f != null && f.FieldType != typeof(AITargetComponent))
                    f = null;
                targetFields[t] = f;
            }
            return f?.GetValue(d) as AITargetComponent;
        }

        static readonly AccessTools.FieldRef<DEN_Bloodbug, DEN_Bloodbug.Target> BugTarget
            = AccessTools.FieldRefAccess<DEN_Bloodbug, DEN_Bloodbug.Target>("bloodbugTarget");

        static readonly Perf.Section PerfTick = Perf.Make("*aggro");
    }
}
