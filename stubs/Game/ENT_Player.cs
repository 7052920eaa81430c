// Stand-in for the game: the player entity (hands, perks, buffs, movement state, save data).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Holds the player's hands, buffs, perks and save data, and moves the body by a velocity. AddForce
/// and Jump add to that velocity; Update applies it through the CharacterController and then eases
/// it toward zero. The grounded and crouching fields are never changed, so IsGrounded always
/// returns true and Jump always sets an upward speed.
/// </summary>
public class ENT_Player : GameEntity
{
    public enum InteractType { NONE, GRAB, HOLD, USE }

    public class Hand
    {
        public int id;
        public string fireButton = "Fire";
        public CL_Prop grabTarget;
        public Transform holdTarget;
        public Vector3 holdPosition;
        public object currentInteract;
        public InteractType interactState = InteractType.NONE;
        public Transform handModel;
        internal ENT_Player player;
        private bool locked;
        private float gripStrength = 1f, maxGrip = 1f;
        private Sprite sprite;

        public ENT_Player GetPlayer() => player;
        public HandItem GetHandItem()
        {
            var inv = Inventory.instance;
            if (inv == null || inv.itemHands == null || id < 0 || id >= inv.itemHands.Length) return null;
            return inv.itemHands[id].currentItem?.GetHandItem();
        }
        public void SetLocked(bool l) { locked = l; }
        public bool IsLocked() => locked;
        public void MoveTo(Vector3 position, Vector3 scale, float speed, bool sfx = true) { holdPosition = position; }
        public void SetSprite(Sprite s, Sprite s2) { sprite = s; }
        public Sprite GetPoseSprite(string pose) => sprite;
        public void SetGripStrength(float g) { gripStrength = Mathf.Clamp(g, 0f, maxGrip); }
        public float GetGripStrength() => gripStrength;
        public float GetGripStrengthPercent() => maxGrip <= 0 ? 0 : gripStrength / maxGrip;
        public void ShakeHand(float amount) { }
        public void HideInteractionSprite() { }
    }

    public class BuffHolder
    {
        public List<BuffContainer> containers = new List<BuffContainer>();
        public float GetBuff(string id)
        {
            float v = 0;
            foreach (var c in containers)
                if (c?.buffs != null) foreach (var b in c.buffs) if (b.id == id) v += b.amount;
            return v;
        }
        public bool HasBuffContainer(string id) => containers.Any(c => c.id == id);
        public void AddBuff(BuffContainer c) { if (c != null) containers.Add(c); }
        public void RemoveBuffContainer(string id) { containers.RemoveAll(c => c.id == id); }
    }

    public class CameraRoot
    {
        public void ShakeCamera(float amount) { }
    }

    public class SaveData
    {
        public List<string> perks = new List<string>();
        public Item[] inventory = new Item[0];
        public Item[] handInventory = new Item[2];
        public Inventory.Pouch.PouchSaveData[] pouchInventory = new Inventory.Pouch.PouchSaveData[0];
        public Inventory.Pouch.PouchSaveData[] pocketInventory = new Inventory.Pouch.PouchSaveData[0];
        public Vector3 position;

        public bool HasPerk(string id) => perks.Contains(id);

        /// <summary>
        /// Keeps items tagged required or savewithdisk, and hammers only when keepTools is set; the
        /// player and save type are ignored.
        /// </summary>
        public Item[] ProcessWipeInventory(ENT_Player player, Item[] items, CL_SaveManager.SaveState.SaveType type, bool keepTools)
            => items.Where(i => i != null && (i.HasTag("required") || (keepTools && i.HasTag("hammer")) || i.HasTag("savewithdisk"))).ToArray();

        public void LoadDataIntoPlayer(ENT_Player player, bool loadInventory, bool loadPosition, bool loadPerks, string source)
        {
            if (player == null) return;
            if (loadPosition) player.transform.position = position;
            if (loadInventory && Inventory.instance != null)
            {
                var inv = Inventory.instance;
                for (int h = 0; h < inv.itemHands.Length; h++) inv.itemHands[h].currentItem = null;
                inv.bagItems.Clear();
                for (int h = 0; h < handInventory.Length && h < inv.itemHands.Length; h++)
                    if (handInventory[h] != null) inv.AddItemToHand(handInventory[h], h);
                foreach (var i in inventory) if (i != null) inv.bagItems.Add(i);
            }
        }
    }

    public static ENT_Player playerObject;

    public Hand[] hands;
    public Transform camTransform;
    public Camera cam;
    public CameraRoot camRoot = new CameraRoot();
    public CharacterController cCon;
    public BuffHolder curBuffs = new BuffHolder();
    public float gravity = -20f;
    public bool noclip;
    private Vector3 vel;
    private float camSpeed = 1f;
    private bool locked, cameraLocked, grounded = true, hanging, crouching;
    private List<string> interactWhitelist;
    private readonly List<Perk> perks = new List<Perk>();
    private readonly List<Perk> oldPerks = new List<Perk>();
    private ObjectTagger tagger;
    private float fallStart;

    public static ENT_Player GetPlayer() => playerObject;

