/*
 * Hides every non-player object as soon as it starts by disabling its behaviours and renderers,
 * recursively through its children. Transforms, NetworkIdentity, this component and 2D colliders
 * are left on. ToggleComponentVisibility can be called again later with true to show the object.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Networking;

[RequireComponent(typeof(NetworkIdentity))]
public class NetworkEntity : NetworkBehaviour {
    public List<NetworkProbe> observers = new List<NetworkProbe>();
    public int instanceId;
    
    void Start () {

        if(GetComponent<Player>() == null)
        {
            ToggleComponentVisibility(this.gameObject, false);
        }
    }

    public static void ToggleComponentVisibility(GameObject go, bool vis)
    {
        Component[] comps = go.GetComponents<Component>();
        foreach (Component c in comps)
        {
            // These stay enabled so the object keeps its networking and physics while hidden.
            if (c as Transform ||
                c as NetworkIdentity ||
                c as NetworkEntity ||
                c as Collider2D)
                continue;
            if (c is Behaviour)
            {
                (c as Behaviour).enabled = vis;
            }
            else if (c is Renderer)
            {
                (c as Renderer).enabled = vis;
            }
        }

        // Children get the same treatment, so a whole hierarchy is hidden or shown together.
        for (int i = 0; i < go.transform.childCount; i++)
        {
            ToggleComponentVisibility(go.transform.GetChild(i).gameObject, vis);
        }
    }
}
