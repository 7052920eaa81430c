// Stand-in for the game: the rising death floor (the mass): climbs while active, kills what it reaches.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class DEN_DeathFloor : GameEntity
{
    [Serializable]
    public class SaveData
    {
        public float height;
        public bool active;
        public float speedMultiplier = 1f;
    }

    public static DEN_DeathFloor instance;

    public float speed = 0.5f;
    public float playerDamagePerSecond = 5f;
    private bool active;
    private bool hasStarted;
    private float speedMultiplier = 1f;

    public override void Awake()
    {
        base.Awake();
        instance = this;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        if (instance == this) instance = null;
    }

    public static float GetHeight() => instance != null ? instance.transform.position.y : float.NegativeInfinity;

    public void SetActive(bool a) { active = a; }
    public bool IsActive() => active;
    public void SetSpeedMultiplier(float m) { speedMultiplier = m; }

    public float GetCurrentSpeed()
    {
        float mult = 1f;
        var mode = CL_GameManager.gMan != null ? CL_GameManager.gamemode : null;
        if (mode != null) mult = mode.gooSpeedMult;
        return speed * speedMultiplier * mult;
    }

    public SaveData GetSaveData() => new SaveData { height = transform.position.y, active = active, speedMultiplier = speedMultiplier };

    public void LoadDataFromSave(SaveData data)
    {
        if (data == null) return;
        var p = transform.position;
        transform.position = new Vector3(p.x, data.height, p.z);
        active = data.active;
        speedMultiplier = data.speedMultiplier;
    }

    // Rises while active (after its start), kills the creatures that die in it and hurts the player below its top.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!active) return;
        if (!hasStarted) hasStarted = true;
        if (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused) return;
        float dt = Time.deltaTime;
        transform.position += Vector3.up * GetCurrentSpeed() * dt;
        float top = transform.position.y;
        foreach (var e in GameEntity.entities.ToArray())
        {
            if (e == null || e == this || e.dead) continue;
            if (e.transform.position.y >= top) continue;
            if (e is ENT_Player p)
                p.Damage(Damageable.DamageInfo.CreateDamageInfo(playerDamagePerSecond * dt, "mass"));
            else if (e is Denizen d && d.diesInMass)
                d.Kill("mass");
        }
    }
}
