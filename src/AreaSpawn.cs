/*
 * Spawns networked copies of prefabs at random points inside this object's 2D collider, and lets
 * each spawned object be replaced later. Each entry of spawnables has an owed count in
 * spawnablesNeeded, which starts from spawnablesCount and grows through IncrementSpawn. On the
 * server, Update lets an entry spawn once its timer in timeouts reaches its respawn delay.
 * SpawnNeededObjects spawns everything owed at once, without waiting. SpawnObject picks the
 * position through RandomPoint, parents the copy to this spawner, stamps it with instanceId and
 * spawns it through NetworkServer.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

[RequireComponent(typeof(Collider2D))]
public class AreaSpawn : MonoBehaviour {
    /// <summary>
    /// Attempt limit for both RandomPoint overloads; being static, it is shared by every spawner.
    /// </summary>
    static int nbTries = 25;
    public int instanceId;
    /// <summary>
    /// respawnTimeouts and spawnablesCount are indexed in parallel with this array, and Awake and
    /// Update read them at every index of it, so both must be at least as long.
    /// </summary>
    public GameObject[] spawnables;
    public float[] respawnTimeouts;
    // Nombre d'objets par spawnable
    public int[] spawnablesCount;
    // Contient le nombre d'objets restants à spawner jusqu'à la prochaine réinitialisation de la carte
    int[] spawnablesNeeded;

    Collider2D polygon;

    // Timeouts pour chaque objet
    float[] timeouts;
    
	void Awake () {
        polygon = GetComponent<Collider2D>();
        timeouts = new float[spawnables.Length];
        
        for (int i = 0; i < spawnables.Length; i++) {
            // Starting at infinity makes the first server Update treat every timer as expired,
            // because infinity plus deltaTime stays infinity, so the initial counts spawn at once.
            timeouts[i] = Mathf.Infinity;
        }

        spawnablesNeeded = new int[spawnables.Length];

        for (int i = 0; i < spawnables.Length; i++) {
            spawnablesNeeded[i] = spawnablesCount[i];
        }
	}

    /// <summary>
    /// Adds one owed object for every entry whose prefab name equals the given name, so a
    /// duplicated prefab gets one for each of its entries. Spawned copies carry their prefab's
    /// name, which lets a copy's own name be passed here.
    /// </summary>
    public void IncrementSpawn(string name) {
        int i = 0;
        foreach (GameObject spawnable in spawnables) {
            if (spawnable.name == name) {
                spawnablesNeeded[i]++;
            }
            i++;
        }
    }

    public void SpawnObjects() {
        // Spawns the owed objects, so the counter goes back to zero.
        SpawnNeededObjects();
    }

    /// <summary>
    /// Unlike Update, this ignores the respawn timers and leaves them as they are. Null entries
    /// keep their owed count.
    /// </summary>
    public void SpawnNeededObjects() {
        int i = 0;
        foreach (GameObject spawnable in spawnables) {
            if (spawnable != null && spawnablesNeeded[i] != 0) {
                // Spawns exactly the owed amount and then clears it.
                int count = spawnablesNeeded[i];
                for (int j = 0; j < count; j++) {
                    SpawnObject(spawnable);
                }
                spawnablesNeeded[i] = 0;
            }
            i++;
        }
    }

    public void SpawnObject(GameObject spawnable) {
        if (!NetworkHandler.instance.isServer) return;
        
        polygon = GetComponent<Collider2D>();
        
        // RandomPoint returns world coordinates, and subtracting the spawner's position turns them
        // into an offset that is applied as localPosition once the copy is parented. For example,
        // a spawner at (100, 20) and a point at (104, 23) give a local position of (4, 3).
        Vector3 position = RandomPoint(polygon);
        position.x -= transform.position.x;
        position.y -= transform.position.y;
        position.z = 0;
        var instance = Instantiate(spawnable,Vector3.zero, Quaternion.identity);
        instance.name = spawnable.name;

        instance.transform.parent = transform;
        instance.transform.localPosition = position;

        NetworkEntity nentity = instance.GetComponent<NetworkEntity>();
        
        if (nentity) {
            nentity.instanceId = instanceId;
        }
        NetworkServer.Spawn(instance);
    }
    /// <summary>
    /// Rejection sampling: it draws uniform points in the collider's bounding box and keeps the
    /// first one that the collider itself contains. After nbTries misses it logs a warning and
    /// returns the bounds center. That center may lie outside a hollow or concave shape.
    /// </summary>
    public static Vector3 RandomPoint(Collider2D polygon) {
        var bounds = polygon.bounds;
        Vector3 center = bounds.center;
        float x = 0;
        float y = 0;
        bool spawnPlace;
        int index = 0;
        do {
            spawnPlace =  false;
            x = Random.Range(center.x - bounds.extents.x, center.x + bounds.extents.x);
            y = Random.Range(center.y - bounds.extents.y, center.y + bounds.extents.y);
            if (polygon.OverlapPoint(new Vector2(x, y))) {
                spawnPlace = true;
            }

            index++;
        } while (!spawnPlace && index < nbTries);
        if (!spawnPlace) {
            Debug.LogWarning("Impossible de trouver une position aléatoire sans collision avec le décor. Vérifiez vos colliders.");
            return polygon.bounds.center;
        }
        return new Vector3(x,y,0);
    }
    /// <summary>
    /// It accepts a sampled point only when a collider found by the mask-1024 area query within 0.1
    /// units of it contains the point and is not on layer 13. Unlike the collider overload, a
    /// failure returns the last sampled point.
    /// </summary>
    public static Vector3 RandomPoint(Vector2 minPos, Vector2 maxPos) {
        float x = 0;
        float y = 0;
        bool spawnPlace;
        int index = 0;
        do {
            spawnPlace =  false;
            x = Random.Range(minPos.x, maxPos.x);
            y = Random.Range(minPos.y, maxPos.y);
            var polygons = Physics2D.OverlapAreaAll(new Vector3(x - 0.1f, y - 0.1f, 0), new Vector3(x + 0.1f, y + 0.1f, 0), 1024);
            foreach (var polygon in polygons) {
                if (polygon.OverlapPoint(new Vector2(x, y)) && polygon.gameObject.layer != 13) {
                    spawnPlace = true;
                }
            }
            index++;
        } while (!spawnPlace && index < nbTries);
        if (!spawnPlace) {
            Debug.LogWarning("Impossible de trouver une position aléatoire sans collision avec le décor. Vérifiez vos colliders.");
        }

        return new Vector3(x, y, 0);
    }

    void Update() {
        // ! Assure qu'on est sur l'instance du serveur.
        if (NetworkHandler.instance.isServer) {
            for (int i = 0; i < timeouts.Length; i++) {
                timeouts[i] += Time.deltaTime;
                // Once the timer has expired and objects are owed, everything owed spawns in the
                // same frame and the timer restarts at zero. With a 30-second delay, an object
                // spawned at t=0 and reported at t=10 comes back at t=30; one reported at t=40
                // comes back on the next frame. The > 0 check keeps the do-while from starting at
                // zero and counting below it.
                if (timeouts[i] >= respawnTimeouts[i] && spawnablesNeeded[i] > 0) {
                    do {
                        SpawnObject(spawnables[i]);
                        timeouts[i] = 0;
                        spawnablesNeeded[i]--;
                    } while (spawnablesNeeded[i] != 0);
                }
            }
        }
    }
}
