using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace QuameNix
{
    // Hoppers in a group of three or more act as one school. Between formations they circle you; then
    // either they close into a tight ring and all lunge through you at once, or they take turns biting one
    // at a time at least BarrageGap apart, or they line up and sweep back and forth through you five times.
    //
    // Every ball is a plain hopper playing its ordinary hunt game, so this only has to tell each one where
    // to go and when to bite.
    internal class PiranhaSwarm : MonoBehaviour
    {
        const int MinSwarm = 3;             // under this they keep their ordinary lone game
        const float JoinRange = 30f;        // new hoppers within this of a swarm join it
        const float GapTime = 1.5f;             // circling you before a formation
        const float LooseRange = 4f;        // the gap from you
        const float SpreadRange = 9f;       // the gap while the barrage runs
        const float LooseSpeed = 12f;       // walking speed between formations
        const float LooseSpin = 25f;        // degrees per second the gap turns at
        const float GatherSpeed = 20f;      // running to your ring before a bite
        const float GatherMax = 4f;         // gives up waiting for every ball to reach it
        const float InPlace = 1.5f;         // how close counts as there
        const float RingRange = 8.5f;       // the tight ring, outside the reticle
        const float RingSpin = 60f;         // degrees per second
        const float TellTime = 0.35f;       // they hold still, so the bite is readable
        const float StrikeSpeed = 20f;      // running from the ring to the bite point
        const float StrikeOver = 6f;        // past your feet, along its own approach
        const float StrikeMax = 2.5f;       // the strike ends after this even if a ball has not arrived
        const float SpreadTime = 1f;            // how long the school opens out before the bites
        const float BarrageGap = 0.4f;      // at least this between bites, so the school never stacks
        const float FlockRange = 15f;       // how far the pass draws out
        const float FlockMin = 8f;          // below this there is no room to pass
        const float WallLook = 3f;          // what a wall beyond the line's spot is worth when picking it
        const float WallGap = 1.5f;         // keeps each ball off the wall it is passing
        const float LineWidth = 12f;        // sideways limit, kept off the walls
        const float WaveSpeed = 18f;        // how fast the line advances along its heading
        /// <summary>
        /// A lagging ball runs at 23.4 against the line's 18, so it regains its slot within the
        /// pass.
        /// </summary>
        const float WaveCatchUp = 1.3f;     // a wave ball that falls back runs at this times the line
        const float Overshoot = 10f;        // how far past you the pass runs before coming back
        const int Passes = 5;               // through the group before the formation ends
        const float FormHold = 0.4f;        // settling into the line before the wave moves

        const float ReformMax = 2f;         // longest it waits for the school to settle before a pass

        /// <summary>
        /// CanHit stays false for HitGap after each Hit, so at most one hit per 0.75 seconds gets
        /// through when CanHit is checked.
        /// </summary>
        const float HitGap = 0.75f;         // fastest the school can be hit again and again
        // How far above the ground a hopper that is standing still glides.
        const float BallHeight = 0.5f;

        enum Formation { Circle, Barrage, Flock }
        enum Move { Gap, Gather, Tell, Strike, Spread, Barrage, Line, Pass }

        Move move = Move.Gap;
        Formation next = Formation.Circle, doing;   // what circling is for, and what the move just started is
        /// <summary>
        /// All timers are Time.time stamps, so time spent while the player is missing or dead still
        /// runs them out.
        /// </summary>
        float moveEnd, nextAttack, spin, lastBearing, nextHit, formedAt, travel, travelEnd;
        bool anyBearing;
        int pass;                           // the pass being run, counted through the group
        /// <summary>
        /// Order matters: index i is a ball's slot on the ring or the line, so the list is
        /// re-sorted before each formation.
        /// </summary>
        readonly List<HopperBall.Ball> balls = new List<HopperBall.Ball>();
        readonly List<HopperBall.Ball> queue = new List<HopperBall.Ball>();   // who has not yet had their turn in a barrage
        readonly Dictionary<HopperBall.Ball, Vector3> targets = new Dictionary<HopperBall.Ball, Vector3>();   // where each has been sent
                                            // The line the group passes along: the middle of it, the way it faces,
                                            // the side to either end, and how far each end can go without a wall.
        Vector3 anchor, heading, side;
        float left, right;

        /// <summary>
        /// Every live swarm, kept by Awake and OnDestroy, so Look can find one to join.
        /// </summary>
        static readonly List<PiranhaSwarm> swarms = new List<PiranhaSwarm>();

        public bool CanHit => Time.time >= nextHit;

        public void Hit() => nextHit = Time.time + HitGap;

        // Called when a piranha finishes a hunt, before it settles into its ordinary game. A ball that can
        // already reach a swarm joins the nearest one; otherwise three or more nearby form a swarm of their own.
        public static void Look(HopperBall.Ball b)
        {
            // Joins the first swarm in the list with any ball within JoinRange, and stops looking
            // there.
            var at = b.transform.position;
            foreach (var other in swarms)
                if (other != null && other.balls.Any(o => o != null && Vector3.Distance(o.transform.position, at) <= JoinRange)) { other.Add(b); return; }
            // Only hunting hoppers of swarm size that are not already in a swarm count toward a
            // new one.
            var near = HopperBall.Ball.All.Where(o => o != null && o.SwarmSize && o.Hunting && o.swarm == null
                && Vector3.Distance(o.transform.position, at) <= JoinRange).ToList();
            if (near.Count < MinSwarm) return;
            // A new swarm starts in the gap move, circling for GapTime before its first formation.
            var s = new GameObject("arena_piranha_swarm").AddComponent<PiranhaSwarm>();
            s.moveEnd = Time.time + GapTime;
            foreach (var o in near) s.Add(o);
            ArenaPlugin.Log.LogInfo($"Piranha swarm: formed, {near.Count} balls");
        }

        void Add(HopperBall.Ball b) { balls.Add(b); b.JoinSwarm(this); }

        void Awake() => swarms.Add(this);
        void OnDestroy() => swarms.Remove(this);

        void FixedUpdate()
        {
            // Gone or non-hunting balls leave first, so every count below is of balls that can
            // still act; an empty school removes itself.
            balls.RemoveAll(b => b == null || !b.Hunting);
            if (balls.Count == 0)
            {
                ArenaPlugin.Log.LogInfo("Piranha swarm: all gone");
                Destroy(gameObject);
                return;
            }
            var player = ENT_Player.playerObject;
            // With no live player the school is not driven this frame, though its timers keep
            // running.
            if (player == null || player.dead) return;
            var you = player.transform.position;
            float dt = Time.fixedDeltaTime;
            // Below MinSwarm only the spread and the barrage carry on; any other formation ends where it is.
            if (move != Move.Gap && move != Move.Spread && move != Move.Barrage && balls.Count < MinSwarm)
            {
                EndFormation("too few left");
                return;
            }
            switch (move)
            {
                case Move.Gap:                      // wide, slow circle around you
                    Loose(you, dt);
                    if (Time.time >= moveEnd) StartNext(you);
                    break;

                case Move.Gather:                   // closing on your ring
                    Ring(you, dt);
                    // Whichever comes first, every ball in its slot or GatherMax seconds, so a
                    // ball that cannot reach the ring never stalls the school.
                    if (Time.time >= moveEnd || InRing(you))
                    {
                        foreach (var b in balls) b.Bark();
                        move = Move.Tell;
                        moveEnd = Time.time + TellTime;
                    }
                    break;

                case Move.Tell:                     // holding still on the ring, so the bite is readable
                    Ring(you, dt);
                    if (Time.time >= moveEnd) StartStrike(you);
                    break;

                case Move.Strike:                   // running through you, all together
                    Strike(you, dt);
                    break;

                case Move.Spread:                   // drawing out around you before the bites start
                    Loose(you, dt, SpreadRange);
                    if (Time.time >= moveEnd)
                    {
                        // The queue is filled once here, so a hopper that joins during the barrage
                        // gets no bite in it.
                        queue.Clear();
                        queue.AddRange(balls);
                        anyBearing = false;
                        // Setting nextAttack to now lets the first bite go on the first barrage
                        // frame.
                        nextAttack = Time.time;
                        move = Move.Barrage;
                    }
                    break;

                case Move.Barrage:                  // the school comes in one bite at a time
                    Barrage(you, dt);
                    break;

                case Move.Line:                     // lining up along the way it is about to go
                    FormLine(you);
                    // At least FormHold in line, then whichever comes first: everyone in place or
                    // moveEnd.
                    if (Time.time >= formedAt + FormHold && (Time.time >= moveEnd || InLine())) StartPass(you);
                    break;

                case Move.Pass:                     // the whole group coming back through where it started
                    travel += WaveSpeed * dt;
                    // The front stops at travelEnd even when the last step carries travel past it.
                    var front = anchor + heading * Mathf.Min(travel, travelEnd);
                    for (int i = 0; i < balls.Count; i++) balls[i].Order(Slot(front, i), WaveSpeed * WaveCatchUp);
                    if (travel >= travelEnd)
                    {
                        // The next line forms where this pass ended and SortLine turns it back
                        // toward you, so each pass comes back through you from the far side.
                        anchor = front;
                        if (++pass >= Passes) { EndFormation($"{pass} passes"); break; }
                        move = Move.Line;
                        formedAt = Time.time;
                        moveEnd = Time.time + ReformMax;
                        SortLine(you);
                    }
                    break;
            }
        }

        // Starts the formation whose turn it is; with fewer than MinSwarm balls only the barrage is run.
        void StartNext(Vector3 you)
        {
            // doing is set before any branch that can end, so EndFormation rotates on from the
            // formation actually tried.
            doing = balls.Count < MinSwarm ? Formation.Barrage : next;
            ArenaPlugin.Log.LogInfo($"Piranha swarm: {doing} starts, {balls.Count} balls");
            switch (doing)
            {
                case Formation.Circle:
                    SortRound(you);
                    move = Move.Gather;
                    moveEnd = Time.time + GatherMax;
                    break;
                case Formation.Barrage:
                    move = Move.Spread;
                    moveEnd = Time.time + SpreadTime;
                    break;
                case Formation.Flock:
                    // A flock with no room ends at once and next becomes Circle, so the flock is
                    // skipped this round.
                    if (!PickLine(you)) { EndFormation("no room"); break; }   // not enough space
                    pass = 0;
                    move = Move.Line;
                    formedAt = Time.time;
                    moveEnd = Time.time + GatherMax;
                    SortLine(you);
                    break;
            }
        }

        void EndFormation(string why)
        {
            ArenaPlugin.Log.LogInfo($"Piranha swarm: {doing} ends ({why}), {balls.Count} balls");
            // Circle, then Barrage, then Flock, then round again. It follows doing, so a barrage
            // forced by a small school still moves next on to Flock.
            next = doing == Formation.Circle ? Formation.Barrage : doing == Formation.Barrage ? Formation.Flock : Formation.Circle;
            move = Move.Gap;
            moveEnd = Time.time + GapTime;
        }

        // Every ball on its own point around you. Point i of N, so they sit evenly spaced on the ring.
        void Round(Vector3 you, float range, float speed)
        {
            // Charging balls are left to their bite; their index still holds a slot, so the others
            // keep their spacing.
            for (int i = 0; i < balls.Count; i++) if (!balls[i].Charging) balls[i].Order(RoundSlot(you, i, range), speed);
        }

        Vector3 RoundSlot(Vector3 you, int i, float range)
        {
            // Example: four balls at spin 0 sit at 0, 90, 180 and 270 degrees; spin turns them all
            // together.
            float a = (spin + 360f * i / balls.Count) * Mathf.Deg2Rad;
            return you + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * range;
        }

        void Loose(Vector3 you, float dt, float range = LooseRange) { spin += LooseSpin * dt; Round(you, range, LooseSpeed); }
        void Ring(Vector3 you, float dt) { spin += RingSpin * dt; Round(you, RingRange, GatherSpeed); }

        // The slot each is nearest to, walked round the same way the slots are, so they do not cross.
        void SortRound(Vector3 you) => balls.Sort((a, b) => Bearing(a, you).CompareTo(Bearing(b, you)));

        static float Bearing(HopperBall.Ball b, Vector3 you)
        {
            var d = b.transform.position - you;
            // Runs from -180 to 180, growing the same way RoundSlot's angle does, so ascending
            // bearings match ascending slots.
            return Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
        }

        bool InRing(Vector3 you)
        {
            for (int i = 0; i < balls.Count; i++)
                if (!balls[i].Staggered && Flat(balls[i].transform.position - RoundSlot(you, i, RingRange)).magnitude > InPlace) return false;
            return true;
        }

        void StartStrike(Vector3 you)
        {
            targets.Clear();
            foreach (var b in balls)
            {
                // The target lies beyond you along the ball's own approach: one 8.5 east of you
                // runs to 6 west of you. A ball right on top of you uses forward instead of a zero
                // direction.
                var d = Flat(you - b.transform.position);
                targets[b] = you + (d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward) * StrikeOver;
                // Cleared here and read in Strike to tell which balls have bitten this time.
                b.struck = false;
                b.Order(targets[b], StrikeSpeed);
            }
            move = Move.Strike;
            moveEnd = Time.time + StrikeMax;
        }

        // Each runs on to the point past you that it was sent for, then goes back to its place on the
        // loose circle once it has struck or arrived.
        void Strike(Vector3 you, float dt)
        {
            spin += LooseSpin * dt;
            bool going = false;
            for (int i = 0; i < balls.Count; i++)
            {
                var b = balls[i];
                // A ball still holding a target keeps running; once struck or arrived its target
                // is dropped and it rejoins the loose circle at its index.
                if (targets.TryGetValue(b, out var to))
                {
                    if (b.struck || Flat(b.transform.position - to).magnitude <= InPlace) targets.Remove(b);
                    else { going = true; continue; }
                }
                b.Order(RoundSlot(you, i, LooseRange), LooseSpeed);
            }
            // Ends when no ball is still running, or at StrikeMax regardless.
            if (!going || Time.time >= moveEnd) EndFormation("strike over");
        }

        // Each gets one bite, in turn: every next biter is the one furthest round from the last bite,
        // and at least BarrageGap passes between bites so the school never stacks.
        void Barrage(Vector3 you, float dt)
        {
            Loose(you, dt, SpreadRange);
            // Hoppers gone since the queue was filled are dropped so they are never picked.
            queue.RemoveAll(b => b == null || !b.Hunting);
            // The barrage ends only once the queue is empty and no bite is still charging.
            if (queue.Count > 0)
            {
                if (Time.time < nextAttack) return;                         // spacing between bites
                HopperBall.Ball next = null;
                float most = -1f;                                           // whichever is furthest round from the last bite
                foreach (var b in queue) if (!b.Staggered)
                {
                    // turn runs 0 to 180. Example: after a bite from bearing 0, a ball at 170 goes
                    // before one at -90. Starting most at -1 lets the first pick take a turn of 0.
                    float turn = anyBearing ? Mathf.Abs(Mathf.DeltaAngle(lastBearing, Bearing(b, you))) : 0f;   // the first one has no direction of its own yet
                    if (turn > most) { most = turn; next = b; }
                }
                if (next == null) return;                                   // everyone left in the queue is stunned; wait it out
                nextAttack = Time.time + BarrageGap;
                lastBearing = Bearing(next, you);
                anyBearing = true;
                queue.Remove(next);
                next.Attack();
            }
            else if (!balls.Any(b => b.Charging)) EndFormation("all had a turn");
        }

        // A spot up to FlockRange out from you in one of eight directions, with ground under it, to line
        // up on; one with a wall beyond it is preferred.
        bool PickLine(Vector3 you)
        {
            // The eight directions are cast at the school's average height, straight above or
            // below you.
            float groundY = balls.Average(b => b.transform.position.y);
            var above = new Vector3(you.x, groundY, you.z);
            float most = -1f;
            // A random starting bearing, so ties between equal scores do not always go the same
            // way; the first best found is kept.
            var from = Random.Range(0f, 360f);
            bool any = false;
            for (int i = 0; i < 8; i++)
            {
                var d = Quaternion.Euler(0f, from + i * 45f, 0f) * Vector3.forward;
                bool wall = Cast(above, d, WaveSpeed, out var hit);
                // Example: a wall 14 away gives margin 12.5 and score 15.5, beating an open
                // direction at 15; a wall under 9.5 away leaves too little room.
                float margin = wall ? hit.distance - WallGap : FlockRange;
                margin = Mathf.Min(margin, FlockRange);
                if (margin < FlockMin) continue;
                var mid = above + d * margin;
                if (!Cast(mid, Vector3.down, StrikeMax, out _)) continue;       // somewhere to stand
                float score = margin + (wall ? WallLook : 0f);                  // a wall beyond the spot is preferred
                if (score <= most) continue;
                most = score;
                anchor = mid;
                any = true;
            }
            return any;
        }

        // Faces the line toward you and measures how far each end can reach, up to half of LineWidth,
        // before it would come within WallGap of a wall.
        void AimLine(Vector3 you)
        {
            var f = Flat(you - anchor);
            heading = f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward;
            // side points to the right of heading; the first slot sits at -left, the last at
            // +right.
            side = Vector3.Cross(Vector3.up, heading);
            // Each end reaches LineWidth/2, 6, unless a wall is nearer; then it stops WallGap
            // short, never below 0.
            left = Cast(anchor, -side, LineWidth / 2f, out var a) ? Mathf.Max(0f, a.distance - WallGap) : LineWidth / 2f;
            right = Cast(anchor, side, LineWidth / 2f, out var b) ? Mathf.Max(0f, b.distance - WallGap) : LineWidth / 2f;
        }

        Vector3 Slot(Vector3 middle, int i)
        {
            // Example: three balls with 6 each way sit at -6, 0 and 6; a lone ball sits at t 0.5.
            float t = balls.Count > 1 ? (float)i / (balls.Count - 1) : 0.5f;
            return middle + side * Mathf.Lerp(-left, right, t);
        }

        // The slot each is nearest to, so they do not have to weave through on the way: the same
        // reason as SortRound, on a line instead of a circle.
        void SortLine(Vector3 you)
        {
            AimLine(you);
            var o = anchor;
            var s = side;
            // Ascending along side, the same order Slot lays out, so ball i is nearest slot i.
            balls.Sort((a, b) => Vector3.Dot(a.transform.position - o, s).CompareTo(Vector3.Dot(b.transform.position - o, s)));
        }

        // The pass runs from the line toward you and Overshoot beyond, stopping short of any wall.
        void StartPass(Vector3 you)
        {
            AimLine(you);
            // Example: from 12 m away the pass runs 22 m; a wall in the way cuts it to WallGap
            // short of the wall, never below 0.
            travel = 0f; travelEnd = Flat(you - anchor).magnitude + Overshoot;
            if (Cast(anchor, heading, travelEnd, out var hit)) travelEnd = Mathf.Max(0f, hit.distance - WallGap);   // a wall in the way
            move = Move.Pass;
            ArenaPlugin.Log.LogInfo($"Piranha swarm: pass {pass + 1} of {Passes}, {travelEnd:0.#} m, {balls.Count} balls");
            foreach (var b in balls) b.Bark();
        }

        void FormLine(Vector3 you)
        {
            // Re-aimed every frame so the line keeps facing you while it forms.
            AimLine(you);
            for (int i = 0; i < balls.Count; i++) balls[i].Order(Slot(anchor, i), GatherSpeed);
        }

        bool InLine()
        {
            for (int i = 0; i < balls.Count; i++)
                if (!balls[i].Staggered && Flat(balls[i].transform.position - Slot(anchor, i)).magnitude > InPlace) return false;
            return true;
        }

        static Vector3 Flat(Vector3 v) => Vector3.ProjectOnPlane(v, Vector3.up);

        static bool Cast(Vector3 from, Vector3 d, float dist, out RaycastHit hit)
        {
            hit = default;
            float best = float.MaxValue;
            // RaycastAll is unordered, so the nearest kept hit is tracked by hand; triggers are
            // ignored.
            foreach (var h in Physics.RaycastAll(from, d, dist, ~0, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null || h.distance >= best) continue;
                if (h.collider.GetComponentInParent<GameEntity>() != null) continue;    // a hopper or the player, not a wall
                if (h.collider.GetComponentInParent<ENT_Player>() != null) continue;    // this is the player
                hit = h; best = h.distance;
            }
            return best < float.MaxValue;
        }
    }
}
