using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace QuameNix
{
    // The floor the ball can roll across: a grid of standable cells. Each cell is the
    // open ground the ball rests on; two neighbouring cells with nothing between are
    // joined. Floors not in the graph are off limits, which is what keeps the bot from
    // choosing a waypoint on a platform it has no way to get onto.
    internal class RollMap
    {
        public class Cell
        {
            public int x;
            public int z;
            public Vector3 pos; // where the ball's centre rests
            /// <summary>
            /// Kept two-way: Expand always adds each link at both ends.
            /// </summary>
            public readonly List<Cell> links = new List<Cell>();
        }
        public const float CellSize = 2f;   // scene units
        private const int MaxCells = 4000;
        private const float BudgetMs = 2f; // work per frame

        private readonly Transform ball;
        private readonly float R;
        /// <summary>
        /// Keyed by grid column alone, so a column holds at most one cell. A floor found at another
        /// height in an occupied column is linked to the existing cell, not added.
        /// </summary>
        private readonly Dictionary<(int x, int z), Cell> cells = new Dictionary<(int, int), Cell>();
        public bool Ready { get; private set; }
        public int Count => cells.Count;

        public RollMap(Transform ball, float radius)
        { this.ball = ball; R = radius; }

        // Is there floor below the spot, with at least the given number of cells
        // reachable from it?
        public static bool HasRoom(Vector3 spot, float radius, int cells, out Vector3 centre)
        {
            var map = new RollMap(null, radius);
            var shrink = radius * CastShrink;
            centre = default;
            if (map.Overlaps(spot, shrink)) return false;
            if (!map.Sweep(spot, shrink, Vector3.down, RoomLook, false, out var hit)
                || hit.normal.y < LowNormal) return false;
            // The sweep measured the slimmer sphere, so the full ball rests higher by the
            // difference in radii. With radius 1, shrunk to 0.9, a hit at 5 puts the centre 4.9
            // below the spot.
            centre = spot + Vector3.down * (hit.distance - (radius - shrink));
            // Explore outward from the ball's cell only, exactly as Build does: breadth
            // first with Expand, so reachability here and there means the same thing.
            var start = new Cell { x = Mathf.RoundToInt(centre.x / CellSize),
                z = Mathf.RoundToInt(centre.z / CellSize), pos = centre };
            map.cells[(start.x, start.z)] = start;
            var open = new Queue<Cell>();
            open.Enqueue(start);
            // The start cell counts, so asking for one cell or fewer succeeds as soon as the spot
            // has floor.
            while (open.Count > 0 && map.cells.Count < cells)
            {
                var c = open.Dequeue();
                for (var dx = -1; dx <= 1; dx++)
                    for (var dz = -1; dz <= 1; dz++)
                    {
                        if (dx == 0 && dz == 0) continue;
                        // True with no fresh cell means only a link to a known cell was made, so
                        // there is nothing new to explore.
                        if (map.Expand(c, c.x + dx, c.z + dz, out var fresh) && fresh != null)
                            open.Enqueue(fresh);
                    }
            }
            return map.cells.Count >= cells;
        }

        public IEnumerator Build()
        {
            var total = Stopwatch.StartNew();   // build, not the waiting we spread it over
            var slice = Stopwatch.StartNew();
            var frames = 1;
            var origin = ball.position;
            // The start cell is the ball's own position, taken without a floor check. Indices
            // round, so x 5.2 gives column 3.
            var start = new Cell { x = Mathf.RoundToInt(origin.x / CellSize),
                z = Mathf.RoundToInt(origin.z / CellSize), pos = origin };
            cells[(start.x, start.z)] = start;
            var open = new Queue<Cell>();
            open.Enqueue(start);
            // The cap is checked once per dequeued cell, and one cell can add up to eight, so the
            // map may end a few over: at 3999 cells, one more pass can leave 4007.
            while (open.Count > 0 && cells.Count < MaxCells)
            {
                var c = open.Dequeue();
                for (var dx = -1; dx <= 1; dx++)
                    for (var dz = -1; dz <= 1; dz++)
                    {
                        if (dx == 0 && dz == 0) continue;
                        // As in HasRoom, only newly added cells are queued.
                        if (Expand(c, c.x + dx, c.z + dz, out var fresh) && fresh != null)
                            open.Enqueue(fresh);
                    }
                // Checked only after all eight neighbours, so a slice can overrun the budget by
                // one cell's casts.
                if (slice.Elapsed.TotalMilliseconds >= BudgetMs)
                {
                    total.Stop();
                    yield return null;
                    // A ball destroyed while waiting ends the build with Ready still false.
                    if (ball == null) yield break;
                    total.Start();
                    ++frames;
                    slice.Restart();
                }
            }
            Ready = true;
            ArenaPlugin.Log.LogInfo($"Split ball: roll map {cells.Count} cells" +
                $"{(cells.Count >= MaxCells ? " (the cap)" : "")}, {total.ElapsedMilliseconds} ms over {frames} frames");
        }

        // One step from a cell: onto the floor at a neighbouring grid point, if there is
        // one there the ball fits on.
        private bool Expand(Cell c, int x, int z, out Cell added)
        {
            added = null;
            if (cells.TryGetValue((x, z), out var existing))
            {
                // A pair already linked returns false, so meeting it again from the other side
                // never duplicates a link.
                if (c.links.Contains(existing) || !Clear(c.pos, existing.pos)) return false;
                c.links.Add(existing);
                existing.links.Add(c);
                return true;
            }
            if (!Floor(c.pos.y, x, z, out var pos) || !Clear(c.pos, pos)) return false;
            added = new Cell { x = x, z = z, pos = pos };
            cells[(x, z)] = added;
            c.links.Add(added);
            added.links.Add(c);
            return true;
        }

        private bool Floor(float y, int x, int z, out Vector3 at)
        {
            var shrink = R * CastShrink;
            var step = R * LowStep;
            at = default;
            // Start a step above this level's floor and look down twice as far.
            var above = new Vector3(x * CellSize, y + step, z * CellSize);
            if (Overlaps(above, shrink)) return false;
            if (!Sweep(above, shrink, Vector3.down, step * 2f, false, out var hit)
                || hit.normal.y < LowNormal) return false;
            at = above + Vector3.down * (hit.distance - (R - shrink));
            if (Overlaps(at, shrink)) return false;   // the sphere sweep never saw this
            for (var i = 0; i < 8; ++i)
            {
                if (Ray(at, Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward, R * WallShrink))
                    return false;                      // fenced in, not a floor
            }
            return true;
        }

        // The probing sphere is slightly slimmer than the ball.
        private const float CastShrink = 0.9f;
        private const float WallShrink = 0.98f;
        // How far above and below a neighbour's level a floor is looked for, in balls.
        private const float LowStep = 0.6f;
        private const float RoomLook = 60f;   // tall enough to see every level below
        // What counts as standing: a surface whose normal points at least this far up.
        private const float LowNormal = 0.4f;
        // Surfaces pointing at least this far up don't block a slide.
        private const float RideNormal = 0.05f;

        // Only level geometry counts: not the ball itself, entities or the player.
        private static bool World(Collider c, Transform self)
        {
            // With no self, as in HasRoom, no transform is excluded as part of the ball.
            return c != null
                && (self == null || !c.transform.IsChildOf(self))
                && c.GetComponentInParent<GameEntity>() == null
                && c.GetComponentInParent<ENT_Player>() == null;
        }

        // Triggers are ignored.
        private bool Overlaps(Vector3 at, float r)
        {
            foreach (var c in Physics.OverlapSphere(at, r, ~0, QueryTriggerInteraction.Ignore))
                if (World(c, ball)) return true;
            return false;
        }
        private bool Sweep(Vector3 from, float r, Vector3 d, float dist, bool skipLow, out RaycastHit hit)
        {
            hit = default;
            var best = float.MaxValue;
            foreach (var h in Physics.SphereCastAll(from, r, d, dist, ~0, QueryTriggerInteraction.Ignore))
            {
                if (h.distance <= 0 || h.distance >= best) continue;   // covers starts inside and nearer hits
                // Overhangs, whose normals point down, still block.
                if (skipLow && h.normal.y >= RideNormal) continue;     // floors and slopes don't block
                if (!World(h.collider, ball)) continue;
                hit = h; best = h.distance;
            }
            return best < float.MaxValue;
        }

        private bool Ray(Vector3 from, Vector3 d, float dist)
        {
            foreach (var h in Physics.RaycastAll(from, d, dist, ~0, QueryTriggerInteraction.Ignore))
                if (World(h.collider, ball)) return true;
            return false;
        }

        // A slimmed ball can slide straight from one point to the other without meeting a wall.
        private bool Clear(Vector3 a, Vector3 b)
        {
            var delta = b - a;
            return !Sweep(a, R * CastShrink, delta.normalized, delta.magnitude, true, out _);
        }

        // The cell under a position: the nearest of the surrounding cells that lies
        // within a ball radius in height, or null.
        public Cell At(Vector3 pos)
        {
            var cx = Mathf.RoundToInt(pos.x / CellSize);
            var cz = Mathf.RoundToInt(pos.z / CellSize);
            Cell best = null;
            var bestD = float.MaxValue;
            for (var x = -1; x <= 1; ++x)
                for (var z = -1; z <= 1; ++z)
                {
                    if (!cells.TryGetValue((cx + x, cz + z), out var c)) continue;
                    // Only cells within one ball radius in height are taken, so floors stacked
                    // above or below are passed over.
                    if (Mathf.Abs(c.pos.y - pos.y) > R) continue;   // below or miles above: no
                    var d = Flat(c.pos - pos).sqrMagnitude;
                    if (d >= bestD) continue;
                    best = c; bestD = d;
                }
            return best;
        }

        /// <summary>
        /// Needs at least one cell: with none, ElementAt(0) throws. The integer Random.Range
        /// excludes its upper bound, so every index can come up.
        /// </summary>
        public Cell RandomCell() => cells.Values.ElementAt(Random.Range(0, cells.Count));

        public Cell Nearest(Vector3 pos)
        {
            Cell best = null;
            var bestD = float.MaxValue;
            // Height is ignored, so the result may lie on another level; null when the map is
            // empty.
            foreach (var c in cells.Values)
            {
                var d = Flat(c.pos - pos).sqrMagnitude;
                if (d < bestD) { best = c; bestD = d; }
            }
            return best;
        }

        // The cells to roll across to reach the goal, in order with the goal last, or
        // null when the level has no such way.
        public List<Cell> Path(Cell from, Cell to)
        {
            if (from == null || to == null) return null;
            var route = new List<Cell>();
            // An empty list means already there; null is kept for no way at all.
            if (from == to) return route;
            // Doubles as the visited set; the null stored for the start ends the walk back.
            var origin = new Dictionary<Cell, Cell> { [from] = null };
            var open = new Queue<Cell>();
            open.Enqueue(from);
            // Breadth first over unweighted links gives the fewest cells, not the shortest
            // distance: a diagonal step of about 2.83 units costs the same as a straight one of 2.
            while (open.Count > 0)
            {
                var c = open.Dequeue();
                if (c == to)
                {
                    // The start itself is left out of the route.
                    for (var at = to; at != from; at = origin[at]) route.Add(at);
                    route.Reverse();
                    return route;
                }
                foreach (var next in c.links)
                    if (origin.ContainsKey(next)) continue;
                    else { origin[next] = c; open.Enqueue(next); }
            }
            return null;
        }

        private static Vector3 Flat(Vector3 v) => Vector3.ProjectOnPlane(v, Vector3.up);
    }
}
