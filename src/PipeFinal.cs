using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using WKMapLoader;

namespace QuameNix;

/// <summary>
///  The Pipeworks to Habitation finale. Spin the four valve wheels placed round the
///  well (8000 degrees each, around 20 s, a click as each quarter comes up), then wait
///  for the elevator to come down.
/// </summary>
internal static class PipeFinal
{
    // ----- level, doors -----

    public const string Level = "Campaign_Interlude_Pipeworks_To_Habitation_01";
    /// <summary>
    /// The wheels are copied from this other level's safe area, which Wheels loads through Preload.
    /// </summary>
    public const string WheelLevel = "Campaign_Interlude_Abyss_To_Nest_01_SafeArea";
    private static readonly Vector3 Middle = new(0f, 1.5f, -78.56f);

    // ----- the elevator: the rig the level ships -----

    private const string ElevatorRoot = "Tether_Elevator";
    private const string ElevatorCable = "Cable";
    private const string ElevatorButton = "Prop_Button_04";
    private const string ElevatorProxy = "Tether_Elevator_RigidbodyProxy";
    private const string ElevatorMain = "Tether_Elevator_Main";
    private const string LocksCounter = "Counter_First";
    private const string RoomCounter = "Counter_Second";
    private const string ElevatorAnnouncer = "ElevatorInternalAnnouncer";
    private const string LineLocks = "announce:securitylock";
    private const string LineSeal = "announce:sealstart";
    private const string RoomTicking = "Ticking";   // UT_Timer under the room counter
    private const string TunnelTrigger = "DoorTrigger_01";
    private const string TunnelDoor = "Door_Gondola_Mega_01";
    private const string ElevatorZone = "Button Press Zone Trigger";
    private const string ElevatorCar = "Elevator_Tether_01";
    private const string DoorsOpen = "Open:true";
    private const float Sag = 5.74f;
    private const float FaceLocks = -45f;
    private const float FaceRoom = 135f;
    private const float TurnSpeed = 30f;
    private const int StopLocks = 2;
    private const int StopRoom = 4;
    private const int LocksNeeded = 3;
    private const float BandAbove = 15f;
    private const float AtStop = 0.5f;
    private const float ClimbFree = 30f;

    private static GameObject level;
    private static Transform elevator;   // Tether_Elevator, moved in local space by the path
    private static Vector3 home;         // its bottom point
    private static float height;
    private static UT_PathMover mover;
    private static CL_Button button;

    private static Transform proxy;                     // child Tether_Elevator_RigidbodyProxy
    private static Transform carMain;                   // child Tether_Elevator_Main
    private static Rigidbody carBody;                   // the proxy's body
    private static UT_Counter locks;
    private static UT_Counter room;
    private static UT_Timer roomTimer;
    private static UT_Timer roomTicking;
    private static UT_AudioClipHandler announcer;

    /// <summary>
    /// Reassigned by SetupEntry rather than cleared by Reset.
    /// </summary>
    private static List<UT_TriggerZone> tunnelTriggers = new();
    private static List<UT_SimpleAnimatorController> tunnelDoors = new();
    /// <summary>
    /// Level-space heights, so they compare directly with DraggerY and with Blocked's band.
    /// </summary>
    private static float[] nodeY;                       // each path point's height in the level

    private static bool turning;
    private static Quaternion turnTo;

    private static bool riding;
    private static bool rodeNow;

    // ----- the wheels -----

    private const string WheelName = "Prop_Valve_Handwheel_01";
    private const string WheelGroup = "DoorProps";
    private const int WheelCount = 4;
    private const float FullSpeed = 400f;
    private const float SpinSeconds = 20f;
    private const float MaxAngle = 8000f;
    private const float Heft = 12f;
    private const float TurnLead = 45f;
    private const float DoneAt = 0.998f;
    private const float MaxDrop = 8f;
    private const float WallFrom = 20f;
    private const float WallReach = 40f;
    private const float WallAtLeast = 35f;
    private const float WheelOff = 0.1f;
    private const float WheelHeight = 1.43f;
    private const float LampUp = 1.2f;
    private const float LampSize = 0.22f;
    private const float ArrowSize = 2f;
    private const float ArrowBack = 0.04f;
    private const int ClicksPerWheel = 4;
    private const float ClickShake = 0.08f;
    private const float ClickGain = 3f;
    private const float ClickSpatial = 0.3f;
    private const string SpinText = "SPIN THE WHEELS";
    private const string SpinColor = "ff3030";
    private const string CallPanel = "L_Control_Panel_01.003";
    private const string CallPress = "Elevator_Button_Main.003";
    private const float CallPanelHeight = 1.21f;
    private const float CallCastFrom = 9f;

    private static readonly List<CL_HoldLever> wheels = new();
    private static readonly List<Renderer> lamps = new();   // green once it is done
    private static readonly List<float> spun = new();       // 0 to 1 each
    private static readonly List<int> clicks = new();       // quarters already clicked, per wheel
    private static AudioClip click;                    // the wheel's own snap sound
    private static AudioClip loudClick;
    private static Texture2D arrowPicture;
    private static bool talking;                        // the warning is playing
    private static bool warned;                         // the warning has been played
    /// <summary>
    /// Not touched by Reset, so a `wheelturns` value lasts past a level reload, as its help text
    /// says.
    /// </summary>
    private static float wheelAngle = MaxAngle;         // 8000 degrees a wheel, `wheelturns`

    // angles around the level's middle the wheels go on (degrees, zero is +x)
    private static readonly float[] WheelAngles = { 22.5f, 112.5f, 202.5f, 292.5f };
    private static readonly Color Red = new(0.9f, 0.1f, 0.08f);
    private static readonly Color Green = new(0.15f, 0.95f, 0.25f);
    private static readonly Vector2[] CallSpots =
    {
        new(4f, -74.5f), new(-4f, -74.5f), new(4.5f, -72f), new(-4.5f, -72f),
    };

    // the lever's private state
    private static readonly AccessTools.FieldRef<CL_HoldLever, float> currentAngle = AccessTools.FieldRefAccess<CL_HoldLever, float>("currentAngle");
    private static readonly AccessTools.FieldRef<CL_HoldLever, float> targetAngle = AccessTools.FieldRefAccess<CL_HoldLever, float>("targetAngle");
    private static readonly AccessTools.FieldRef<CL_HoldLever, float> lastAngle = AccessTools.FieldRefAccess<CL_HoldLever, float>("lastAngle");
    private static readonly AccessTools.FieldRef<CL_HoldLever, float> angleVelocity = AccessTools.FieldRefAccess<CL_HoldLever, float>("angleVelocity");
    private static readonly AccessTools.FieldRef<CL_HoldLever, float> accumulatedAngle = AccessTools.FieldRefAccess<CL_HoldLever, float>("accumulatedAngle");
    private static readonly AccessTools.FieldRef<CL_HoldButton, List<ENT_Player.Hand>> heldBy = AccessTools.FieldRefAccess<CL_HoldButton, List<ENT_Player.Hand>>("hands");

    // `elevatorheight`
    private static float shown;                         // how far the car has come down, 0 top to 1 bottom
    /// <summary>
    /// The car floor's height when shown is 1; at shown 0 it is BottomFloor + height.
    /// </summary>
    private const float BottomFloor = 3.6f;             // elevator floor at the bottom, metres
    private const float RoomRadius = 50f;
    private static bool heightSet;                      // car moved by a dev command
    private static bool briefTalk;                      // short warning for the first turn, else the full one
    /// <summary>
    /// Wheels at full travel. ElevatorHeight can lower it again when it reopens done wheels.
    /// </summary>
    private static int finished;
    private static readonly float[] AngleTries =
    {
        0f, 8f, -8f, 16f, -16f, 24f, -24f,
    };

