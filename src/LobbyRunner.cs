using System.Linq;
using UnityEngine;
using WKMapLoader;

namespace QuameNix;

/// <summary>
/// The per-frame work of the lobby and a run, on one behaviour and under one timing section:
/// the top hatch, the run's levels and the gallery, called in that order.
/// </summary>
public class LobbyRunner : MonoBehaviour
{
    void Update()
    {
        using var _ = PerfRun.Time();
        // The hatch is ticked before the run's levels and the gallery, in that fixed order.
        LobbyHatch.Current?.Tick();
        RunLevels.Tick();
        Gallery.Tick();
    }

    static readonly Perf.Section PerfRun = Perf.Make("*run (lobby hatch, rooms, waves, mass, gallery)");
}

/// <summary>
/// The top hatch of the lobby: shut until a run is built, then opened, and shut again once
/// the player has climbed past it. The exit plug is off while it is open.
/// </summary>
public class LobbyHatch : MonoBehaviour
{
    internal static LobbyHatch Current;

    private enum State { Shut, Opening, Open, Closing }

    private Animator anim;
    private AnimationClip close;
    private GameObject plug;
    private State state;

    public bool IsShut => state == State.Shut;
    public M_Level Level => GetComponentInParent<M_Level>(true);
    public Transform Exit => Level?.GetLevelExit();

    private void Start()
    {
        // Whichever hatch starts last becomes the current one.
        Current = this;
        RunLevels.PlanAhead();
        // This stays null if the lobby made no exit plug; opening and shutting then leave the
        // doorway as it is.
        plug = base.transform.root.GetComponentsInChildren<Transform>(true)
            .FirstOrDefault(t => t.name == "arena_lobby_plug_exit")?.gameObject;
        anim = GetComponentInChildren<Animator>(true);
        close = anim?.runtimeAnimatorController?.animationClips
            .FirstOrDefault(c => c.name.ToLowerInvariant().Contains("close"));
        // Without a close clip the hatch never opens, and a restart does not skip into a run.
        if (close == null) { ArenaPlugin.Log.LogWarning("Arena lobby: the top hatch has no close clip."); return; }

        // Show the hatch shut.
        Sample(close.length);

        // After a restart during a run, go straight back into a new run.
        if (RunStart.TakeRestart()) Lobby.Runner.StartCoroutine(RunStart.Quick());
    }

    /// <summary>
    /// A newer hatch that has already taken over is left in place.
    /// </summary>
    private void OnDestroy() { if (Current == this) Current = null; }

    void Sample(float t)
    {
        if (anim == null || close == null) return;
        // The animator stays off, so it cannot overwrite the sampled pose.
        anim.enabled = false;
        close.SampleAnimation(anim.gameObject, Mathf.Clamp(t, 0, close.length));
    }

    /// <summary>Called when the run is built: the hatch opens and the plug goes away.</summary>
    public void Open()
    {
        // Open is ignored unless fully shut, so repeated calls start only one opening.
        if (state != State.Shut || close == null) return;
        if (!gameObject.activeSelf) gameObject.SetActive(true);
        if (!gameObject.activeInHierarchy)
            ArenaPlugin.Log.LogWarning($"Arena lobby: the top hatch is inside something switched off: {HolderPath(transform)}");
        // Coroutines run on the lobby runner, since an inactive hatch cannot start its own.
        Lobby.Runner?.StartCoroutine(Play(false));
    }

    static string HolderPath(Transform t)
    {
        var s = t.name + (t.gameObject.activeSelf ? "" : " (off)");
        for (var p = t.parent; p != null; p = p.parent)
            s = p.name + (p.gameObject.activeSelf ? "" : " (off)") + "/" + s;
        return s;
    }

    private System.Collections.IEnumerator Play(bool shut)
    {
        // State leaves Shut at once, so a second start press or Open call is refused while the
        // clip plays.
        state = shut ? State.Closing : State.Opening;
        if (!shut && plug != null) plug.SetActive(false);  // off while it rises, or the climb hits it
        GetComponent<AudioSource>()?.Play();
        for (float t = 0; t < close.length; t += Time.deltaTime)
        {
            // opening plays the clip backwards
            Sample(shut ? t : close.length - t);
            yield return null;
        }
        // The loop stops short of the clip's end, so the final pose is set exactly here.
        Sample(shut ? close.length : 0);
        // The plug returns only once the hatch is fully shut.
        if (shut && plug != null) plug.SetActive(true);
        state = shut ? State.Shut : State.Open;
    }

    /// <summary>You climbed past it: it shuts behind you.</summary>
    internal void Tick()
    {
        var player = ENT_Player.playerObject;
        // This fires only while Open; the state switches to Closing on the same call, so each
        // opening closes once.
        if (state == State.Open && player != null
            && player.transform.position.y > base.transform.position.y + 2.5f)
            Lobby.Runner?.StartCoroutine(Play(true));
    }
}

