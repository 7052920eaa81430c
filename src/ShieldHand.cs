/*
 * Turns a cloned hammer hand item into a held shield that blocks, parries, tires the hand and
 * shows its remaining charge as leg sprites. MakeAsset builds the template once, Initialize wires
 * sprites and materials and registers the hand in Shield.Hands, and Update runs the parry window,
 * grip drain, pose, sprite swaps and charge legs each frame. Shield's static state (Tier, Frame,
 * Durability, Curled) drives what is drawn, while TryParry, Knock, Clank and Shake are entry
 * points for other code. ShieldDriver ticks Shield once per frame and draws a debug label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
namespace QuameNix;

internal class ShieldHand :
        HandItem {
    /// <summary>
    /// Seconds a parry stays armed after the fire button goes down; ParryLockout is the wait after
    /// an unused parry expires.
    /// </summary>
    internal const float ParryWindow = 0.2f;
    internal const float ParryLockout = 1f;
    /// <summary>
    /// Grip drained per second while raised, together with GroundRegen or AirRegen.
    /// </summary>
    private const float Drain = 0.25f;
    private const float GroundRegen = 0.9f;
    private const float AirRegen = 0.75f;
    /// <summary>
    /// Grip strength at or below which the raised shield drops; TiredRecover is compared to the
    /// grip percent before it can be raised again.
    /// </summary>
    private const float TiredAt = 0.3f;
    private const float TiredRecover = 0.2f;
    private const float ScaleSpeed = 14f;
    private const float HandScale = 1.19f;
    /// <summary>
    /// Sorting orders against the body (1): extended legs draw behind it, the fist, other legs and
    /// fingers above it.
    /// </summary>
    private const int OutOrder = 0;
    private const int BodyOrder = 1;
    private const int FistOrder = 3;
    private const int LegsOrder = 4;
    private const int FingersOrder = 5;
    /// <summary>
    /// Leg pair states, stepped one at a time in ShowCharges; the arithmetic there relies on them
    /// being consecutive.
    /// </summary>
    internal const int LegOut = 0;
    internal const int LegHalf = 1;
    internal const int LegIn = 2;
    private const int LegPairs = 4;
    private const float LegTime = 0.1f;
    private const float KnockTime = 1f;
    private const float KnockDrop = 0.3f;
    private const float WhereSettle = 0.6f;

    private static readonly Vector2 HandAt = new Vector2(0.04f, -0.34f);

    private SpriteRenderer body;
    private SpriteRenderer legs;
    private SpriteRenderer fist;
    private SpriteRenderer fingers;
    private Material mat;
    private Material legsMat;
    private float legTimer;
    private bool shownClench;
    private bool fistShown;
    private bool whereUp;
    private bool whereLoggedUp;
    private bool whereLoggedLow;
    private float whereAt;
    private Vector3 baseScale;
    private bool parryArmed;
    private bool held;
    private bool tired;
    private LineRenderer boxLine;
    private ViewSway swayC;
    private readonly SpriteRenderer[] pairs = new SpriteRenderer[LegPairs];
    private readonly Material[] pairMats = new Material[LegPairs];
    /// <summary>
    /// Every pair starts retracted, so legs grow out over the first frames rather than popping in.
    /// </summary>
    private readonly int[] pairState = new int[] { LegIn, LegIn, LegIn, LegIn };
    /// <summary>
    /// The -1 starting values for pairsTier, shownTier and shownFrame never match a real value, so
    /// the first frame always assigns sprites.
    /// </summary>
    private int pairsTier = -1;
    /// <summary>
    /// Far enough in the past that the knock drop in Update is already zero at spawn.
    /// </summary>
    private float knockAt = -9f;
    private int shownTier = -1;
    private int shownFrame = -1;
    private float parryUntil = -1f;
    private float parryLocked = -1f;

    private ViewSway Sway {
        get {
            if (swayC == null) {
                return swayC = GetComponent<ViewSway>();
            }
            return swayC;
        }
    }

    /// <summary>
    /// -1 for hand id 0 and 1 otherwise, including when no hand is set; it mirrors the raised
    /// offset in Update.
    /// </summary>
    internal float Side {
        get {
            if (hand == null || hand.id != 0) {
                return 1f;
            }
            return -1f;
        }
    }

    internal bool Raised => held && !tired && !Shield.Curled;

    /// <summary>
    /// An armed parry guards even when the shield is not held up, unless the shield is curled.
    /// </summary>
    internal bool Guarding => (Raised || parryArmed) && !Shield.Curled;

    internal bool Braced => Raised && ENT_Player.playerObject != null && ENT_Player.playerObject.IsCrouching();

    private bool Blocked => Inventory.IsShowingInventory() || hand == null || hand.GetPlayer().IsLocked();

    /// <summary>
    /// Clones the hammer object under ArenaItems.Holder, strips its HandItem components and the
    /// animator, adds a ShieldHand, and deletes the ChargeSprite and FX_Flare children so only the
    /// plain sprite setup remains.
    /// </summary>
    internal static HandItem MakeAsset(HandItem hammer) {
        GameObject asset = Object.Instantiate(hammer.gameObject, ArenaItems.Holder);
        asset.name = "Item_Hands_Shield";
        foreach (HandItem old in asset.GetComponents<HandItem>()) {
            Object.DestroyImmediate(old);
        }
        if (asset.GetComponent<HandItem>() != null) {
            ArenaPlugin.Log.LogWarning("Shield: the hammer's hand item wouldn't come off");
        }
        ShieldHand shield = asset.AddComponent<ShieldHand>();
        shield.anim = asset.GetComponent<Animator>();
        if (shield.anim != null) {
            shield.anim.enabled = false;
        }
        // The child list is copied first because children are destroyed during the loop.
        foreach (Transform child in asset.GetComponentsInChildren<Transform>(true).ToList()) {
            if (child != null && (child.name == "ChargeSprite" || child.name == "FX_Flare")) {
                Object.DestroyImmediate(child.gameObject);
            }
        }
        return shield;
    }

    /// <summary>
    /// The lists are created before base.Initialize, since the hammer's HandItem that owned them
    /// was removed in MakeAsset.
    /// </summary>
    public override void Initialize(Item i, ENT_Player.Hand h) {
        if (interactionModules == null) {
            interactionModules = new List<Item_InteractionModule>();
        }
        if (itemCosmetics == null) {
            itemCosmetics = new List<Cosmetic_Item>();
        }
        if (useStats == null) {
            useStats = new List<string>();
        }
        base.Initialize(i, h);
        baseScale = base.transform.localScale;
        Transform spriteRoot = base.transform.Find("Sprite");
        // Falls back to the first SpriteRenderer when there is no child named Sprite.
        body = spriteRoot != null ? spriteRoot.GetComponent<SpriteRenderer>() : GetComponentInChildren<SpriteRenderer>(true);
        if (body != null) {
            spriteRoot = body.transform;
            spriteRoot.localPosition = Vector3.zero;
            body.sortingOrder = BodyOrder;
            // Each renderer gets its own material copy so Paint can set a different shine texture
            // on the body, the legs and each pair.
            mat = NewShiny(body.sharedMaterial);
            body.sharedMaterial = mat;
            GameObject legsObject = new GameObject("Legs");
            legsObject.layer = body.gameObject.layer;
            legsObject.transform.SetParent(spriteRoot, false);
            legs = legsObject.AddComponent<SpriteRenderer>();
            legsMat = NewShiny(mat);
            legs.sharedMaterial = legsMat;
            legs.sortingLayerID = body.sortingLayerID;
            legs.sortingOrder = LegsOrder;
            for (int pair = 0; pair < LegPairs; pair++) {
                GameObject pairObject = new GameObject("Legs" + pair.ToString());
                pairObject.layer = body.gameObject.layer;
                pairObject.transform.SetParent(spriteRoot, false);
                pairs[pair] = pairObject.AddComponent<SpriteRenderer>();
                pairMats[pair] = NewShiny(mat);
                pairs[pair].sharedMaterial = pairMats[pair];
                pairs[pair].sortingLayerID = body.sortingLayerID;
            }
            Transform handRoot = spriteRoot.Find("Hand");
            fist = handRoot != null ? handRoot.GetComponent<SpriteRenderer>() : null;
            fingers = handRoot != null && handRoot.Find("Fingers") != null ? handRoot.Find("Fingers").GetComponent<SpriteRenderer>() : null;
            if (fist != null) {
                fist.sortingOrder = FistOrder;
                fist.transform.localPosition = HandAt;
                fist.transform.localScale = Vector3.one * HandScale;
                fist.transform.localRotation = Quaternion.identity;
            }
            if (fingers != null) {
                fingers.sortingOrder = FingersOrder;
            }
        }
        // Delays the first position log until the pose has settled.
        whereAt = Time.time + WhereSettle;
        Shield.Hands.Add(this);
        if (Shield.DebugOn) {
            ShowBox(true);
        }
        ArenaPlugin.Log.LogInfo(string.Format("Shield: in hand {0}, sprite {1}, fist {2}, fingers {3}, material {4}", h.id, body != null ? body.name : "none", fist != null ? fist.name : "none", fingers != null ? fingers.name : "none", mat?.shader?.name));
    }

    /// <summary>
    /// Copies a material and sets the shimmer properties the shader has, skipping any it lacks.
    /// </summary>
    private static Material NewShiny(Material from) {
        Material shiny = new Material(from);
        (string, float)[] settings = new (string, float)[] {
            ("_Shimmer", 1.2f),
            ("_ShimmerFrequency", 0.5f),
            ("_ShimmerOffset", 0.6f),
            ("_ShimmerSpeed", 0.8f)
        };
        foreach ((string property, float value) in settings) {
            if (shiny.HasProperty(property)) {
                shiny.SetFloat(property, value);
            }
        }
        return shiny;
    }

    internal static Color ShineColour(int tier) {
        if (tier >= 4) {
            return new Color(1f, 0.96f, 0.75f);
        }
        if (tier == 3) {
            return new Color(1f, 0.86f, 0.58f);
        }
        return Color.white;
    }

    public override void Update() {
        base.Update();
        if (hand == null) {
            return;
        }
        InputManager.ButtonInput button = InputManager.GetButton(hand.fireButton);
        float now = Time.time;
        // An armed parry that no hit consumed expires here and starts the lockout; a parry
        // consumed by TryParry clears parryArmed first and so skips the lockout.
        if (parryArmed && now > parryUntil) {
            parryArmed = false;
            parryLocked = now + ParryLockout;
            ArenaPlugin.Log.LogInfo("Shield: parry missed");
        }
        // A parry arms only on the press frame (button.Down), so holding the button cannot re-arm
        // it after the lockout.
        if (!Blocked && !tired && !Shield.Curled && button.Down && !parryArmed && now >= parryLocked) {
            parryArmed = true;
            parryUntil = now + ParryWindow;
        }
        held = !Blocked && button.Pressed;
        if (Raised) {
            // Grip falls by Drain plus the ground or air value each second: grounded 0.25 + 0.9 =
            // 1.15, airborne 0.25 + 0.75 = 1.0.
            float regen = hand.GetPlayer().IsGrounded(false) ? GroundRegen : AirRegen;
            hand.SetGripStrength(hand.GetGripStrength() - Time.deltaTime * (Drain + regen));
        }
        // Tiring also cancels an armed parry; recovery further requires the button to be released,
        // so a held button keeps the shield down.
        if (!tired && hand.GetGripStrength() <= TiredAt && (Raised || parryArmed)) {
            tired = true;
            parryArmed = false;
            hand.ShakeHand(0.05f);
            ArenaPlugin.Log.LogInfo("Shield: tired, it drops");
        } else if (tired && hand.GetGripStrengthPercent() >= TiredRecover && !button.Pressed) {
            tired = false;
        }
        bool up = Raised || parryArmed;
        if (Sway != null) {
            // A non-zero Frame means the curl pose; otherwise raised shifts sideways by Side, so
            // hand id 0 (Side -1) moves by +UpX.
            Sway.targetOffset = Shield.Frame != 0 ? new Vector3(0f, Shield.CurlY, 0f) : (up ? new Vector3(0f - Side * Shield.UpX, Shield.UpY, 0f) : new Vector3(0f, Shield.LowY, 0f));
            // SmoothStep clamps its input, so the drop is 0.3 at the knock, eases to 0 over
            // KnockTime seconds, and stays 0 afterwards.
            Sway.targetOffset += Vector3.down * Mathf.SmoothStep(KnockDrop, 0f, (now - knockAt) / KnockTime);
        }
        float swayScale = Sway != null && Sway.changeInitialScale ? Sway.scale : 1f;
        // Eases the scale toward its target at rate ScaleSpeed instead of snapping, honouring
        // ViewSway's own scale when it changes the initial scale.
        base.transform.localScale = Vector3.Lerp(base.transform.localScale, baseScale * swayScale * (up ? Shield.UpScale : 1f), Time.deltaTime * ScaleSpeed);
        Dress(up);
        if (body != null) {
            ShowCharges();
        }
        LogWhere(up);
    }

    /// <summary>
    /// Swaps body and leg sprites only when Tier or Frame changes; the fist sprite changes only
    /// when the clench flips, or once at first.
    /// </summary>
    private void Dress(bool up) {
        if (body != null) {
            if (Shield.Tier != shownTier || Shield.Frame != shownFrame) {
                shownTier = Shield.Tier;
                shownFrame = Shield.Frame;
                body.sprite = ShieldArt.HandSprite(shownTier, shownFrame, legs: false);
                Paint(mat, ShieldArt.HandShine(shownTier, shownFrame, legs: false));
                bool flat = shownFrame == 0;
                // Frame 0 is the flat shield, which has no leg sprite; the charge pairs in
                // ShowCharges are used instead.
                legs.sprite = (flat ? null : ShieldArt.HandSprite(shownTier, shownFrame, legs: true));
                if (!flat) {
                    Paint(legsMat, ShieldArt.HandShine(shownTier, shownFrame, legs: true));
                }
            }
            // The fist clenches only while raised and flat.
            bool clench = up && Shield.Frame == 0;
            if (fist != null && (clench != shownClench || !fistShown)) {
                shownClench = clench;
                fistShown = true;
                fist.sprite = ShieldArt.Fist(clench, fingers: false);
                if (fingers != null) {
                    fingers.sprite = ShieldArt.Fist(clench, fingers: true);
                }
            }
        }
    }

    /// <summary>
    /// Shows charge per pair, one state step per LegTime while flat; when not flat every pair snaps
    /// to LegIn and is hidden.
    /// </summary>
    private void ShowCharges() {
        bool flat = Shield.Frame == 0;
        bool tierChanged = pairsTier != Shield.Tier;
        pairsTier = Shield.Tier;
        legTimer -= Time.deltaTime;
        bool mayStep = legTimer <= 0f;
        bool stepped = false;
        for (int i = 0; i < LegPairs; i++) {
            // Pair i's charge in pair units, counted from the top pair down. Example: Tier 3 with
            // Durability/PerPair = 2.4 gives pair 0: 0.4 (half), pair 1: 1.4 (out), pair 2: 2.4
            // (out); pair 3 is at or above Tier, so in.
            float charge = Shield.Durability / Shield.PerPair - (Shield.Tier - 1 - i);
            int target = ((!(flat && i < Shield.Tier) || charge <= 0f) ? LegIn : ((charge <= 0.5f) ? LegHalf : LegOut));
            int previous = pairState[i];
            if (!flat) {
                pairState[i] = LegIn;
            } else if (mayStep && previous != target) {
                // Moves one state toward the target, so going from In to Out takes two steps; all
                // pairs that need it step in the same frame.
                pairState[i] = previous + ((target > previous) ? 1 : (-1));
                stepped = true;
            }
            pairs[i].enabled = flat;
            if (pairState[i] != previous || tierChanged || pairs[i].sprite == null) {
                pairs[i].sprite = ShieldArt.LegSprite(pairsTier, i, pairState[i]);
                // Extended legs draw behind the body; half and retracted legs draw in front.
                pairs[i].sortingOrder = ((pairState[i] == LegOut) ? OutOrder : LegsOrder);
                Paint(pairMats[i], ShieldArt.LegShine(pairsTier, i, pairState[i]));
            }
        }
        if (stepped) {
            legTimer = LegTime;
        }
    }

    /// <summary>
    /// Logs once per pose, raised and lowered, for this object's lifetime, after the pose has held
    /// for WhereSettle seconds; the logged flags are never reset.
    /// </summary>
    private void LogWhere(bool up) {
        if (up != whereUp) {
            whereUp = up;
            whereAt = Time.time + WhereSettle;
        }
        if (Time.time < whereAt || (up ? whereLoggedUp : whereLoggedLow) || body == null) {
            return;
        }
        if (up) {
            whereLoggedUp = true;
        } else {
            whereLoggedLow = true;
        }
        if (body.sprite == null) {
            return;
        }
        Bounds bounds = body.sprite.bounds;
        // For each camera rendering the body's layer, projects the four sprite-bound corners to
        // viewport space to report the on-screen extent.
        foreach (Camera cam in Camera.allCameras) {
            if ((cam.cullingMask & (1 << body.gameObject.layer)) == 0) {
                continue;
            }
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            float[] xs = new float[2] { bounds.min.x, bounds.max.x };
            float[] ys = new float[2] { bounds.min.y, bounds.max.y };
            foreach (float x in xs) {
                foreach (float y in ys) {
                    Vector3 point = cam.WorldToViewportPoint(body.transform.TransformPoint(new Vector3(x, y, 0f)));
                    minX = Mathf.Min(minX, point.x);
                    maxX = Mathf.Max(maxX, point.x);
                    minY = Mathf.Min(minY, point.y);
                    maxY = Mathf.Max(maxY, point.y);
                }
            }
            ArenaPlugin.Log.LogInfo($"Shield: {(up ? "raised" : "lowered")}, root {base.transform.localPosition} scale {base.transform.localScale}, drawn {body.enabled && body.gameObject.activeInHierarchy}, sprite {body.sprite.name}, on {cam.name} x {minX:0.00}..{maxX:0.00} y {minY:0.00}..{maxY:0.00} of the screen");
        }
    }

    /// <summary>
    /// Colour comes from shownTier, which Dress sets earlier in the same Update.
    /// </summary>
    private void Paint(Material m, Texture2D shine) {
        if (m.HasProperty("_Noise")) {
            m.SetTexture("_Noise", shine);
        }
        if (m.HasProperty("_ShimmerColor")) {
            m.SetColor("_ShimmerColor", ShineColour(shownTier));
        }
    }

    /// <summary>
    /// Returns true at most once per armed parry, consuming it.
    /// </summary>
    internal bool TryParry() {
        if (!parryArmed || Time.time > parryUntil) {
            return false;
        }
        parryArmed = false;
        return true;
    }

    /// <summary>
    /// Audio failures are logged as warnings, not thrown.
    /// </summary>
    internal void Clank(Vector3 at) {
        try {
            GetComponent<UT_AudioClipHandler>()?.GetGroup("hit")?.PlayAudioSetAtPoint("hit-metal", at);
        } catch (Exception ex) {
            ArenaPlugin.Log.LogWarning("Shield clank: " + ex.Message);
        }
    }

    internal void Shake(float amount) {
        if (Sway != null) {
            Sway.Shake(amount);
        }
    }

    /// <summary>
    /// Starts the drop applied in Update, lasting KnockTime seconds.
    /// </summary>
    internal void Knock() {
        knockAt = Time.time;
    }

    /// <summary>
    /// The box is created once, parented to the player camera in local space; if no camera exists
    /// yet, nothing is made and a later call can retry.
    /// </summary>
    internal void ShowBox(bool on) {
        if (boxLine != null) {
            boxLine.enabled = on;
        }
        if (!on || boxLine != null || hand?.GetPlayer()?.cam == null) {
            return;
        }
        GameObject boxObject = new GameObject("arena_shield_box");
        boxObject.transform.SetParent(hand.GetPlayer().cam.transform, false);
        boxLine = boxObject.AddComponent<LineRenderer>();
        boxLine.useWorldSpace = false;
        boxLine.loop = true;
        boxLine.startWidth = (boxLine.endWidth = 0.006f);
        boxLine.material = new Material(Shader.Find("Sprites/Default"));
        boxLine.startColor = (boxLine.endColor = Color.green);
        Vector3[] corners;
        Shield.BoxCorners(out corners);
        boxLine.positionCount = corners.Length;
        boxLine.SetPositions(corners);
    }

    /// <summary>
    /// Unregisters so Shield.Hands does not keep this hand after it is destroyed.
    /// </summary>
    private void OnDestroy() {
        Shield.Hands.Remove(this);
        if (boxLine != null) {
            Object.Destroy(boxLine.gameObject);
        }
    }
}
/// <summary>
/// Runs Shield.Tick each frame and, in debug mode, labels Shield's status and each live hand.
/// </summary>
internal class
        ShieldDriver :
        MonoBehaviour {
    private void Update() {
        Shield.Tick();
    }

    private void OnGUI() {
        if (Shield.DebugOn) {
            // Destroyed hands compare equal to null in Unity and are skipped.
            IEnumerable<ShieldHand> hands = Shield.Hands.Where(h => h != null);
            GUI.Label(new Rect(12f, 12f, 800f, 44f), Shield.Status() + "\n" + string.Join(" | ", hands.Select(Describe)));
        }
    }

    private static string Describe(ShieldHand h) {
        return string.Format("{0}: {1}, stamina {2:0.0}", h.Side < 0f ? "left" : "right", h.Braced ? "braced" : (h.Raised ? "raised" : "lowered"), h.hand.GetGripStrength());
    }
}