    // one group of a wave
    private static Waves.Group G(int n, string mob, string size)
        => new(n, mob, size, Armour.Kind.None, -1f);

    /// 12 small, 8 medium, 5 large, 3 xlarge, 1 xxlarge, 1 3xlarge
    private static Waves.Group[] Swarm(string mob) => new[] {
        G(12, mob, "s"), G(8, mob, "m"), G(5, mob, "l"), G(3, mob, "xl"), G(1, mob, "xxl"), G(1, mob, "3xl"),
    };

    // 4 timed waves: hoppers, bloodbugs, barnacles, then blue gasbags and hopper balls.
    private static readonly Waves.Group[][] Timed =
    {
        Swarm("hopper"), Swarm("bloodbug"),
        new[] { G(5, "barnacle", "3xl"), G(4, "barnacle", "xxl"), G(3, "barnacle", "xl"), G(3, "barnacle", "l"), G(4, "barnacle", "m"), G(5, "barnacle", "s") },
        // blue gasbags and hopper balls
        new[] { G(8, "gasbag_blue", "s"), G(4, "gasbag_blue", "m"), G(2, "hopper_ball", "s"), G(1, "hopper_ball", "m"), G(1, "hopper_ball", "l"), G(1, "hopper_ball", "xl") },
    };
    // After the timed waves, one of these at random each time.
    private static readonly Waves.Group[][] EliteWaves =
    {
        new[] { G(5, "bloodbug", "xxl") },
        new[] { G(4, "hopper_ball", "3xl") },
    };

    // ----- waves -----
    private const float WaveShare = 0.3f;
    private const float WaveLeast = 20f;
    private const float WaveMost = 120f;
    private const float LockHeight = 76f;
    private const float SpawnLow = 3f;
    private const float SpawnHigh = 38f;
    private const int AlertPerClick = 5;
    private const float AlertMemory = 15f;
    private const float WaveAlertAfter = 1f;
    private const float DropNear = 16f;
    private const float DropFar = 38f;
    private const float DropKeepOff = 10f;
    private const int DropTries = 30;
    private const float BargeShake = 0.5f;
    private const string Barnacle = "barnacle";
    private const int WallSpots = 24;
    private const float WallLow = 10f;
    private const float WallHigh = 38f;
    private const int BeamRays = 800;
    private const float BeamIn = 14f;
    private const float BeamOut = 43f;
    private const float BeamFrom = 8f;
    private const float BeamLow = 22f;
    private const float BeamHigh = 23f;
    private const float HuntReach = 28f;
    private const string DoorPrefab = "Denizen_EngravedDoor";
    private const float DoorOut = 0.15f;
    private static readonly float[] DoorAngles = { 157.5f, 247.5f, 337.5f };

    private static readonly List<int> wallOrder = new();
    private static readonly List<(Vector3 at, Vector3 normal)> beamSpots = new();
    private static bool beamsFound;

    private static bool released;                       // the mass cap handed back
    private static bool started;                        // the waves run
    private static bool arrived;                        // the elevator is down
    private static float clock;                         // seconds the waves have run
    private static float nextWave;
    private static int wave;                            // waves already spawned
    private static int lastWave;
    /// <summary>
    /// Time.time at which the last wave's mobs get alerted; -1 means none is pending.
    /// </summary>
    private static float alertAt = -1f;

    /// <summary>A finished wheel brings the next timed wave early</summary>
    private static void WheelWave()
    {
        // A wheel finished only brings a wave early while the waves spawned do not outrun the
        // wheels done. Finish has already counted this wheel, so with 2 wheels done and 2 waves
        // out the third comes now. Elite waves are never brought early.
        if (started && !arrived && !riding && wave <= finished && wave < Timed.Length) NextWave();
    }

    public static void Register()
    {
        // Console commands for testing; each looks up the current finale state when it runs.
        ArenaConsole.Add("finishwheel", _ => FinishNext(), "finishes the next elevator wheel of the Pipeworks finale, for testing");
        ArenaConsole.Add("playwarning", _ => PipeWarning.Play(), "plays the Pipeworks finale's lift warning, for testing");
        ArenaConsole.Add("wheelturns", WheelTurns, "[turns]: full turns each finale wheel takes until the game closes, for testing; none = back to normal");
        ArenaConsole.Add("elevatorheight", ElevatorHeight, "[metres]: puts the finale's elevator car floor at this height, for testing; none = says where it is");
    }

    public static void Reset()
    {
        level = null; elevator = null; mover = null; button = null;
        carMain = null; proxy = null; carBody = null; room = null; locks = null; roomTicking = null; roomTimer = null;
        nodeY = null; announcer = null;
        turning = riding = rodeNow = false;
        wheels.Clear(); lamps.Clear(); spun.Clear(); clicks.Clear();
        heightSet = briefTalk = warned = talking = false;
        wallOrder.Clear(); beamSpots.Clear(); beamsFound = false;
        nextWave = clock = shown = 0;
        alertAt = -1f;
        finished = lastWave = wave = 0;
        released = started = arrived = false;
    }

    // ------------------------------------------------------------- level

    public static void Setup(GameObject lvl)
    {
        // Clears the previous level's state first, so a failed setup leaves level null and Begin
        // refuses.
        Reset();
        var all = lvl.GetComponentsInChildren<Transform>(true);
        var root = all.FirstOrDefault(t => t.name == ElevatorRoot);
        var path = root?.GetComponentInChildren<UT_PathMover>(true);
        var button = root != null
            ? root.GetComponentsInChildren<CL_Button>(true).FirstOrDefault(x => x.name == ElevatorButton)
            : null;
        // The path needs at least two points to give a height. The ride code also reads points 1
        // to 5, so the level's path is expected to have that many.
        if (path == null || button == null || path.pathPoints == null || path.pathPoints.Count < 2)
        {
            ArenaPlugin.Log.LogWarning("PipeFinal: no elevator in the level");
            return;
        }
        level = lvl;
        elevator = root;
        mover = path;
        PipeFinal.button = button;

        // the path's height, the whole ride
        height = path.pathPoints[path.pathPoints.Count - 1].node.position.y - path.pathPoints[0].node.position.y;
        home = root.localPosition;
        nodeY = path.pathPoints.Select(p => lvl.transform.InverseTransformPoint(p.node.position).y).ToArray();

        proxy = all.FirstOrDefault(t => t.name == ElevatorProxy);
        carMain = all.FirstOrDefault(t => t.name == ElevatorMain);
        carBody = proxy != null ? proxy.GetComponent<Rigidbody>() : null;
        locks = all.FirstOrDefault(t => t.name == LocksCounter)?.GetComponent<UT_Counter>();
        room = all.FirstOrDefault(t => t.name == RoomCounter)?.GetComponent<UT_Counter>();
        announcer = all.FirstOrDefault(t => t.name == ElevatorAnnouncer)?.GetComponent<UT_AudioClipHandler>();

        // the mod drives the car: the button's own moves are off
        Mute(button.activeEvent, "StartMove", "SetInteractable", "Stop");
        foreach (var p in path.pathPoints)
        {
            // the path points don't toggle the button either
            Mute(p.startEvent, "SetInteractable");
            Mute(p.endEvent, "SetInteractable");
        }
        // nor does the button's press zone
        var zone = elevator.GetComponentsInChildren<UT_TriggerZone>(true)
            .FirstOrDefault(z => z.name == ElevatorZone);
        if (zone != null)
        {
            Mute(zone.onEnter, "SetInteractable");
            Mute(zone.onExit, "SetInteractable");
        }

        // the room timer's end rides the mod's way
        roomTimer = room != null ? room.GetComponent<UT_Timer>() : null;
        roomTicking = room != null ? room.transform.Find(RoomTicking)?.GetComponent<UT_Timer>() : null;
        if (roomTimer != null)
        {
            Mute(roomTimer.endEvent, "StartMove");
            // Without this, the timer's own StartMove would move the car outside Ride and skip its
            // stop handling.
            roomTimer.endEvent.AddListener(RoomTimerDone);
        }

        // the cable stays where it is while the car moves
        var cable = elevator.Find(ElevatorCable);
        // Reparented with its world position kept, so raising the root does not lift the cable
        // with it.
        if (cable != null) cable.SetParent(elevator.parent, true);

        // the car starts at the top and comes down as the wheels turn
        elevator.localPosition = home + Vector3.up * height;
        button.active = true;
        // Zero presses allowed, the same setting CallButton gives its copied button.
        button.maxPresses = 0;
        button.activeEvent.AddListener(CarPressed);
        // A turn is 360 of the 32000 degrees of all four wheels. For a 128 m rise that is 32 m a
        // wheel and 1.44 m a turn.
        ArenaPlugin.Log.LogInfo($"PipeFinal: elevator up {height:0.#} m, a wheel is {height / WheelCount:0.#} m, a turn {height * 360f / 32000f:0.##} m");
    }