/// <summary>Starting a run, from the computer in the lobby.</summary>
internal static class RunStart
{
    static bool running;

    internal static void RestartPrefix()
    {
        restart = RunLevels.InRun;
    }

    static bool restart;
    static bool notEntered;
    const float EnterWait = 10;

    /// <summary>
    /// Returns whether the scene that just woke up was a restart during a run, and if so
    /// waits for the map to announce it was entered before the run is built.
    /// </summary>
    internal static bool TakeRestart()
    {
        // The flag is consumed, so only the first hatch start after a restart acts on it.
        bool was = restart;
        restart = false;
        if (was)
        {
            notEntered = true;
            // Removing before adding keeps the handler from being attached twice.
            WKMapLoader.MapApi.MapReset -= Entered;
            WKMapLoader.MapApi.MapReset += Entered;
        }
        return was;
    }

    static void Entered() { notEntered = false; WKMapLoader.MapApi.MapReset -= Entered; }

    public static System.Collections.IEnumerator Quick()
    {
        running = true;
        // This waits for both the map's entry and a player, for at most 10 seconds of real time,
        // whatever the time scale.
        for (float t = 0; (notEntered || ENT_Player.playerObject == null) && t < EnterWait; t += Time.unscaledDeltaTime)
            yield return null;
        if (notEntered) ArenaPlugin.Log.LogWarning("Run start: the map never said it was entered, building anyway");
        // One more frame passes before the run state is set up.
        yield return null;
        ArenaPlugin.Log.LogInfo("Run start: restarted, straight back into a run");
        Campaign.ApplyDifficulty(false);
        RoachBank.Restore(true);
        Give();
        // The teleport waits until the levels are built, so the exit belongs to the built level.
        yield return Lobby.Runner.StartCoroutine(RunLevels.Build());
        var hatch = LobbyHatch.Current;
        var player = ENT_Player.playerObject;
        var exit = hatch?.Exit;
        if (exit != null && player != null)
            player.Teleport(exit.position + Vector3.up * 1.5f, player.transform.rotation);
        MapApi.ShowTitle(Campaign.DifficultyName + " run - climb up");
        running = false;
    }

    public static void Begin()
    {
        ArenaPlugin.Log.LogInfo("Run start: START pressed");

        // The computer whose OS is active wins; the lobby's computer is the fallback.
        var os = OS_Manager.activeComputer;
        // The active OS's own computer is used first; the lobby's console stands in for it.
        var pc = os?.worldInterface != null ? os.worldInterface : Lobby.Computer;
        if (os == null && pc != null) os = pc.GetComputer();

        if (LobbyHatch.Current == null)
            LobbyHatch.Current = Object.FindObjectsOfType<LobbyHatch>().FirstOrDefault(h => h.isActiveAndEnabled);

        if (os == null || LobbyHatch.Current == null || Lobby.Runner == null)
        {
            ArenaPlugin.Log.LogWarning("Run start: computer " + (pc != null ? "found" : "missing")
                + ", its OS " + (os != null ? "found" : "missing")
                + ", hatch " + (LobbyHatch.Current != null ? "found" : "missing")
                + ", runner " + (Lobby.Runner != null ? "found" : "missing"));
            MapApi.ShowTitle("Campaign: no lobby here");
            return;
        }

        // Pressed again, or a run is already under way.
        if (running || !LobbyHatch.Current.IsShut) { MapApi.ShowTitle("The run has started - climb out the top"); return; }

        Lobby.Runner.StartCoroutine(Sequence(pc, os));
    }

