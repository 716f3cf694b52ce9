using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// A network probe, which enables entities to be synced when they are in their area
/// </summary>
[RequireComponent(typeof(CircleCollider2D))]
public class NetworkProbe : MonoBehaviour {

	/// <summary>
	/// The target entity of this probe
	/// </summary>
	public GameObject target;
    /// <summary>
    /// A list of network entities targeted by this probe
    /// </summary>
    private List<NetworkEntity> aliveEntities = new List<NetworkEntity>();

    /// <summary>
    /// Raises the destroy event.
    /// </summary>
    void OnDestroy()
    {
        // Removing all same observers
        foreach (NetworkEntity ne in aliveEntities)
        {
            // Unregisters from every entity this probe entered, so no observers list keeps a
            // destroyed probe.
            ne.observers.Remove(this); 
        }
    }

	/// <summary>
	/// Update is called every frame, if the MonoBehaviour is enabled.
	/// </summary>
	void Update(){
		if (target) {
			transform.position = target.transform.position;
		} else {
			// Once the target is gone the probe removes itself, which runs the OnDestroy cleanup.
			Destroy (gameObject);
		}
	}

	/// <summary>
	/// Raises the trigger enter2 d event.
	/// </summary>
	/// <param name="col">Col.</param>
	void OnTriggerEnter2D(Collider2D col) {
		NetworkEntity entity = col.gameObject.GetComponent<NetworkEntity> ();
		if (entity != null) {
			// The Contains check keeps one entry per probe, and aliveEntities mirrors what was
			// added.
			if (!entity.observers.Contains (this)) {
				entity.observers.Add (this);
                aliveEntities.Add(entity);
				// Toggling target visibility ( if other player appears )
				NetworkEntity netent = target.GetComponent<NetworkEntity> ();
				if (!netent) {
					return;
				}
				// Visibility is switched only for non-player entities that share the target's
				// instance.
				if (netent.instanceId == entity.instanceId) {
					if (!entity.GetComponent<Player> ()) {
						NetworkEntity.ToggleComponentVisibility (entity.gameObject, true);
					}
				}
			}
		}
	}

	/// <summary>
	/// Raises the trigger exit2 d event.
	/// </summary>
	/// <param name="col">Col.</param>
	void OnTriggerExit2D(Collider2D col) {
		NetworkEntity entity = col.gameObject.GetComponent<NetworkEntity> ();
		if (entity != null) {
			if (entity.observers.Contains (this)) {
				entity.observers.Remove (this);
                aliveEntities.Remove(entity);
				// Toggling target visibility ( if other player disappears )
				NetworkEntity netent = target.GetComponent<NetworkEntity> ();
				if (!netent) {
					return;
				}
				// Mirrors the enter case: hides non-player entities of the same instance.
				if (netent.instanceId == entity.instanceId) {
					if (!entity.GetComponent<Player> ()) {
						NetworkEntity.ToggleComponentVisibility (entity.gameObject, false);
					}
				}
			}
		}
	}
}
