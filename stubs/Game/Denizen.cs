// Stand-in for the game: a creature of the world (an AI entity that can change state).
using System.Collections.Generic;
using DarkMachine.AI;
using UnityEngine;

public class Denizen : AIGameEntity
{
    public bool diesInMass = true;
    public bool disableAI;
    public AITargetComponent targetComponent = new AITargetComponent();

    public virtual void ChangeState(string state)
    {
        if (currentState != null && currentState.name == state) return;
        currentState?.OnExit(this);
        currentState = new AIStateComponent { name = state };
        currentState.OnEnter(this);
    }
}
