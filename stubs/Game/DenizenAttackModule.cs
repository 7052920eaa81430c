// Stand-in for the game: the base of a creature's attack module.
using System;
using UnityEngine;

[Serializable]
public class DenizenAttackModule
{
    [NonSerialized] protected DEN_BasicDenizen owner;

    public virtual void Initialize(DEN_BasicDenizen d) { owner = d; }
    public virtual DenizenAttackModule Copy() => (DenizenAttackModule)MemberwiseClone();
    public virtual void Tick(Transform target, float dt) { }
    public virtual void StopAllAttacks() { }
}
