using System.Linq;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace QuameNix
{
	// The room you're in between runs: built from one of the game's own levels, named by
	// "arenalobby:<level>" in a map. The big machines are taken out - shops, vendors, roach
	// spawners - because nothing in the lobby sells you a run. The computer in the room is the
	// menu (start, weapons, trinkets, notes), and START begins the run. The way back is closed,
	// and a copy of the silo door above is the hatch you climb out of.
	internal static class Lobby
	{
		// Nothing sells you a run here: the game's trading machines don't belong in a numbers
		// game, and the roach spawners go with them.
		private static readonly string[] Removed = new[] {
			"UPG_ATM", "UPG_T2Vendor", "UPG_Recycler", "UPG_EquipmentLocker",
			"Prop_CryoRefueler_Endless", "Prop_VendingMachine", "Prop_VendingMachine.01",
			"Roach_Spawner", "Roach_Spawner.01",
		};

		// The room's door at the bottom and the computer in it, by the names the silo level has.
		private const string ConsoleName = "Prop_UpgradeConsole_Main_Endless";
		private const string BottomDoor = "SiloDoor (2)";

		// Which way you face when you walk in the room's door: the room is turned a set amount
		// about the spot you arrive at.
		private const float Turn = -90f;

		private static AsyncOperationHandle<GameObject> handle;
		private static bool hasHandle;

		// The room's computer - the menu. Found when the room is built.
		internal static OS_Computer_Interface Computer;

		private static LobbyRunner runner;
		internal static int SolidLayer;
		/// <summary>
		/// Unity's null check also treats a destroyed runner as missing, so a new one is made on
		/// demand.
		/// </summary>
		internal static LobbyRunner Runner => runner ? runner : runner = new GameObject("arena_runner").AddComponent<LobbyRunner>();

		public static void Register()
		{
			WKMapLoader.MapApi.RegisterTag("arenalobby", part => {
				var args = part.Args("arenalobby");
				SolidLayer = part.SolidLayer;
				// With no level argument, nothing is built, but SolidLayer is still recorded.
				if (args.Length > 0) Build(part.GameObject.transform, args[0], part.SolidLayer);
			});
			// A new round: the room can go (the level reloads from the asset).
			WKMapLoader.MapApi.MapReset += Release;
		}

		private static void Build(Transform at, string id, int solidLayer)
		{
			try {
				var asset = CL_AssetManager.GetLevelAsset(id);
				var prefab = asset?.GetLevel()?.gameObject;
				if (prefab == null && asset?.levelAssetReference != null) {
					// Frees any handle from an earlier build before the field is overwritten.
					// Otherwise that earlier asset could never be released.
					Release();
					handle = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(
						asset.levelAssetReference.RuntimeKey);
					// This blocks the frame until the level asset is loaded. The handle only
					// counts as held when the load succeeded, so Release never frees a failed
					// load.
					prefab = handle.WaitForCompletion();
					hasHandle = handle.Status == AsyncOperationStatus.Succeeded;
				}
				if (prefab == null) { WKMapLoader.MapApi.Say("Arena lobby: can't load level '" + id + "'."); return; }

				// The spawn point sits where the map meets the wall; place it there, not the copy's origin,
				// or the player is left standing in the wall when they walk through the door.
				var held = new GameObject("arena_lobby_hold");
				// While this parent is inactive, the copy's own scripts don't wake. They only come
				// alive once the copy is moved under the map part and this holder is gone.
				held.SetActive(false); // hold it here, inactive, until it's set where it goes
				var copy = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity, held.transform);
				copy.name = "arena_lobby_" + id;
				var m = copy.GetComponent<M_Level>();
				var spot = m?.spawnPosition ? m.spawnPosition : m?.levelEntrance;
				// Cleaning has to come before SetUpComputer and TopDoor, because those search the
				// whole copy by name.
				Clean(copy); // take the big machines out before anything of them is read or shown
				var lid = m != null ? TopDoor(copy, m) : null; // a second door to climb out the top
				SetUpComputer(copy);

				// Facing the way you entered the room, and on the mark - turned a set amount about the
				// spot you arrive at (never about the copy's own origin, or the room moves under you).
				float dy = spot != null ? spot.eulerAngles.y : 0;
				// Reading right to left: the spot's own yaw is undone, then the map part's
				// rotation is applied, then the fixed Turn. With a spot yaw of 90 and an identity
				// map part, the room's yaw ends up at -180.
				copy.transform.rotation =
					Quaternion.Euler(0, Turn, 0) * at.rotation * Quaternion.Euler(0, -dy, 0);
				copy.transform.position = at.position;
				// The spot's world position is read after the rotation and the first move, so this
				// offset lands the spot exactly on the map part. For example, if the map part is
				// at (10,0,0) and the spot ends up at (12,0,0), the copy moves by (-2,0,0).
				if (spot != null) copy.transform.position += at.position - spot.position;
				// Passing true keeps the world pose just computed, whatever the map part's scale
				// or rotation.
				copy.transform.SetParent(at, true);
				Object.Destroy(held);

				if (m != null) {
					// Close the level's own entrance and exit: blank and unbreakable. The exit's plug is
					// switched off when the hatch opens (LobbyHatch).
					Plug(m.levelEntrance, "entrance", solidLayer);
					Plug(m.levelExit, "exit", solidLayer);
				}
				if (lid != null) lid.AddComponent<LobbyHatch>();
				Campaign.ApplyDifficulty(first: true); // the difficulty - and weapons, trinkets and the notice - before the door
				RoachBank.Restore();
				CoinPurse.Clear(); // a room nothing is owed in
				try {
					// Built now, with the room in place, so the handholds come out where they belong.
					WorldLoader.instance?.GetHandholdManager()?.LoadHandholds(copy);
				} catch (System.Exception e) {
					ArenaPlugin.Log.LogWarning("Arena lobby handholds: " + e.Message);
				}
				ArenaPlugin.Log.LogInfo(string.Format("Arena lobby: {0} at {1} (spot: {2})", id,
					copy.transform.position, spot?.name ?? "none"));
			} catch (System.Exception e) {
				ArenaPlugin.Log.LogError(string.Format("Arena lobby '{0}': {1}", id, e));
				WKMapLoader.MapApi.Say("Arena lobby: level '" + id + "' failed to load.");
			}
		}

		// Every machine in the Removed list, at any depth, active or not.
		private static void Clean(GameObject lvl)
		{
			var go = lvl.GetComponentsInChildren<Transform>(true).Where(t => Removed.Contains(t.name)).Select(t => t.gameObject).ToList(); // ToList: nothing is destroyed while the children are still being enumerated
			// A machine nested inside another removed one is already gone once its parent is
			// destroyed. Unity's null check skips it here.
			foreach (var g in go) if (g != null) Object.DestroyImmediate(g);
			ArenaPlugin.Log.LogInfo(string.Format("Arena lobby: took out {0} machines.", go.Count));
		}

		// The room's computer becomes the lobby menu, with a sign on it.
		private static void SetUpComputer(GameObject lvl)
		{
			var anchor = Find(lvl.transform, ConsoleName);
			var pc = anchor != null ? anchor.GetComponentInChildren<OS_Computer_Interface>(true) : null;
			if (pc == null) { ArenaPlugin.Log.LogWarning("Arena lobby: no computer in the room."); return; }
			pc.computerID = "ARENA_LOBBY";
			var disk = PcDesktop.Make(pc.desktopData, new[] { "start:arena", "weapons:arena", "trinkets:arena", "notes:arena" });
			if (disk != null) pc.desktopData = disk;
			var sign = anchor.gameObject.AddComponent<NearSign>();
			sign.text = "Play";
			Computer = pc;
		}

		// A hatch to climb out the top: a copy of the silo's lower door, moved up by as much as the
		// exit lies above the entrance, with its failed-to-ascend and close triggers taken off.
		private static GameObject TopDoor(GameObject lvl, M_Level m)
		{
			var bottom = Find(lvl.transform, BottomDoor);
			if (bottom == null || m.levelEntrance == null || m.levelExit == null) {
				ArenaPlugin.Log.LogWarning("Arena lobby: no door to copy for the top."); return null;
			}
			var copy = Object.Instantiate(bottom.gameObject, bottom.parent);
			copy.name = "SiloDoor_Top";
			copy.SetActive(true);
			copy.transform.position = bottom.position + (m.levelExit.position - m.levelEntrance.position);
			copy.transform.rotation = bottom.rotation;
			foreach (var bad in new[] { "FailuretoAscendTrigger", "Close Trigger" }) {
				var t = copy.transform.Find(bad);
				if (t != null) Object.DestroyImmediate(t.gameObject);
			}
			return copy;
		}

		// A named child at any depth, active or not.
		private static Transform Find(Transform root, string name)
			=> root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

		// A plain block set flush in a door, unbreakable. Without a material it has no renderer:
		// an invisible wall.
		private static readonly Vector2 PlugSize = new Vector2(8f, 8f);

		internal static GameObject Plug(Transform t, string what, int solidLayer, float size = 0f, Material look = null)
		{
			if (t == null) return null;
			var plug = GameObject.CreatePrimitive(PrimitiveType.Cube);
			plug.name = "arena_lobby_plug_" + what;
			plug.layer = solidLayer;
			// The cube's collider stays either way. Only its renderer depends on whether a
			// material is given.
			if (look != null) plug.GetComponent<MeshRenderer>().sharedMaterial = look;
			else Object.Destroy(plug.GetComponent<MeshRenderer>());
			plug.transform.SetParent(t, false);
			plug.transform.localPosition = Vector3.zero;
			plug.transform.localRotation = Quaternion.identity;
			// The plug is sized in the door's local space: 8 by 8 by 0.3 by default, or size by
			// size by 2 when a size is given.
			plug.transform.localScale = size > 0 ? new Vector3(size, size, 2f) : new Vector3(PlugSize.x, PlugSize.y, 0.3f);
			// Moved under the level's root with its world pose kept, so the plug stays flush in
			// the door. LobbyHatch finds the exit's plug by searching that root for the name
			// "arena_lobby_plug_exit", so renaming the "exit" tag breaks the lookup.
			plug.transform.SetParent(t.root, true);
			ArenaPlugin.Log.LogInfo(string.Format("Arena lobby: closed the {0} at {1}, facing {2}",
				what, t.position, t.forward));
			return plug;
		}

		// A new round: let go of the room (the asset is released too - the next load re-reads it).
		private static void Release()
		{
			// IsValid guards against a handle the library has already let go of.
			if (hasHandle && handle.IsValid()) UnityEngine.AddressableAssets.Addressables.Release(handle);
			hasHandle = false;
		}
	}

	// What runs every frame: the lobby hatch, the run's levels and the gallery.
	public class LobbyRunner : MonoBehaviour
	{
		static readonly Perf.Section PerfRun = Perf.Make("*run (lobby hatch, rooms, waves, mass, gallery)");
		void Update()
		{ using var perf = PerfRun.Time();
			LobbyHatch.Current?.Tick();
			RunLevels.Tick();
			Gallery.Tick();
		}
	}

	// On the top hatch: it opens when the run starts (the door's own close clip, played backwards)
	// and shuts again once the player has climbed above it.
	public class LobbyHatch : MonoBehaviour
	{
		internal static LobbyHatch Current;

		private enum State { Shut, Opening, Open, Closing }

		private Animator anim;
		private AnimationClip close;
		private GameObject plug;
		private State state;

		// Finds the exit's plug and the door's close clip, and poses the door shut.
		private void Start()
		{
			Current = this;
			plug = base.transform.root.GetComponentsInChildren<Transform>(true)
				.FirstOrDefault(t => t.name == "arena_lobby_plug_exit")?.gameObject;
			anim = GetComponentInChildren<Animator>(true);
			close = anim?.runtimeAnimatorController?.animationClips
				.FirstOrDefault(c => c.name.ToLowerInvariant().Contains("close"));
			if (close == null) { ArenaPlugin.Log.LogWarning("Arena lobby: the top hatch has no close clip."); return; }
			// A sample at the clip's full length is the fully closed pose.
			Sample(close.length); // shut until the run starts
		}

		private void OnDestroy() { if (Current == this) Current = null; }

		public bool IsShut => state == State.Shut;

		// The level this is a part of, and its exit.
		public M_Level Level => base.GetComponentInParent<M_Level>(true);
		public Transform Exit => Level?.GetLevelExit();

		// The close clip posed at a given time, with the animator itself switched off.
		private void Sample(float t)
		{
			if (anim == null || close == null) return;
			// The animator is switched off so it can't overwrite the pose sampled by hand on the
			// next frame.
			anim.enabled = false;
			close.SampleAnimation(anim.gameObject, Mathf.Clamp(t, 0, close.length));
		}

		// The door's own close, played backwards.
		public void Open()
		{
			if (state != State.Shut || close == null) return;
			if (!base.gameObject.activeSelf) base.gameObject.SetActive(true); // in case a level prefab comes thru off
			if (!base.gameObject.activeInHierarchy) ArenaPlugin.Log.LogWarning("Arena lobby: the top hatch is inside something switched off: " + Path(base.transform));
			Lobby.Runner?.StartCoroutine(Play(shut: false));
		}

		private System.Collections.IEnumerator Play(bool shut)
		{
			state = shut ? State.Closing : State.Opening;
			// The plug must be switched off before the animation plays, so the player can start
			// climbing as soon as the hatch moves.
			if (!shut && plug != null) plug.SetActive(false); // nothing blocks the climb (OFF, not destroyed - it comes back on the close)
			GetComponent<AudioSource>()?.Play();
			for (float t = 0; t < close.length; t += Time.deltaTime) {
				// Opening counts down from the clip's length to 0, which plays the close clip
				// backwards. Closing counts up.
				Sample(shut ? t : close.length - t);
				yield return null;
			}
			// Without this final sample the pose could stop short of the end by up to a frame's
			// time.
			Sample(shut ? close.length : 0f);
			if (shut && plug != null) plug.SetActive(true); // shut: the way back again
			state = shut ? State.Shut : State.Open;
		}

		// The hatch shuts once the player is above it.
		internal void Tick()
		{
			var p = ENT_Player.playerObject;
			// The hatch only shuts once the player is 2.5 units above it, so it doesn't close on
			// someone still in the opening.
			if (state == State.Open && p != null && p.transform.position.y > base.transform.position.y + 2.5f)
				Lobby.Runner.StartCoroutine(Play(shut: true));
		}

		private static string Path(Transform t)
		{
			string s = t.name + (t.gameObject.activeSelf ? "" : " (off)");
			for (var p = t.parent; p != null; p = p.parent) s = p.name + (p.gameObject.activeSelf ? "" : " (off)") + "/" + s;
			return s;
		}
	}

	// START: the computer's lever, pulled by the player's hand, then the picks (Campaign) are
	// handed out, the first level of the run is built (RunLevels), the top hatch opens and an
	// arrow points the way out.
	internal static class RunStart
	{
		private static bool running;

		public static void Begin() {
			ArenaPlugin.Log.LogInfo("Run start: START pressed");
			// No active computer: fall back to the lobby's own.
			var os = OS_Manager.activeComputer;
			var pc = os != null && os.worldInterface != null ? os.worldInterface : Lobby.Computer;
			if (os == null && pc != null) os = pc.GetComputer();
			// This catches a hatch whose Start hasn't run yet, or one left over after Current was
			// cleared.
			if (LobbyHatch.Current == null) LobbyHatch.Current = Object.FindObjectsOfType<LobbyHatch>().FirstOrDefault(h => h.isActiveAndEnabled);
			if (os == null || LobbyHatch.Current == null || Lobby.Runner == null) {
				ArenaPlugin.Log.LogWarning("Run start: computer " + (pc != null ? "found" : "missing") + ", its OS " + (os != null ? "found" : "missing") + ", hatch " + (LobbyHatch.Current != null ? "found" : "missing") + ", runner " + (Lobby.Runner != null ? "found" : "missing"));
				WKMapLoader.MapApi.ShowTitle("Campaign: no lobby here"); return;
			}
			// The running flag blocks a second press while the lever sequence is still playing
			// out. A hatch that isn't shut means a run is already under way.
			if (running || !LobbyHatch.Current.IsShut) { WKMapLoader.MapApi.ShowTitle("The run has started - climb out the top"); return; }
			Lobby.Runner.StartCoroutine(Sequence(pc, os));
		}

		// The lever: control goes back to the player, the lever is pulled, the jab is taken,
		// the player is armed and the hatch opens.
		private static System.Collections.IEnumerator Sequence(OS_Computer_Interface pc, OS_Manager os)
		{
			running = true;
			ArenaPlugin.Log.LogInfo("Run start: sequence begins (camera back to you)");
			var player = ENT_Player.playerObject;
			os.audioClipHandler?.PlaySound("os:error"); // the buzz before the take-over, not after it
			if (PcApp.FulfillmentWindow != null) {
				var order = os.CreateAppWindow(PcApp.FulfillmentWindow, "arena-start-purchase");
				// Once the window has been created, this waits a fixed 6 seconds. When there is no
				// FulfillmentWindow, there is no wait at all.
				for (float t = 0f; order != null && t < 6f; t += Time.deltaTime) yield return null;
			}
			os.cameraControl.EndTakeover();
			os.SetInteractable(false);
			while (os.cameraControl.isTakingOver) yield return null;
			player.Lock();
			player.UnlockCamera();
			player.hands[0].SetLocked(true);
			player.hands[1].SetLocked(false); // the free hand is the one that pulls the lever
			os.canControl = false;
			pc.systemData.leverPulled = false;
			pc.lever.SetInteractable(true);

			// Only the lever can be used until it is pulled.
			player.SetInteractWhitelist(new System.Collections.Generic.List<string> { "Injection-Lever" });
			// The left hand is pinned to the computer every frame until the lever reports that it
			// was pulled.
			while (!pc.systemData.leverPulled) {
				player.hands[0].MoveTo(pc.handPositions[0].position, Vector3.one * 0.65f, 1f, sfx: false);
				player.hands[0].SetSprite(player.hands[0].GetPoseSprite("normal"), null);
				yield return null;
			}
			ArenaPlugin.Log.LogInfo("Run start: lever pulled");
			player.hands[1].SetLocked(true); // the hand holds still while the lever swings
			yield return Hold(player, pc, "normal", 0.5f);
			pc.lever.SetInteractable(false);
			pc.lever.SetState(false); // the lever swings into place, not the hand alone
			player.StopInteractWhitelist();
			os.audioClipHandler?.PlaySound("perk:inject");
			player.Damage(Damageable.DamageInfo.CreateDamageInfo(5f, "nonlethal"));
			player.hands[0].SetGripStrength(0.5f);

			// Order matters here: difficulty first, then the roach bank, then the kit.
			// RunLevels.BuildFirst only comes after the player is equipped.
			Campaign.ApplyDifficulty(first: false);
			RoachBank.Restore(first: true);
			Give();
			RunLevels.BuildFirst();
			pc.GetEventController()?.PlayEvent("injector-plunge");
			CL_UIManager.instance.SetVignette("bloodied", 1f);
			player.SplatterScreenBlood(5);
			yield return Hold(player, pc, "open", 0.5f);
			yield return Hold(player, pc, "normal", 0.5f);
			player.hands[0].SetLocked(false);
			player.hands[1].SetLocked(false);
			yield return new WaitForSeconds(0.5f);
			CL_UIManager.instance.SetVignetteTarget("bloodied", 0f);
			os.Deactivate();
			player.UnLock();
			WKMapLoader.MapApi.ShowTitle(Campaign.DifficultyName + " run - climb out the top");
			LobbyHatch.Current?.Open(); // the top hatch opens, then the arrow shows the way out
			UpArrow.Point(LobbyHatch.Current?.Exit);
			running = false;
		}

		// Hold still for the move on the lever - so pulling it is a proper hold, not a tug that only just happens.
		private static System.Collections.IEnumerator Hold(ENT_Player player, OS_Computer_Interface pc, string pose, float time)
		{
			for (float t = 0; t < time; t += Time.deltaTime) {
				player.hands[0].MoveTo(pc.handPositions[0].position, Vector3.one * 0.65f, 1f, sfx: false);
				player.hands[0].SetSprite(player.hands[0].GetPoseSprite(pose), null);
				player.hands[1].MoveTo(pc.lever.transform.GetChild(0).transform.position, Vector3.one * 0.65f, 1f, sfx: false);
				player.hands[1].SetSprite(player.hands[0].GetPoseSprite("grab"), null);
				yield return null;
			}
		}

		// The weapons in hand, then the start kit, the trinkets in use and the coin purse if it's supported.
		private static void Give()
		{
			WKMapLoader.MapApi.RunAction("clear");
			foreach (var u in Campaign.Hand.ToList()) {
				try { StartWeapons.Give(u); } catch (System.Exception e) { ArenaPlugin.Log.LogWarning("Run start: " + u.name + ": " + e.Message); }
			}
			foreach (var k in Campaign.StartKit) {
				try { WKMapLoader.MapApi.RunAction(string.Format("give {0} {1}", k.what, k.howMany)); }
				catch (System.Exception e) { ArenaPlugin.Log.LogWarning("Run start: " + k.what + ": " + e.Message); }
			}
			foreach (var t in Campaign.InUse.ToList()) {
				try { t.Activate(1f); } catch (System.Exception e) { ArenaPlugin.Log.LogWarning("Run start: trinket " + t.name + ": " + e.Message); }
			}
			if (Campaign.HasSupport("arena_coin_purse")) { try { CoinPurse.Give(); } catch (System.Exception e) { ArenaPlugin.Log.LogWarning("Run start: coin purse: " + e.Message); } }
			ArenaPlugin.Log.LogInfo("Run start: " + Campaign.DifficultyName + ", weapons " + string.Join(", ", Campaign.Hand.Select(u => u.name)) + ", items " + string.Join(", ", Campaign.StartKit.Select(k => k.what + " x" + k.howMany)) + ", trinkets " + string.Join(", ", Campaign.InUse.Select(t => t.name)));
		}
	}
}
