// Stand-in for the game: a level spawner that places an object (or one of several, at random).
using System.Collections.Generic;
using UnityEngine;

public class UT_SpawnEntity : MonoBehaviour
{
    public GameObject spawnObject;
    public List<GameObject> randomizeObjects = new List<GameObject>();
    public bool spawnOnStart = true;

    private void Start() { if (spawnOnStart) Spawn(); }

    public GameObject Spawn()
    {
        var pick = spawnObject;
        if (pick == null && randomizeObjects != null && randomizeObjects.Count > 0)
            pick = randomizeObjects[Random.Range(0, randomizeObjects.Count)];
        return pick != null ? Instantiate(pick, transform.position, transform.rotation, transform.parent) : null;
    }
}
