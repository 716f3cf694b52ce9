/*
 * When a player enters the trigger, it either kills them or moves them to an arrival point. The
 * arrival point is either a random spot in arrivalCollider or fixed coordinates. The move also
 * sets the player's instance id, optionally switches their area through World, and can signal a
 * reincarnation.
 */
using UnityEngine;

public class Teleportable : MonoBehaviour {

    public bool die;
    public bool resurrect = true;
    public string arrivalArea;
    public Vector3 arrivalAreaCoords;
    public int arrivalInstanceId;
    public Collider2D arrivalCollider;

    private void OnTriggerEnter2D(Collider2D collision) {
        Player p = collision.GetComponent<Player>();
        if (p) {
            if (die && !p.isDead) {
                p.Die();
                return;
            }
            else if (p.isDead && resurrect && p.karma == 0 || (!p.isDead || p.isDead && !resurrect)) {
                if (arrivalCollider) {

                    p.transform.position = AreaSpawn.RandomPoint(arrivalCollider);
                } else p.transform.position = arrivalAreaCoords;

                p.GetComponent<NetworkEntity>().instanceId = arrivalInstanceId;

                if (!string.IsNullOrEmpty(arrivalArea)) {
                    Teleport(p, arrivalArea);
                }

                if (p.isDead && resurrect) {
                    p.SendMessage("OnReincarnate", SendMessageOptions.DontRequireReceiver);
                }
            }
        }
    }

    public static void Teleport(Player p, string area) {
        p.Networkarea = area;
        World.instance.UpdateForPlayer(p);
    }

}