    /// The entryway's door triggers are held off until the ride passes them.
    public static void SetupEntry(GameObject lvl)
    {
        // Ordered from low to high, by world height.
        tunnelTriggers = lvl.GetComponentsInChildren<UT_TriggerZone>(true)
            .Where(z => z.name.StartsWith(TunnelTrigger))
            .OrderBy(z => z.transform.position.y)
            .ToList();
        tunnelDoors = lvl.GetComponentsInChildren<UT_SimpleAnimatorController>(true)
            .Where(a => a.name.StartsWith(TunnelDoor))
            .ToList();
        // Colliders off, so the doors cannot fire until TunnelForRide turns them back on.
        foreach (var t in tunnelTriggers) TriggerOn(t, false);
        ArenaPlugin.Log.LogInfo($"PipeFinal: entryway, {tunnelTriggers.Count} door triggers held, {tunnelDoors.Count} doors");
    }

    /// <summary>A trigger is a zone the game opens and closes, its colliders are what toggle</summary>
    private static void TriggerOn(UT_TriggerZone z, bool on)
    {
        foreach (var co in z.GetComponents<Collider>()) co.enabled = on;
    }

    /// <summary>Triggers below the car fire, the rest come back on</summary>
    private static void TunnelForRide()
    {
        // The proxy's height is used when it exists, since the proxy is what moves once the body
        // is let go.
        var y = proxy != null ? proxy.position.y : elevator.position.y;
        foreach (var t in tunnelTriggers)
        {
            if (t == null) continue;
            // A trigger the car is already above gets its enter event fired by hand, since the car
            // will never cross it.
            if (y > t.transform.position.y) t.onEnter.Invoke(proxy);
            else TriggerOn(t, true);
        }
    }

    /// Places the wheels once the level is this finale's; false when it is not, or when
    /// the wheels can't all be placed.
    public static bool Begin(GameObject lvl)
    {
        if (level == null || lvl != level) return false;
        // Repeat calls once the wheels are placed do nothing more.
        if (wheels.Count > 0) return true;
        if (!Wheels())
        {
            ArenaPlugin.Log.LogWarning("PipeFinal: no wheels, the elevator is left at the bottom");
            // With no wheels the car is left down and the door triggers work as normal. Clearing
            // level makes Tick and later Begin calls stop.
            elevator.localPosition = home;
            foreach (var tr in tunnelTriggers) if (tr != null) TriggerOn(tr, true);
            level = null;
            return false;
        }
        Mass.Stop();
        PipeWarning.Prepare();
        foreach (var a in tunnelDoors)
            if (a != null) a.SetAnimatorBool(DoorsOpen);
        var car = level.GetComponentsInChildren<UT_SimpleAnimatorController>(true)
            .FirstOrDefault(a => a.name == ElevatorCar);
        car?.SetAnimatorBool(DoorsOpen);
        // With no call button there is no warning to start the waves, so the prompt shows at once.
        if (!CallButton()) BigText.Show(SpinText, 60, SpinColor);
        return true;
    }

