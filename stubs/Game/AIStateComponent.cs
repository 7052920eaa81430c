// Stand-in for the game: one named state of a creature's AI (wander, hunt, ...).
using System;
using UnityEngine;

namespace DarkMachine.AI
{
    [Serializable]
    public class AIStateComponent
    {
        public string name = "state";
        [NonSerialized] public AIGameEntity entity;

        public virtual void OnEnter(AIGameEntity e) { entity = e; }
        public virtual void OnExit(AIGameEntity e) { }
        // One frame of the state; returns the name of the state to change to, or null to stay.
        public virtual string Tick(AIGameEntity e, float dt) => null;
        public virtual AIStateComponent Copy() => (AIStateComponent)MemberwiseClone();
    }
}
