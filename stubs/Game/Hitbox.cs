// Stand-in for the game: a collider part that passes hits on to its entity.
using UnityEngine;

public class Hitbox : MonoBehaviour
{
    public GameEntity entity;

    public GameEntity GetGameEntity() => entity != null ? entity : GetComponentInParent<GameEntity>();
}
