// Stand-in for the game: the "wander" AI state: idle about until a target is seen.
using System;
using UnityEngine;

namespace DarkMachine.AI
{
    [Serializable]
    public class AIC_SimpleCreature_Wander : AIStateComponent
    {
        [SerializeField] private float wanderDistance = 5f;
        [SerializeField] private float wanderRaycastOffset = 0.5f;

        public AIC_SimpleCreature_Wander() { name = "wander"; }

        public override string Tick(AIGameEntity e, float dt)
        {
            if (e.target != null) return "hunt";
            return null;
        }
    }
}
