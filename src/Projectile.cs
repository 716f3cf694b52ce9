using System;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Missile of a ranged weapon (WearableItem.projectile). The server spawns it at the attacker,
/// steers it toward the target and deals the damage on arrival; clients only get its position and
/// velocity (ProjectileMessage) and let their physics move it.
/// </summary>
public class Projectile : NetworkBehaviour {
    [Tooltip("Vitesse du projectile (unités par seconde)")]
    public float speed = 8f;

    GameObject user;
    NetworkInstanceId userId;
    GameObject target;
    float damages;
    bool thrown = false;
    Rigidbody2D body;
    Vector2 sentVelocity;

    /// <summary>
    /// Server: spawns the projectile at user and sends it toward target; damages are dealt when
    /// it gets there.
    /// </summary>
    public void Throw(GameObject user, GameObject target, float damages) {
        this.user = user;
        this.userId = user.GetComponent<NetworkIdentity>().netId;
        this.target = target;
        this.damages = damages;
        body = GetComponent<Rigidbody2D>();

        transform.position = user.transform.position;
        NetworkServer.Spawn(gameObject);
        thrown = true;
        Steer();
        SendState();
    }

    /// <summary>
    /// Server: follows the target and hits it once it is within this frame's flight. Everywhere:
    /// turns the sprite toward its direction.
    /// </summary>
    void Update() {
        if (thrown) {
            if (!target) {
                NetworkServer.Destroy(gameObject);
                return;
            }
            Entity targetEntity = target.GetComponent<Entity>();
            if (targetEntity && targetEntity.isDead) {
                NetworkServer.Destroy(gameObject);
                return;
            }
            float distance = Vector2.Distance(transform.position, target.transform.position);
            if (distance <= speed * Time.deltaTime) {
                Hit();
                return;
            }
            Steer();
            // Clients are told again only when the direction has really changed.
            if (Vector2.Distance(body.velocity, sentVelocity) > speed * 0.1f) {
                SendState();
            }
        }

        Rigidbody2D rb = body ? body : GetComponent<Rigidbody2D>();
        if (rb && !(Mathf.Approximately(rb.velocity.x, 0f) && Mathf.Approximately(rb.velocity.y, 0f))) {
            float angle = (float)(Math.Atan2(rb.velocity.y, rb.velocity.x) * 180.0 / Math.PI);
            transform.eulerAngles = new Vector3(0, 0, angle);
        }
    }

    /// <summary>
    /// Points the velocity at the target's current position.
    /// </summary>
    void Steer() {
        Vector2 from = transform.position;
        Vector2 to = target.transform.position;
        float distance = Vector2.Distance(from, to);
        body.velocity = distance > 0f ? (to - from) * (speed / distance) : Vector2.zero;
    }

    /// <summary>
    /// Tells the players around the attacker where the projectile is and how it moves.
    /// </summary>
    void SendState() {
        sentVelocity = body.velocity;
        ProjectileMessage msg = new ProjectileMessage {
            projectile = netId,
            position = transform.position,
            velocity = body.velocity
        };
        NetworkHandler.instance.SendToPlayers(user ? user : target, (short)MsgType.Projectile, msg);
    }

    /// <summary>
    /// Deals the damage to the entity or building it reached, as a melee hit would (death,
    /// destruction, counter-attack, damage notice 6000), then removes the projectile.
    /// </summary>
    void Hit() {
        thrown = false;
        // The attacker may have left while the projectile flew; the hit still counts.
        Entity attackerEntity = user ? user.GetComponent<Entity>() : null;
        Entity targetEntity = target.GetComponent<Entity>();
        Building targetBuilding = targetEntity ? null : target.GetComponent<Building>();

        // Negative damage (armour above the roll) never heals.
        if (targetEntity) {
            if (damages > 0) targetEntity.life -= damages;
            if (targetEntity.life <= 0) {
                targetEntity.isDead = true;
                target.SendMessage("OnDeath", attackerEntity, SendMessageOptions.DontRequireReceiver);
            }
        } else if (targetBuilding) {
            if (damages > 0) targetBuilding.structure -= damages;
            if (targetBuilding.structure <= 0) {
                target.SendMessage("OnDestroyed", user, SendMessageOptions.DontRequireReceiver);
            }
        }

        target.SendMessage("OnAttacked", attackerEntity, SendMessageOptions.DontRequireReceiver);

        DamagesMessage msg = new DamagesMessage {
            player = userId,
            target = target.GetComponent<NetworkIdentity>().netId,
            damages = damages,
            critical = false
        };
        NetworkHandler.instance.SendToPlayers(user ? user : target, (short)MsgType.ReceivedDamages, msg);
        NetworkServer.Destroy(gameObject);
    }
}
