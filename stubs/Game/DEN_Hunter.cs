// Stand-in for the game: a one-of-a-kind hunting creature, sent away by the static Despawn.
using UnityEngine;

public class DEN_Hunter : Denizen
{
    public static DEN_Hunter instance;

    public override void Awake() { base.Awake(); instance = this; }
    public override void OnDestroy() { base.OnDestroy(); if (instance == this) instance = null; }

    public static void Despawn() { if (instance != null) Destroy(instance.gameObject); }
}
