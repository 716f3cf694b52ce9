using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Weather of the place it sits in (a child of World). On the server it picks, every
/// weatherDuration seconds, one of weatherPrefabs or clear sky, and spawns that effect for the
/// clients, which register the prefabs at start (World.RegisterSpawnables).
/// </summary>
public class Weather : MonoBehaviour {
    [Tooltip("Effets météo possibles (pluie, neige...), objets réseau")]
    public GameObject[] weatherPrefabs;
    [Tooltip("Durée d'une météo en secondes")]
    public float weatherDuration = 300f;

    GameObject current;
    float timer = 0f;

    void Update() {
        if (!NetworkHandler.instance || !NetworkHandler.instance.isServer) return;
        timer -= Time.deltaTime;
        if (timer > 0f) return;
        timer = weatherDuration;

        if (current) {
            NetworkServer.Destroy(current);
            current = null;
        }
        if (weatherPrefabs == null || weatherPrefabs.Length == 0) return;

        // One more draw than there are prefabs: the last one is clear sky.
        int index = Random.Range(0, weatherPrefabs.Length + 1);
        if (index == weatherPrefabs.Length || !weatherPrefabs[index]) return;
        current = Instantiate(weatherPrefabs[index], transform.position, Quaternion.identity);
        NetworkServer.Spawn(current);
    }
}