    public override void Awake()
    {
        base.Awake();
        playerObject = this;
        maxHealth = health = 100f;
        if (hands == null || hands.Length == 0)
            hands = new[] { new Hand { id = 0, player = this, fireButton = "Fire1" }, new Hand { id = 1, player = this, fireButton = "Fire2" } };
        foreach (var h in hands) h.player = this;
        cCon = GetComponent<CharacterController>() ?? gameObject.AddComponent<CharacterController>();
        if (camTransform == null)
        {
            var c = new GameObject("Main Camera");
            c.transform.SetParent(transform, false);
            c.tag = "MainCamera";
            c.transform.localPosition = new Vector3(0, 0.6f, 0);
            // Looking a little down, at the floor a few metres ahead.
            c.transform.localRotation = Quaternion.Euler(20f, 0f, 0f);
            cam = c.AddComponent<Camera>();
            camTransform = c.transform;
        }
        tagger = GetComponent<ObjectTagger>() ?? gameObject.AddComponent<ObjectTagger>();
        tagger.AddTag("Player");
    }

    public override void OnDestroy() { base.OnDestroy(); if (playerObject == this) playerObject = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (dead) return;
        for (int h = 0; h < hands.Length; h++) GrabPropUpdate(h);
        // Grip comes back each second, up to the maximum: 0.9 on the ground, 0.75 in the air.
        foreach (var h in hands) h.SetGripStrength(h.GetGripStrength() + Time.deltaTime * (IsGrounded(false) ? 0.9f : 0.75f));
        if (locked || noclip) return;
        Vector3 step = vel * Time.deltaTime;
        if (step != Vector3.zero)
        {
            if (cCon != null) cCon.Move(step); else transform.position += step;
        }
        // At 60 frames a second deltaTime is about 0.0167, so the factor is about 0.13 and roughly
        // 13% of the velocity is lost each frame.
        vel = Vector3.Lerp(vel, Vector3.zero, Mathf.Clamp01(Time.deltaTime * 8f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Damage(Damageable.DamageInfo info)
    {
        if (dead || info == null) return false;
        return base.Damage(info);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void AddForce(Vector3 v, string source = "") { vel += v; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddForce(Vector3 v, float multiplier, string source, float max) { vel += v * multiplier; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool canJumpBoost = true, float multiplier = 1f)
    {
        if (!IsGrounded()) return;
        vel.y = 6f * multiplier;
    }

    /// <summary>Each frame per hand: a grabbed prop is held at the hand's hold position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GrabPropUpdate(int hand)
    {
        var h = hands[hand];
        if (h.grabTarget == null) return;
        if (h.holdPosition != Vector3.zero) h.grabTarget.transform.position = h.holdPosition;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnControllerColliderHit(ControllerColliderHit hit) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Vector3 position, Quaternion rotation, bool keepVelocity = false)
    {
        transform.position = position;
        transform.rotation = rotation;
        if (!keepVelocity) vel = Vector3.zero;
        fallStart = position.y;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Lock() { locked = true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnLock() { locked = false; cameraLocked = false; }
    public void UnlockCamera() { cameraLocked = false; }
    public bool IsLocked() => locked;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInteractWhitelist(List<string> list) { interactWhitelist = list; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopInteractWhitelist() { interactWhitelist = null; }
    public void StopInteraction(int hand, string reason, bool sfx) { if (hand >= 0 && hand < hands.Length) { hands[hand].currentInteract = null; hands[hand].interactState = InteractType.NONE; } }
    public void SplatterScreenBlood(int amount) { }
    public void DropHang(float time, float cooldown, bool sfx = true, string reason = "", bool force = false) { hanging = false; }
    public override ObjectTagger GetTagger() => tagger;

    public bool IsGrounded(bool strict = true) => grounded;
    public bool IsHanging() => hanging;
    public bool IsCrouching() => crouching;
    public bool IsInFullSprint() => false;
    public Vector3 GetVelocity() => vel;
    public float GetInteractDistance() => 2.5f;
    public float GetCurrentFallDistance() => Mathf.Max(0f, fallStart - transform.position.y);
    public void ResetFallingHeight() { fallStart = transform.position.y; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPerk(Perk perk, int amount = 1, bool announce = true)
    {
        if (perk == null) return;
        var have = GetPerk(perk.id);
        // A perk already held only gains stackAmount. A new one is an instantiated copy added to
        // both lists, and RemovePerk takes it only from perks, so oldPerks keeps it.
        if (have != null) { have.stackAmount += amount; return; }
        var p = UnityEngine.Object.Instantiate(perk);
        p.id = perk.id;
        p.stackAmount = amount;
        perks.Add(p);
        oldPerks.Add(p);
    }
    public void RemovePerk(string id, bool all = true)
    {
        var p = GetPerk(id);
        if (p == null) return;
        if (!all && p.stackAmount > 1) { p.stackAmount--; return; }
        perks.Remove(p);
    }
    public Perk GetPerk(string id) => perks.FirstOrDefault(p => p != null && p.id == id);
    public bool HasPerk(string id) => GetPerk(id) != null;
    public List<Perk> GetPerks() => perks;
    public List<Perk> GetOldPerks() => oldPerks;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Kill(string type, Damageable.DamageInfo damageInfo = null)
    {
        if (dead) return;
        base.Kill(type, damageInfo);
        CommandConsole.Log("Player died: " + type);
        // A disk life left: the game loads that save back after a moment.
        var disk = CL_SaveManager.saveStates.LastOrDefault(s => s != null && s.type == CL_SaveManager.SaveState.SaveType.Disk && s.amount > 0);
        if (disk != null && isActiveAndEnabled) StartCoroutine(Respawn(disk));
    }

    System.Collections.IEnumerator Respawn(CL_SaveManager.SaveState disk)
    {
        yield return new WaitForSeconds(1f);
        dead = false;
        health = maxHealth;
        CL_SaveManager.LoadSaveState(disk);
    }
}