    // A copy of the level's console and its button, set to play the warning.
    private static bool CallButton()
    {
        var all = level.GetComponentsInChildren<Transform>(true);
        var consoleIn = all.FirstOrDefault(t => t.name == CallPanel);
        var pressIn = all.FirstOrDefault(t => t.name == CallPress);
        if (consoleIn == null || pressIn == null)
        {
            ArenaPlugin.Log.LogWarning("PipeFinal: no console to copy for the call button");
            return false;
        }
        var fwd = level.transform.TransformDirection(Vector3.forward);
        foreach (var o in CallSpots)
        {
            // Cast down from 9 m over up to 13 m, so the floor is found anywhere from 9 m down to
            // -4 m level height.
            if (!Physics.Raycast(level.transform.TransformPoint(new Vector3(o.x, CallCastFrom, o.y)), Vector3.down, out var g,
                13f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
            // A spot on a moving body is skipped, and so is one with no room for a player where
            // the sphere tests, 1 m up and 0.9 m forward.
            if (g.rigidbody != null || Physics.CheckSphere(g.point + Vector3.up + fwd * 0.9f, 0.4f,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
            // turned so the button faces the level's forward
            var turn = Quaternion.AngleAxis(Vector3.SignedAngle(
                Vector3.ProjectOnPlane(pressIn.position - consoleIn.position, Vector3.up), fwd, Vector3.up),
                Vector3.up);
            var panel = g.point + Vector3.up * CallPanelHeight;
            var con = UnityEngine.Object.Instantiate(consoleIn.gameObject, panel, turn * consoleIn.rotation, level.transform);
            con.name = "arena_call_console";
            var press = UnityEngine.Object.Instantiate(pressIn.gameObject, panel + turn * (pressIn.position - consoleIn.position),
                turn * pressIn.rotation, level.transform);
            press.name = "arena_call_button";
            var button = press.GetComponent<CL_Button>();
            if (button == null) { ArenaPlugin.Log.LogWarning("PipeFinal: the console's button has no CL_Button"); return false; }
            // the copy's own wiring is off
            for (var i = 0; i < button.activeEvent.GetPersistentEventCount(); i++)
                button.activeEvent.SetPersistentListenerState(i, UnityEventCallState.Off);
            button.Reset();
            button.active = true;
            button.maxPresses = 0;
            // A one-second cooldown between presses.
            button.pressCooldown = 1f;
            button.activeEvent.AddListener(CallPressed);
            ArenaPlugin.Log.LogInfo($"PipeFinal: call button at {panel}");
            return true;
        }
        ArenaPlugin.Log.LogWarning("PipeFinal: no place for the call button");
        return false;
    }

    /// <summary>The call button plays the warning, the first time with the waves after it</summary>
    private static void CallPressed()
    {
        // Presses are ignored while a warning plays, once the car is down, or once the ride has
        // started.
        if (arrived || riding || PipeWarning.Busy) return;
        // Later presses only replay the warning, with no callback, so the waves are started only
        // once.
        if (warned) { PipeWarning.Play(null, true); return; }
        warned = talking = true;
        PipeWarning.Play(Concluded, false);
    }

    /// <summary>The warning is over: the waves start</summary>
    private static void Concluded()
    {
        // The warning can end after the level has been reset; then nothing starts.
        if (level == null) return;
        talking = briefTalk = false;
        started = true;
        BigText.Show(SpinText, 60, SpinColor);
    }

    /// <summary>Copies the safe area's valve wheel onto the well's wall at each angle, with a lamp and an arrow</summary>
    private static bool Wheels()
    {
        var assets = Preload.Get(CL_AssetManager.GetLevelAsset(WheelLevel, ""));
        // The copy source must be the wheel whose grandparent is named WheelGroup, and the wheel's
        // parent is what gets copied.
        var original = assets != null
            ? assets.GetComponentsInChildren<CL_HoldLever>(true).FirstOrDefault(
                l => l.name == WheelName && l.transform.parent?.parent?.name == WheelGroup)
            : null;
        if (original == null)
            { ArenaPlugin.Log.LogWarning($"PipeFinal: no wheel in {WheelLevel}"); return false; }
        var wheel = original.transform.parent;
        // The flat direction from the parent to the lever, so the copy can be turned to face off
        // the wall.
        var faceIn = Vector3.ProjectOnPlane(original.transform.position - wheel.position, Vector3.up).normalized;
        foreach (var angle in WheelAngles)
        {
            // A missing wall only skips that angle. The count check below then rejects the whole
            // set.
            if (!Wall(angle, out var at, out var normal)) { ArenaPlugin.Log.LogWarning($"PipeFinal: no wall at {angle}"); continue; }
            // the wheel's own turn carried onto the wall
            var rot = Quaternion.AngleAxis(Vector3.SignedAngle(faceIn, normal, Vector3.up), Vector3.up) * wheel.rotation;
            var w = UnityEngine.Object.Instantiate(wheel.gameObject, at, rot, level.transform);
            w.name = "arena_wheel_" + wheels.Count;
            w.SetActive(true);
            AddWheel(w.GetComponentInChildren<CL_HoldLever>(true));
            lamps.Add(Lamp(at + Vector3.up * LampUp, normal, w.transform));
            Arrow(at, normal, w.transform);
            ArenaPlugin.Log.LogInfo($"PipeFinal: wheel {wheels.Count} at {at}");
        }
        // All four or none: Begin treats anything less as failure, though the wheels that were
        // placed stay in the level.
        return wheels.Count == WheelCount;
    }

    /// Turns a copied lever into a slow valve wheel with no snapping, reporting its spin
    /// from 0 to 1.
    private static void AddWheel(CL_HoldLever w)
    {
        // The snap sound is taken before the snap points are cleared below; after that there is
        // none to read.
        if (click == null && w.snapPoints != null && w.snapPoints.Length > 0) click = w.snapPoints[0].enterSound;
        w.minAngle = 0f;
        w.maxAngle = wheelAngle;              // degrees of travel, `wheelturns` changes it
        w.maxDegreesPerSecond = FullSpeed;
        w.smoothing = Heft;
        w.useSnapping = false;
        w.moveToSnapPositionWhenNotHeld = false;
        w.snapPoints = new CL_HoldLever.SnapPoint[0];
        w.angleOutputLow = 0f;
        // angleOutput reports 0 to 1 over 0 to maxAngle degrees, which Spun reads as the wheel's
        // share.
        w.angleOutputHigh = 1f;
        for (var i = 0; i < w.angleOutput.GetPersistentEventCount(); i++)
            w.angleOutput.SetPersistentListenerState(i, UnityEventCallState.Off);
        // Copied into a local per wheel, so each closure keeps its own index; the lists are
        // appended right after, so index j is this wheel's.
        var j = wheels.Count;
        w.angleOutput.AddListener(v => Spun(j, v));
        wheels.Add(w);
        spun.Add(0);
        clicks.Add(0);
    }

    /// <summary>Keeps the lever's own smoothing in step with its shown angle: let go it rests
    /// where it stands, held it runs at most TurnLead ahead of it.</summary>
    private static void Steady(CL_HoldLever w)
    {
        var at = currentAngle(w);
        // Let go, the lever stops dead at its shown angle instead of coasting on to its target.
        if (heldBy(w).Count == 0) { targetAngle(w) = lastAngle(w) = at; angleVelocity(w) = 0f; return; }
        // Held, the lever can run at most 45 degrees ahead of or behind its shown angle, so a fast
        // drag cannot bank extra travel.
        accumulatedAngle(w) = Mathf.Clamp(accumulatedAngle(w), at - TurnLead, at + TurnLead);
        targetAngle(w) = Mathf.Clamp(targetAngle(w), at - TurnLead, at + TurnLead);
    }

    /// A click for each quarter the wheel has come up
    private static void Click(int k, float at)
    {
        // A wheel clicks at 0.25, 0.5, 0.75 and 1. A jump from 0.1 to 0.6 clicks twice in one
        // call, and never more than four times a wheel.
        while (clicks[k] < ClicksPerWheel && at >= (clicks[k] + 1f) / ClicksPerWheel)
        {
            clicks[k]++;
            if (click != null) AudioManager.PlaySound(LoudClick(), wheels[k].transform.position, 1f, 1f, ClickSpatial, false, 1f, null, "");
            CL_CameraControl.ShakeAtPosition(wheels[k].transform.position, ClickShake, 5f);
            // a quarter turned during the full warning starts the waves at once
            if (talking && !briefTalk && !started)
            {
                started = true;
                ArenaPlugin.Log.LogInfo("PipeFinal: a quarter turned during the warning, the waves start");
            }
            if (started) Alert(AlertPerClick);
        }
    }

    /// <summary>Alerts up to most living wave mobs to the player, in random order</summary>
    private static void Alert(int most)
    {
        var player = ENT_Player.playerObject;
        var alerted = 0;
        foreach (var e in Waves.Living.OrderBy(_ => UnityEngine.Random.value))
        {
            // Only successful alerts count toward the limit, and a failing mob is logged and
            // passed over.
            if (alerted >= most) break;
            try { if (Aggro.Alert(e, player, AlertMemory)) alerted++; }
            catch (Exception ex) { ArenaPlugin.Log.LogWarning($"PipeFinal: alert {e.name}: {ex.Message}"); }
        }
        ArenaPlugin.Log.LogInfo($"PipeFinal: {alerted} mobs alerted");
    }

    /// <summary>The wheel click three times as loud, made once (the plain click when its
    /// samples can't be read)</summary>
    private static AudioClip LoudClick()
    {
        if (loudClick != null) return loudClick;
        // The samples must be loaded before GetData can read them.
        if (click.loadState != AudioDataLoadState.Loaded) click.LoadAudioData();
        var s = new float[click.samples * click.channels];
        // Falls back to the plain click without caching, so a later call tries again.
        if (click.loadState != AudioDataLoadState.Loaded || !click.GetData(s, 0)) return click;
        // Tripled, then passed through PipeWarning.Limit.
        for (var i = 0; i < s.Length; i++) s[i] = PipeWarning.Limit(s[i] * ClickGain);
        loudClick = AudioClip.Create("arena_valve_click", click.samples, click.channels, click.frequency, false);
        loudClick.SetData(s, 0);
        return loudClick;
    }

    /// <summary>An arrow on the wall behind the wheel, showing which way it turns</summary>
    private static void Arrow(Vector3 at, Vector3 normal, Transform parent)
    {
        var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
        UnityEngine.Object.Destroy(q.GetComponent<Collider>());
        q.name = "arena_wheel_arrow";
        q.transform.SetParent(parent, true);
        // Just behind the wheel's centre, facing out of the wall.
        q.transform.position = at - normal * ArrowBack;
        q.transform.rotation = Quaternion.LookRotation(-normal, Vector3.up);
        q.transform.localScale = Vector3.one * ArrowSize;
        var sh = Shader.Find("Sprites/Default");
        if (sh != null) q.GetComponent<Renderer>().material = new Material(sh) { mainTexture = ArrowPicture() };
    }

    /// <summary>An open orange ring ending in an arrow head, made once</summary>
    private static Texture2D ArrowPicture()
    {
        if (arrowPicture != null) return arrowPicture;
        var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        var orange = new Color(1f, 0.52f, 0.08f);
        var clear = new Color(1f, 0.52f, 0.08f, 0f);
        for (var y = 0; y < 64; y++) for (var x = 0; x < 64; x++)
        {
            // Pixel centres mapped to -1..1 on each axis.
            var fx = (x + 0.5f) / 64f * 2f - 1f;
            var fz = (y + 0.5f) / 64f * 2f - 1f;
            var r = Mathf.Sqrt(fx * fx + fz * fz);
            var ang = Mathf.Atan2(fz, fx) * Mathf.Rad2Deg;
            // Angles run from -135 to 225, so the ring's span does not wrap past 180.
            if (ang < -135f) ang += 360f;
            // The band is 0.72 to 0.88 from the centre, from -5 to 215 degrees.
            var ring = ang >= -5f && ang <= 215f && r >= 0.72f && r <= 0.88f;
            // The head: its width grows from nothing at -45 degrees to 0.2 either side of radius
            // 0.8 at -5 degrees, so the ring ends in a point.
            if (ang >= FaceLocks && ang < -5f) ring = Mathf.Abs(r - 0.8f) <= 0.2f * (ang - FaceLocks) / WallReach;
            t.SetPixel(x, y, ring ? orange : clear);
        }
        t.Apply();
        return arrowPicture = t;
    }

    /// <summary>A free patch of wall straight out from the level's middle at the given angle
    /// (or a few degrees off it), with floor under it.</summary>
    private static bool Wall(float angle, out Vector3 at, out Vector3 normal)
    {
        at = default;
        normal = Vector3.up;
        var centre = level.transform.TransformPoint(Middle);
        foreach (var off in AngleTries)
        {
            var ang = (angle + off) * Mathf.Deg2Rad;
            var dir = level.transform.TransformDirection(new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)));
            // The cast starts 20 m out and reaches 40 m, so hits fall between 20 and 60 m from the
            // middle. The 35 m check then keeps only the outer wall.
            if (Physics.Raycast(centre + dir * WallFrom, dir, out var hit, WallReach,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (hit.rigidbody != null) continue;                  // something that moves
                if (Vector3.Distance(hit.point, centre) < WallAtLeast) continue; // too close to the middle
                // A dot of at least 0.7 means the face turns back toward the middle within about
                // 45 degrees.
                if (Vector3.Dot(hit.normal, -dir) < 0.7f) continue;       // the face it struck, not a corner running off sideways
                var n = Vector3.ProjectOnPlane(hit.normal, Vector3.up).normalized;
                // Floor is looked for from 1 m in front of the wall, down to 6 m.
                if (Physics.Raycast(hit.point + n, Vector3.down, out var floor, 6f,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                {
                    // The wheel goes 1.43 m over that floor and 0.1 m off the wall.
                    var candidate = new Vector3(hit.point.x, floor.point.y + WheelHeight, hit.point.z) + n * WheelOff;
                    if (Physics.CheckSphere(candidate + n * 0.7f, 0.4f,
                        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;  // wheel head would go inside it
                    at = candidate;
                    normal = n;
                    return true;
                }
            }
        }
        return false;
    }

    /// A small glow on the wall next to each wheel, red until it is done
    private static Renderer Lamp(Vector3 at, Vector3 normal, Transform parent)
    {
        var l = GameObject.CreatePrimitive(PrimitiveType.Cube);
        UnityEngine.Object.Destroy(l.GetComponent<Collider>());
        l.name = "arena_wheel_lamp";
        l.transform.SetParent(parent, true);
        l.transform.position = at + normal * LampSize / 2f;
        l.transform.rotation = Quaternion.LookRotation(normal, Vector3.up);
        l.transform.localScale = Vector3.one * LampSize;
        var r = l.GetComponent<Renderer>();
        var sh = Shader.Find("Sprites/Default");
        if (sh != null) r.material = new Material(sh) { color = Red };
        return r;
    }

    /// A wheel's spin, 0 to 1: its clicks, the first warning and its end
    private static void Spun(int k, float v)
    {
        // Once a wheel is done it ignores any further output, so Finish runs once per wheel.
        if (k >= spun.Count || spun[k] >= 1f) return;
        Steady(wheels[k]);
        // At 0.998 or more the wheel counts as done, so the last fraction of a degree never has to
        // be reached.
        if (v >= DoneAt) { Finish(k); WheelWave(); }
        else
        {
            spun[k] = Mathf.Clamp01(v);
            Click(k, spun[k]);
            // the first turn plays the short warning, not after a height was set
            if (!started && !talking && !heightSet && v > 0.0005f)
            {
                briefTalk = talking = warned = true;
                PipeWarning.Play(Concluded, brief: true);
                ArenaPlugin.Log.LogInfo("PipeFinal: first turn, short warning");
            }
        }
    }

    /// <summary>A wheel is at the end of its travel, for good</summary>
    private static void Finish(int k)
    {
        spun[k] = 1f;
        // Sounds any quarters not yet clicked, which can happen when the wheel jumps to done.
        Click(k, 1f);
        // While a warning plays, Concluded starts the waves when it ends.
        if (!talking) started = true;
        finished++;
        wheels[k].SetLocked(true);
        wheels[k].canUse = false;
        if (k < lamps.Count && lamps[k] != null) lamps[k].material.color = Green;
        BigText.Show($"WHEEL {finished} / {WheelCount}", 60, "4cd964");
        ArenaPlugin.Log.LogInfo($"PipeFinal: wheel {k + 1} done at {clock:0.#} s ({finished}/{WheelCount})");
    }

    /// <summary>`wheelturns`: full turns a wheel takes; none = back to normal. Unfinished
    /// wheels keep how far they have come.</summary>
    private static void WheelTurns(string[] args)
    {
        // 22.222222 × 360 = 8000 degrees, the default wheelAngle.
        var turns = 22.222222f;                      // 8000 degrees, wheelAngle's own default
        // The number is parsed with the invariant culture, so "2.5" reads the same in any locale.
        // Zero and negative values are rejected.
        if (args.Length > 0 && (!float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out turns) || turns <= 0f))
        { MapApi.Say("wheelturns [turns], more than 0"); return; }
        wheelAngle = turns * 360f;
        for (var i = 0; i < wheels.Count; i++)
        {
            if (wheels[i] == null || spun[i] >= 1f) continue;     // done wheels stay done
            wheels[i].maxAngle = wheelAngle;
            // Keeps each wheel's share. A wheel at 0.5 of 8000 degrees sits at 4000; at 10 turns
            // it goes to 1800 degrees.
            SetAngle(wheels[i], spun[i] * wheelAngle);            // same fraction of the new turn
        }
        MapApi.Say($"Each wheel takes {turns:0.#} turns" + (args.Length == 0 ? " (normal)" : ""));
    }

    /// <summary>`elevatorheight`: no height = says where the car floor is; a height puts
    /// the wheels where the car floor stands there.</summary>
    private static void ElevatorHeight(string[] args)
    {
        if (level == null || wheels.Count == 0) { MapApi.Say("Get to the Pipeworks finale first"); return; }
        var meters = BottomFloor + height * (1f - shown);
        if (args.Length == 0) { MapApi.Say($"Car floor at {meters:0.#} m (bottom {BottomFloor}, wall locks 64.5, control room 131.1, top {BottomFloor + height:0.#})"); return; }
        if (riding || arrived) { MapApi.Say("The elevator is already down or riding"); return; }
        if (!float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var m))
        { MapApi.Say("elevatorheight [metres]"); return; }
        // With a 128 m rise, 67.6 m gives 1 - 64/128 = 0.5. Heights off the range clamp to top or
        // bottom.
        var fraction = Mathf.Clamp01(1f - (m - BottomFloor) / height);
        // Once set, the first turn no longer plays the short warning.
        heightSet = true;
        for (var i = 0; i < wheels.Count; i++)
        {
            if (spun[i] >= 1f)
            {
                // a done wheel is opened again
                finished--;
                wheels[i].SetLocked(false);
                wheels[i].canUse = true;
                if (i < lamps.Count && lamps[i] != null) lamps[i].material.color = Red;
            }
            spun[i] = fraction;
            // Quarters already passed are marked clicked, so they do not sound again.
            clicks[i] = Mathf.FloorToInt(fraction * ClicksPerWheel);
            SetAngle(wheels[i], fraction * wheels[i].maxAngle);
        }
        // Set directly, so the car jumps there instead of moving at 8 m a second.
        shown = fraction;
        // At 1 every wheel is finished again, which lets Tick bring the car down and arrive.
        if (fraction >= 1f) for (var i = 0; i < wheels.Count; i++) Finish(i);
        MapApi.Say($"Car floor at {BottomFloor + height * (1f - fraction):0.#} m");
    }

    /// <summary>`finishwheel`: finishes the first wheel not yet done</summary>
    private static void FinishNext()
    {
        var k = spun.FindIndex(s => s < 1f);
        if (k < 0) { MapApi.Say("No wheel left"); return; }
        Finish(k);
        WheelWave();
    }

    /// <summary>Puts the lever at an angle, at rest</summary>
    private static void SetAngle(CL_HoldLever w, float angle)
    {
        // Every angle field is set, so the lever's smoothing does not pull it back toward an old
        // angle.
        currentAngle(w) = targetAngle(w) = lastAngle(w) = accumulatedAngle(w) = angle;
        angleVelocity(w) = 0f;
    }

    /// <summary>Hands the mass cap back, once</summary>
    private static void ReleaseMass()
    {
        if (released) return;
        released = true;
        Mass.Release();
    }

    /// <summary>One event's listeners off by method name (state only, the listeners stay)</summary>
    private static void Mute(UnityEventBase e, params string[] methods)
    {
        // Only persistent listeners are touched, and only their call state, so they can be
        // switched on again.
        for (var i = 0; i < e.GetPersistentEventCount(); i++)
            if (methods.Contains(e.GetPersistentMethodName(i)))
                e.SetPersistentListenerState(i, UnityEventCallState.Off);
    }

    /// <summary>The car's body is kinematic</summary>
    private static bool Frozen => carBody != null && carBody.isKinematic;

    /// <summary>How far the car root stands above its home</summary>
    private static float Lowering => elevator.localPosition.y - home.y;
    // the dragger's height in level space
    private static float DraggerY() => level.transform.InverseTransformPoint(mover.moveObject.position).y;

    /// <summary>The level's own counters: the locks are overridden, the control room reached</summary>
    private static bool LocksDone => locks == null || locks.count >= LocksNeeded;
    /// <summary>
    /// A missing counter counts as done, so a level without it never holds the car.
    /// </summary>
    private static bool RoomDone => room == null || room.count >= 1;

    /// <summary>At a stop's node or up to BandAbove over it</summary>
    private static bool Blocked(float y, int stop) => y >= nodeY[stop] - AtStop && y <= nodeY[stop] + BandAbove;

    // ----- the ride: the car goes from point to point, held at the locks and the
    // control room until their counters are done.

    /// <summary>The car's button: rides on to the next point, or says why it is held.</summary>
    private static void CarPressed()
    {
        // Presses during a move are ignored.
        if (mover == null || mover.active) return;
        // Once the finale is given up, the button works as the level built it.
        if (level == null) { mover.StartMove(); return; }            // the level's own start
        // While the body is kinematic and the root is raised, this adds the same Sag that
        // StartRiding will add, so the checks see where the dragger will be.
        var y = DraggerY() + (Frozen && Lowering > 0.01f ? Sag : 0f);
        // Within 0.5 m of the last point counts as the top.
        if (y >= nodeY[nodeY.Length - 1] - 0.5f) return;             // already at the top
        if (!LocksDone && Blocked(y, StopLocks) || !RoomDone && Blocked(y, StopRoom))
        {
            ArenaPlugin.Log.LogInfo($"PipeFinal: elevator held at {y:0.#}, override needed");
            // The lock line is chosen when that stop is the one holding the car, else the seal
            // line.
            Announce(!LocksDone && Blocked(y, StopLocks) ? LineLocks : LineSeal);
            return;
        }
        Ride(y);
    }

    /// <summary>The room timer's end rides on, with the locks counted done</summary>
    private static void RoomTimerDone()
    {
        if (level == null || !riding || mover.active) return;
        // Counting the locks done lets the ride pass stop 2 without an override.
        if (locks != null) locks.count = LocksNeeded;
        Ride(DraggerY());
    }

    /// <summary>One ride from where the car stands to the next point</summary>
    private static void Ride(float y)
    {
        // The first ride moves the dragger in StartRiding, so the height is read again below.
        if (!riding) StartRiding();
        if (roomTimer != null) roomTimer.Stop();
        if (roomTicking != null) roomTicking.Stop();

        y = DraggerY();
        // Index of the first point more than 0.5 m over the dragger, capped at the last point. At
        // point 2's height, i becomes 3.
        int i = 1;
        while (i < nodeY.Length - 1 && nodeY[i] <= y + 0.5f) i++;
        if (LocksDone) PassThrough(StopLocks);
        if (RoomDone) PassThrough(StopRoom);
        // Point 0's start event is fired for every target except points 3 and 5.
        switch (i)
        {
            case 3:
            case 5:
                break;
            default: mover.pathPoints[0].startEvent.Invoke(); break;
        }
        // Once a stop is open, the end sound of the point before it is switched off. While it is
        // still locked, its line plays on the way to it.
        if (LocksDone) Mute(mover.pathPoints[1].endEvent, "PlaySound");
        else if (i == StopLocks) Announce(LineLocks);
        if (RoomDone) Mute(mover.pathPoints[3].endEvent, "PlaySound");
        else if (i == StopRoom) Announce(LineSeal);
        // Restarts the mover's segment at its current position, so the lerp covers the true
        // distance to point i.
        var t = Traverse.Create(mover);                      // private path state: the segment to point i starts here
        t.Field("currentPointIndex").SetValue(i);
        t.Field("currentLerpTime").SetValue(0f);
        t.Field("currentWaitTime").SetValue(-1f);
        t.Field("hasPlayedStartSound").SetValue(false);
        t.Field("isMovingForward").SetValue(true);
        t.Field("segmentStartPosition").SetValue(mover.moveObject.position);
        t.Field("segmentStartRotation").SetValue(mover.moveObject.rotation);
        t.Field("currentSegmentDistance").SetValue(Vector3.Distance(mover.moveObject.position, mover.pathPoints[i].node.position));
        if (i == StopLocks || i == StopRoom)                 // turn to face the locks or the control room
        {
            // At point 2 the car faces the locks only while they are still locked; otherwise it
            // faces the control room.
            turnTo = level.transform.rotation * Quaternion.AngleAxis(i == StopLocks && !LocksDone ? FaceLocks : FaceRoom, Vector3.up);
            turning = true;
        }
        mover.StartMove();
        ArenaPlugin.Log.LogInfo($"PipeFinal: elevator goes from {y:0.#} to point {i} at {nodeY[i]:0.#} (locks {LocksDone}, control room {RoomDone})");
    }

    /// <summary>The lift announcer's line, unless it is already speaking</summary>
    private static void Announce(string line) {
        if (announcer == null) return;
        var a = announcer.GetComponent<AudioSource>();
        // A line already playing is not cut off or stacked.
        if (a != null && a.isPlaying) return;
        announcer.PlaySound(line);
    }

    /// <summary>The car no longer stops at this point; its end events are off but for set_enabled.</summary>
    private static void PassThrough(int stop)
    {
        // The car runs on past this point. Only its set_enabled listeners are left on.
        mover.pathPoints[stop].stopOnArrival = false;
        var e = mover.pathPoints[stop].endEvent;
        for (var i = 0; i < e.GetPersistentEventCount(); i++)
            if (e.GetPersistentMethodName(i) != "set_enabled")
                e.SetPersistentListenerState(i, UnityEventCallState.Off);
    }

    /// <summary>First ride: the wheels lock, the car root goes back home with its moving
    /// parts left where they stand, and the car's body is let go.</summary>
    private static void StartRiding()
    {
        riding = rodeNow = true;
        // Once riding, the wheels cannot move the car any more.
        foreach (var w in wheels) { w.SetLocked(true); w.canUse = false; }
        ReleaseMass();
        var lower = elevator.localPosition.y - home.y;
        if (lower > 0.01f)
        {
            // The root goes home, and the dragger, proxy and main car are raised by the same
            // amount in world space, so nothing visibly moves.
            elevator.localPosition = home;
            var d = Vector3.up * lower;
            mover.moveObject.position += d;
            if (proxy != null) proxy.position += d;
            if (carMain != null) carMain.position += d;
            if (Frozen) mover.moveObject.position += Vector3.up * Sag;
            // Physics sees the new positions before the body stops being kinematic.
            Physics.SyncTransforms();
        }
        if (carBody != null) carBody.isKinematic = false;
        TunnelForRide();
        ArenaPlugin.Log.LogInfo($"PipeFinal: first ride, {lower:0.#} m up from the bottom, after {clock:0.#} s and {wave} waves");
    }

    // ----- the room

    /// <summary>True for a point inside the finale's room</summary>
    public static bool Inside(Vector3 p)
    {
        if (level == null) return false;
        var l = level.transform.InverseTransformPoint(p);
        // Within 50 m of the middle across, and no lower than 6 m under the level's origin.
        return new Vector2(l.x - Middle.x, l.z - Middle.z).magnitude < RoomRadius && l.y > -6f;
    }

    /// <summary>Per frame: the car follows the wheels and the waves come; true when the car
    /// has just been moved.</summary>
    public static bool Tick(bool here)
    {
        if (level == null || elevator == null || wheels.Count == 0) return false;
        // Alerts every living mob once, WaveAlertAfter seconds after a wave.
        if (alertAt >= 0f && Time.time >= alertAt) { alertAt = -1f; Alert(int.MaxValue); }     // the last wave's alert
        // Each wheel is a quarter of the descent, so two done wheels bring the car halfway.
        float at = spun.Sum() / WheelCount;
        var me = ENT_Player.playerObject;
        // The mass cap is also handed back once the player is more than 30 m up in level space.
        if (!released && me != null && level.transform.InverseTransformPoint(me.transform.position).y > ClimbFree)
            ReleaseMass();
        if (turning && carBody != null && !Frozen)
        {
            // Angular velocity is zeroed so physics does not fight the steered rotation. At 30
            // degrees a second a half turn takes 6 s, and turning stops within 0.5 degrees of the
            // target.
            carBody.angularVelocity = Vector3.zero;
            carBody.MoveRotation(Quaternion.RotateTowards(carBody.rotation, turnTo, TurnSpeed * Time.deltaTime));
            if (Quaternion.Angle(carBody.rotation, turnTo) < 0.5f) turning = false;
        }
        // The frame after a ride starts reports a move once and skips the wheel-follow step.
        if (rodeNow) { rodeNow = false; return true; }
        if (!arrived && !riding)
        {
            // the car follows the wheels, 8 m a second at most
            shown = Mathf.MoveTowards(shown, at, MaxDrop / Mathf.Max(height, 1f) * Time.deltaTime);
            elevator.localPosition = home + Vector3.up * (height * (1f - shown));
            // Only when all four wheels are done, since shown cannot otherwise reach 1.
            if (finished >= WheelCount && shown >= 1f) { Arrive(); return true; }
        }
        // The wave clock runs only while `here` is true.
        if (!started || arrived || riding || !here) return false;
        clock += Time.deltaTime;
        // nextWave starts at 0, so the first wave falls on the first counted frame. After that a
        // wave comes 120 s after the previous one, or 20 s after it once fewer than 30% of its
        // mobs are left: with 30 mobs, fewer than 9.
        if (clock >= nextWave || Waves.Left < lastWave * WaveShare && clock >= nextWave - WaveMost + WaveLeast) NextWave();
        return false;
    }

    /// <summary>The car is down: the waves stop</summary>
    private static void Arrive()
    {
        arrived = true;
        elevator.localPosition = home;
        BigText.Show("ELEVATOR DOWN", 65, "4cd964");
        ArenaPlugin.Log.LogInfo($"PipeFinal: elevator down after {clock:0.#} s, {wave} waves");
    }

    /// <summary>Rains the next timed wave, or an elite one once they are all out</summary>
    private static void NextWave()
    {
        // The first wave comes with a strong camera shake.
        if (wave == 0 && ENT_Player.playerObject != null)
            CL_CameraControl.ShakeAtPosition(ENT_Player.playerObject.transform.position, BargeShake, 20f);
        var elite = wave >= Timed.Length;
        var n = Waves.Rain(elite ? EliteWaves[UnityEngine.Random.Range(0, EliteWaves.Length)] : Timed[wave],
            $"last stand wave {wave + 1}", level, Spot, elite, Hunt);
        // The doors come with the last timed wave.
        if (wave == Timed.Length - 1) Doors();
        ArenaPlugin.Log.LogInfo($"PipeFinal: wave {wave + 1} at {clock:0.#} s: {n} mobs, {Waves.Left} about");
        wave++;
        lastWave = n;
        // Set from the wave's own time, so nextWave - WaveMost is when this wave came, which the
        // early rule in Tick uses.
        nextWave = clock + WaveMost;
        // the new mobs are alerted a little later
        alertAt = Time.time + WaveAlertAfter;
        if (elite) BigText.Show("ELITE WAVE", 65, "ffa826");
        else MapApi.ShowTitle($"Wave {wave}");
    }

    /// <summary>Drop point for one mob round the well, away from the player; barnacles go
    /// under a beam or on the wall</summary>
    private static (Vector3, Vector3)? Spot(string mob, float mult)
    {
        // Barnacles use beam spots until they are used up, then wall spots.
        if (mob == Barnacle) return OnBeam() ?? OnWall();
        var player = ENT_Player.playerObject;
        for (var i = 0; i < DropTries; i++)
        {
            var angle = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
            // Any direction, 16 to 38 m out and 3 to 38 m up, never within 10 m of the player
            // across.
            var r = UnityEngine.Random.Range(DropNear, DropFar);
            var y = UnityEngine.Random.Range(SpawnLow, SpawnHigh);
            var c = level.transform.TransformPoint(new Vector3(Middle.x + Mathf.Cos(angle) * r,
                y, Middle.z + Mathf.Sin(angle) * r));
            if (player != null && Vector3.Distance(Vector3.ProjectOnPlane(c, Vector3.up),
                Vector3.ProjectOnPlane(player.transform.position, Vector3.up)) < DropKeepOff) continue;
            // The clear sphere grows with mult: 1 m across at mult 0, 3 m at mult 2.
            if (Physics.CheckSphere(c, 0.5f + mult * 0.5f,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
            return (c - Vector3.up, Vector3.up);   // 1 m down
        }
        // Null after 30 failed tries.
        return null;
    }

    // ----- barnacles: under the ceiling beams, else on the wall

    /// <summary>The next spot under a beam, none when they are used up</summary>
    private static (Vector3, Vector3)? OnBeam()
    {
        // Searched once only; if nothing is found, barnacles go to the wall from then on.
        if (!beamsFound) FindBeams();
        if (beamSpots.Count == 0) return null;
        var next = beamSpots[0];
        // Each beam spot is handed out once.
        beamSpots.RemoveAt(0);
        return next;
    }

    /// <summary>Finds the beams once by casting up from random points, then keeps up to
    /// WallSpots of them, each the furthest from those already kept</summary>
    private static void FindBeams()
    {
        beamsFound = true;
        var found = new List<(Vector3 at, Vector3 normal)>();
        for (var i = 0; i < BeamRays; i++)
        {
            var angle = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
            // The square root of an area-uniform draw spreads rays evenly over the ring from 14 to
            // 43 m, not bunched at the centre.
            var r = Mathf.Sqrt(UnityEngine.Random.Range(BeamIn * BeamIn, BeamOut * BeamOut));
            var p = level.transform.TransformPoint(new Vector3(Middle.x + Mathf.Cos(angle) * r, BeamFrom,
                Middle.z + Mathf.Sin(angle) * r));
            // Cast up from 8 m for 16 m, so only hits between 22 and 23 m level height are kept
            // below.
            if (!Physics.Raycast(p, level.transform.up, out var hit, DropNear,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
            var h = level.transform.InverseTransformPoint(hit.point).y;
            if (h < BeamLow || h > BeamHigh) continue;                    // only the beams' underside
            if (Vector3.Dot(hit.normal, -level.transform.up) < 0.7f) continue;    // facing down
            if (hit.rigidbody != null || hit.collider.GetComponentInParent<GameEntity>() != null) continue;
            found.Add((hit.point, hit.normal));
        }
        beamSpots.Clear();
        if (found.Count > 0) { beamSpots.Add(found[0]); found.RemoveAt(0); }
        while (beamSpots.Count < WallSpots && found.Count > 0)
        {
            // Each pick is the candidate furthest from all kept spots, which spreads them across
            // the ceiling.
            var next = found.OrderByDescending(f => beamSpots.Min(b => (b.at - f.at).sqrMagnitude)).First();
            beamSpots.Add(next);
            found.Remove(next);
        }
        ArenaPlugin.Log.LogInfo($"PipeFinal: {beamSpots.Count} barnacle places under the beams");
    }

    /// <summary>A spot on the room wall, each of the 24 once in random order</summary>
    private static (Vector3, Vector3)? OnWall()
    {
        // When the order runs out, the 24 spots are shuffled again.
        if (wallOrder.Count == 0) wallOrder.AddRange(Enumerable.Range(0, WallSpots).OrderBy(_ => UnityEngine.Random.value));
        var spot = wallOrder[0];
        wallOrder.RemoveAt(0);
        // 7 and 24 share no factor, so the 24 spots take 24 different heights. Spot 1 goes to band
        // 7: 10 + 28 × 7.5/24 = 18.75 m.
        var height = Mathf.Lerp(WallLow, WallHigh, (spot * 7 % WallSpots + 0.5f) / WallSpots);
        var from = level.transform.TransformPoint(new Vector3(Middle.x, height, Middle.z));
        foreach (var off in AngleTries)
        {
            // The spots are 15 degrees apart, each with the same small offsets Wall tries.
            var ang = (spot * 360f / WallSpots + off) * Mathf.Deg2Rad;
            var dir = level.transform.TransformDirection(new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)));
            if (Physics.Raycast(from + dir * WallFrom, dir, out var hit, WallReach,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                && hit.rigidbody == null
                && hit.collider.GetComponentInParent<GameEntity>() == null
                && Vector3.Distance(hit.point, from) >= WallAtLeast) return (hit.point, hit.normal);
        }
        return null;
    }

    /// <summary>Barnacles reach further and aim their tongues at the player</summary>
    private static void Hunt(GameEntity e)
    {
        // Only barnacles with the basic tongue module are changed; others are left as spawned.
        var tongue = e.GetComponent<DEN_Barnacle>()?.tongueInterface as Barnacle_Tongue_Interface_Module_Basic;
        if (tongue == null) return;
        tongue.scanDistance = HuntReach;
        foreach (var t in tongue.tongues)
            if (t != null) t.aimForPlayer = true;
    }

    /// <summary>Engraved doors on the shaft wall between the wheels</summary>
    private static void Doors()
    {
        var prefab = Spawner.Prefab(DoorPrefab);
        if (prefab == null) { ArenaPlugin.Log.LogWarning("PipeFinal: no Denizen_EngravedDoor"); return; }
        foreach (var angle in DoorAngles)
        {
            if (Wall(angle, out var at, out var normal))
            {
                // on the floor, DoorOut off the wall
                var pos = at - Vector3.up * WheelHeight + normal * (DoorOut - WheelOff);
                var d = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(normal, Vector3.up), level.transform);
                d.name = DoorPrefab;
                d.SetActive(true);
                ArenaPlugin.Log.LogInfo($"PipeFinal: Engraved Door at {pos}");
            }
            else ArenaPlugin.Log.LogWarning($"PipeFinal: no wall for a door at {angle}");
        }
    }
}
