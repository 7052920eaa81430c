// Stand-in for the game: the "hunt" AI state: close in on the target and hold near it.
using System;
using UnityEngine;

namespace DarkMachine.AI
{
    [Serializable]
    public class AIC_SimpleCreature_Hunt : AIStateComponent
    {
        public float huntHoldDistance = 1.5f;
        public float attackDistance = 2f;
        [SerializeField] private float wanderRaycastOffset = 0.5f;

        public AIC_SimpleCreature_Hunt() { name = "hunt"; }

        public override string Tick(AIGameEntity e, float dt)
        {
            if (e.target == null) return "wander";
            return null;
        }
    }
}
