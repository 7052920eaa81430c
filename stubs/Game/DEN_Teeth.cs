// Stand-in for the game: a roaming one-of-a-kind creature that can be sent away (Despawn).
using UnityEngine;

public class DEN_Teeth : Denizen
{
    public static DEN_Teeth instance;

    public override void Awake() { base.Awake(); instance = this; }
    public override void OnDestroy() { base.OnDestroy(); if (instance == this) instance = null; }

    public void Despawn() { Destroy(gameObject); }
}
