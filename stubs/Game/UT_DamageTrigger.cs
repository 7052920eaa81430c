// Stand-in for the game: a zone that hurts entities standing in it.
using UnityEngine;

public class UT_DamageTrigger : MonoBehaviour
{
    public float damagePerSecond = 5f;
    public string damageType = "hazard";
    public Vector3 size = Vector3.one;

    private void Update()
    {
        var b = new Bounds(transform.position, size);
        foreach (var e in GameEntity.entities.ToArray())
            if (e != null && !e.dead && b.Contains(e.transform.position))
                e.Damage(Damageable.DamageInfo.CreateDamageInfo(damagePerSecond * Time.deltaTime, damageType));
    }
}
