// Stand-in for the game: the base of a barnacle's tongue module.
using System;
using UnityEngine;

[Serializable]
public class Barnacle_Tongue_Interface_Module
{
    [NonSerialized] protected DEN_Barnacle barnacle;

    public virtual void Initialize(DEN_Barnacle b) { barnacle = b; }
    public DEN_Barnacle GetBarnacle() => barnacle;
    public virtual Barnacle_Tongue_Interface_Module Copy() => (Barnacle_Tongue_Interface_Module)MemberwiseClone();
    public virtual void Tick(float dt) { }
    public virtual void ReleaseAll() { }
}