    static System.Collections.IEnumerator Sequence(OS_Computer_Interface pc, OS_Manager os)
    {
        // The flag is set before the first yield, so a second press in the same sequence is
        // refused.
        running = true;
        ArenaPlugin.Log.LogInfo("Run start: sequence begins (camera back to you)");
        var player = ENT_Player.playerObject;
        os.audioClipHandler?.PlaySound("os:error");

        // The purchase window, if there is one, gets up to six seconds on screen.
        if (PcApp.FulfillmentWindow != null)
        {
            var order = os.CreateAppWindow(PcApp.FulfillmentWindow, "arena-start-purchase");
            // The window gets up to six seconds, and no wait happens if the window was not
            // created.
            for (float t = 0; order != null && t < 6; t += Time.deltaTime) yield return null;
        }

        os.cameraControl.EndTakeover();
        os.SetInteractable(false);
        while (os.cameraControl.isTakingOver) yield return null;

        player.Lock();
        player.UnlockCamera();
        player.hands[0].SetLocked(true);
        player.hands[1].SetLocked(false);
        os.canControl = false;

        // The lever: the only thing that can be used until it is pulled.
        pc.systemData.leverPulled = false;
        pc.lever.SetInteractable(true);
        player.SetInteractWhitelist(new System.Collections.Generic.List<string> { "Injection-Lever" });

        // Reaching for the console, held until the lever is pulled.
        while (!pc.systemData.leverPulled)
        {
            // The pose is re-applied every frame, or the hand would drift off the console.
            player.hands[0].MoveTo(pc.handPositions[0].position, Vector3.one * 0.65f, 1f);
            player.hands[0].SetSprite(player.hands[0].GetPoseSprite("normal"), null);
            yield return null;
        }
        ArenaPlugin.Log.LogInfo("Run start: lever pulled");
        player.hands[1].SetLocked(true);

        // Holding it, then letting go and taking the hit.
        yield return Hold(player, pc, "normal", 0.5f);
        pc.lever.SetInteractable(false);
        pc.lever.SetState(false);
        player.StopInteractWhitelist();
        os.audioClipHandler?.PlaySound("perk:inject");
        player.Damage(Damageable.DamageInfo.CreateDamageInfo(5f, "nonlethal"));
        player.hands[0].SetGripStrength(0.5f);

        Campaign.ApplyDifficulty(false);
        RoachBank.Restore(true);
        Give();
        // The build runs alongside the animation below and is only waited on further down.
        Lobby.Runner.StartCoroutine(RunLevels.Build());

        pc.GetEventController()?.PlayEvent("injector-plunge");
        CL_UIManager.instance.SetVignette("bloodied", 1f);
        player.SplatterScreenBlood(5);
        yield return Hold(player, pc, "open", 0.5f);
        yield return Hold(player, pc, "normal", 0.5f);

        player.hands[0].SetLocked(false);
        player.hands[1].SetLocked(false);
        yield return new WaitForSeconds(0.5f);
        CL_UIManager.instance.SetVignetteTarget("bloodied", 0);

        // The climbing maps load in the background; the hatch opens when they are there.
        while (RunLevels.Building) yield return null;
        os.Deactivate();
        player.UnLock();
        MapApi.ShowTitle(Campaign.DifficultyName + " run - climb out the top");
        LobbyHatch.Current?.Open();
        UpArrow.Point(LobbyHatch.Current?.Exit);
        running = false;
    }

    /// <summary>Keeps one hand on the console in the given pose and the other on the lever
    /// for the given time.</summary>
    static System.Collections.IEnumerator Hold(ENT_Player player, OS_Computer_Interface pc, string pose, float time)
    {
        for (float t = 0; t < time; t += Time.deltaTime)
        {
            player.hands[0].MoveTo(pc.handPositions[0].position, Vector3.one * 0.65f, 1f);
            player.hands[0].SetSprite(player.hands[0].GetPoseSprite(pose), null);
            player.hands[1].MoveTo(pc.lever.transform.GetChild(0).transform.position, Vector3.one * 0.65f, 1f);
            player.hands[1].SetSprite(player.hands[0].GetPoseSprite("grab"), null);
            yield return null;
        }
    }

    static void Give()
    {
        // Start from an empty inventory.
        MapApi.RunAction("clear");
        // The weapons first.
        foreach (var unlock in Campaign.Hand.ToList())
        {
            // Each item has its own try, so one failure does not stop the rest of the loadout.
            try { StartWeapons.Give(unlock); }
            catch (System.Exception e) { ArenaPlugin.Log.LogWarning($"Run start: {unlock.name}: {e.Message}"); }
        }
        // Then the starting kit.
        foreach (var (name, amount) in Campaign.StartKit)
        {
            try { MapApi.RunAction($"give {name} {amount}"); }
            catch (System.Exception e) { ArenaPlugin.Log.LogWarning($"Run start: {name}: {e.Message}"); }
        }
        foreach (var trinket in Campaign.InUse.ToList())
        {
            try { trinket.Activate(1f); }
            catch (System.Exception e) { ArenaPlugin.Log.LogWarning($"Run start: trinket {trinket.name}: {e.Message}"); }
        }

        // The supports: the coin purse, then the shield.
        if (Campaign.HasSupport("arena_coin_purse"))
        {
            try { CoinPurse.Give(); }
            catch (System.Exception e) { ArenaPlugin.Log.LogWarning($"Run start: coin purse: {e.Message}"); }
        }
        if (Campaign.HasSupport("shield"))
        {
            try { Shield.Give(); }
            catch (System.Exception e) { ArenaPlugin.Log.LogWarning($"Run start: shield: {e.Message}"); }
        }

        ArenaPlugin.Log.LogInfo($"Run start: {Campaign.DifficultyName}, weapons {string.Join(", ", Campaign.Hand.Select(u => u.name))}, items {string.Join(", ", Campaign.StartKit.Select(k => $"{k.Item1} x{k.Item2}"))}, trinkets {string.Join(", ", Campaign.InUse.Select(t => t.name))}");
    }
}
