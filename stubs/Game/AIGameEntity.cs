// Stand-in for the game: an entity with an AI (sight, target, current state, sounds).
using System.Collections.Generic;
using DarkMachine.AI;
using UnityEngine;

public class AIGameEntity : GameEntity
{
    public AISightComponent sight = new AISightComponent();
    public Transform target;
    public UT_AudioClipHandler clipHandler;
    protected AIStateComponent currentState;

    public AIStateComponent GetCurrentState() => currentState;
}
