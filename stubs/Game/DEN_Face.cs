// Stand-in for the game: a one-of-a-kind creature, sent away by the static Despawn.
using UnityEngine;

public class DEN_Face : Denizen
{
    public static DEN_Face instance;

    public override void Awake() { base.Awake(); instance = this; }
    public override void OnDestroy() { base.OnDestroy(); if (instance == this) instance = null; }

    public static void Despawn() { if (instance != null) Destroy(instance.gameObject); }
}
