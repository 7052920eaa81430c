using System.Linq;
using UnityEngine;

namespace QuameNix
{
	// The way out, once the run is started: a green arrow near the player, pointing at the exit.
	// A built arrow-shaped mesh in the sprite shader, placed in open air you can see, and it spins.
	public class UpArrow : MonoBehaviour
	{
		private static UpArrow arrow;
		private static Mesh mesh;
		private const float Spin = 45f; // degrees a second, about its own upright axis
		private static readonly Vector3 HalfSize = new Vector3(0.95f, 1.55f, 0.2f);

		// Open air: nothing in the arrow's box but the player (triggers left out).
		private static bool InAir(Vector3 c, Quaternion rot)
		{
			// The mask -1 checks every layer. If the box touches nothing, All returns true, which
			// also counts as open air.
			return Physics.OverlapBox(c, HalfSize, rot, -1, QueryTriggerInteraction.Ignore).All(col => col.GetComponentInParent<ENT_Player>() != null);
		}

		// Near the player, facing the exit - in the open, never behind a wall from where you stand.
		public static void Point(Transform exit)
		{
			var player = ENT_Player.playerObject;
			if (exit == null || player == null) return;
			if (arrow == null) {
				var go = new GameObject("arena_arrow");
				go.AddComponent<MeshFilter>().sharedMesh = Mesh();
				var shader = Shader.Find("Sprites/Default");
				var mr = go.AddComponent<MeshRenderer>();
				if (shader != null) mr.sharedMaterial = new Material(shader) { color = new Color(0.2f, 1f, 0.3f, 0.9f) };
				arrow = go.AddComponent<UpArrow>();
			}
			var cam = Camera.main;
			var eye = cam != null ? cam.transform.position : player.transform.position + Vector3.up * 1.5f;
			var fwd = cam != null ? cam.transform.forward : player.transform.forward;
			fwd.y = 0;
			// When looking almost straight up or down, the flattened forward vector is close to
			// zero. It falls back to world forward so that right stays defined.
			fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
			var right = Vector3.Cross(Vector3.up, fwd);

			// The first of what you can see of it: a few paces and ways about you at your eye; the
			// last resort, straight in front - so it is always placed.
			var spot = eye + fwd * 3f;
			bool taken = false;
			// That makes 4 reaches, 6 directions and 4 heights, so 96 candidates are tried in this
			// order. The first one that is open and in plain view from the eye wins.
			foreach (float reach in new[] { 3f, 2.5f, 4f, 5f }) {
				foreach (var dir in new[] { fwd, -fwd, right, -right, (fwd + right).normalized, (fwd - right).normalized }) {
					foreach (float up in new[] { 0f, 1f, -0.6f, 2f }) {
						var p = eye + dir * reach + Vector3.up * up;
						var turn = Aim(p, exit.position);
						// The Linecast keeps the arrow from being placed behind a wall from where
						// the player stands.
						if (InAir(p, turn) && !Physics.Linecast(eye, p, -1, QueryTriggerInteraction.Ignore)) {
							spot = p; taken = true; break;
						}
					}
					if (taken) break;
				}
				if (taken) break;
			}
			if (!taken) ArenaPlugin.Log.LogInfo("Arrow: no clear spot near you, put in front anyway");
			arrow.transform.SetPositionAndRotation(spot, Aim(spot, exit.position));
			arrow.gameObject.SetActive(true);
		}

		public static void Hide() { if (arrow != null) arrow.gameObject.SetActive(false); }

		private static Quaternion Aim(Vector3 from, Vector3 to)
			=> Quaternion.FromToRotation(Vector3.up, (to - from).normalized);

		// The spin is on its own axis, not the camera's roll.
		private void Update()
		{
			base.transform.Rotate(0f, Spin * Time.deltaTime, 0f, Space.Self);
		}

		// A flat arrow outline given some depth: front and back faces and the sides between them.
		private static Mesh Mesh()
		{
			if (mesh != null) return mesh;
			var pts2 = new[] {
				new Vector2(-0.35f, 0), new Vector2(0.35f, 0), new Vector2(0.35f, 1.8f),
				new Vector2(0.9f, 1.8f), new Vector2(0, 3), new Vector2(-0.9f, 1.8f), new Vector2(-0.35f, 1.8f)
			};
			var v = new System.Collections.Generic.List<Vector3>();
			var t = new System.Collections.Generic.List<int>();
			foreach (float z in new[] { -0.15f, 0.15f })
				foreach (var p in pts2) v.Add(new Vector3(p.x, p.y - 1.5f, z));
			int n = pts2.Length;
			var faces = new[] { 0, 1, 2, 0, 2, 6, 6, 3, 4, 6, 4, 5, 2, 3, 4, 2, 4, 6 };
			for (int i = 0; i < faces.Length; i += 3) {
				t.AddRange(new[] { faces[i], faces[i + 1], faces[i + 2] });
				// The back face uses the same triangles in reversed winding, so each face points
				// outward.
				t.AddRange(new[] { n + faces[i], n + faces[i + 2], n + faces[i + 1] });
			}
			for (int i = 0; i < n; i++) {
				// The modulo closes the outline, so the last point joins back to the first.
				int j = (i + 1) % n;
				// Each side quad joins point i on the front face to the same point on the back,
				// using two triangles.
				t.AddRange(new[] { i, n + i, n + j, i, n + j, j });
			}
			mesh = new Mesh { name = "arena_arrow" };
			mesh.SetVertices(v);
			mesh.SetTriangles(t, 0);
			mesh.RecalculateNormals();
			mesh.RecalculateBounds();
			return mesh;
		}
	}
}
