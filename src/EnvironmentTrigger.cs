using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

/// <summary>
/// A place of the world that marks the characters who walk into it: when the local player enters
/// its trigger collider, the client tells the server (1551, a GetPlayerVarMessage naming the
/// variable), which checks that the player really is there and sets that character variable
/// (the save's &lt;vars&gt;, read by dialogs and 1550) to the trigger's value.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class EnvironmentTrigger : MonoBehaviour {
    [Tooltip("Variable du personnage modifiée en entrant dans la zone")]
    public string variable;
    [Tooltip("Valeur donnée à la variable")]
    public string value = "1";

    /// <summary>
    /// Client: the local player entered the zone; asks the server to set the variable.
    /// </summary>
    void OnTriggerEnter2D(Collider2D collision) {
        if (!NetworkHandler.instance || NetworkHandler.instance.isServer) return;
        Player p = collision.GetComponent<Player>();
        if (!p || p != Player.current || string.IsNullOrEmpty(variable)) return;
        GetPlayerVarMessage msg = new GetPlayerVarMessage {
            player = p.netId,
            var = variable,
            value = ""
        };
        NetworkHandler.instance.client.Send(1551, msg);
    }

    /// <summary>
    /// Server handler of 1551: sets the variable to the value of a trigger of that variable that
    /// touches the sender's own player. The value sent by the client is not used.
    /// </summary>
    public static void OnServerTrigger(NetworkMessage netMsg) {
        GetPlayerVarMessage msg = netMsg.ReadMessage<GetPlayerVarMessage>();
        GameObject o = NetworkServer.FindLocalObject(msg.player);
        if (!o) return;
        Player p = o.GetComponent<Player>();
        if (!p || p.connectionToClient != netMsg.conn) return;
        Collider2D playerCollider = p.GetComponent<Collider2D>();

        foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects()) {
            foreach (EnvironmentTrigger trigger in root.GetComponentsInChildren<EnvironmentTrigger>()) {
                if (trigger.variable != msg.var) continue;
                Collider2D zone = trigger.GetComponent<Collider2D>();
                if (zone && playerCollider && zone.IsTouching(playerCollider)) {
                    Player.SetCharacterVar(p, trigger.variable, trigger.value);
                    return;
                }
            }
        }
    }
}
