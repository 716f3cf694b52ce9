/*
 * Server-side attack logic for an entity. Every 0.05 s it picks the nearest living Targetable
 * among players, plus entities and buildings when the flags allow, then uses a random spawned
 * skill on it. If nothing is in range, the previous target is kept.
 */
using UnityEngine;

[RequireComponent(typeof(Entity))]
[RequireComponent(typeof(Targetable))]
public class EntityAttackBehaviour : MonoBehaviour
{
    public bool canAttackEntities = false;
    public bool canAttackBuildings = false;
    public Targetable target = null;

    protected Entity entity = null;

    float timerTarget = 0;

    // Start is called before the first frame update
    void Start()
    {
        entity = GetComponent<Entity>();
    }

    // Update is called once per frame
    void Update()
    {
        if (entity.isServer)
        {
            timerTarget += Time.deltaTime;
            if (timerTarget > 0.05f)
            {
                FindTarget();
                AttackTarget();
                timerTarget = 0;
            }
        }
    }

    void FindTarget()
    {
        GameObject[] players = GameObject.FindGameObjectsWithTag("Player");
        if (canAttackEntities)
        {
            GameObject[] entities = GameObject.FindGameObjectsWithTag("Entity");
            Util.AppendSecondArrayToFirst(ref players, entities);
        }
        if (canAttackBuildings)
        {
            GameObject[] buildings = GameObject.FindGameObjectsWithTag("Building");
            Util.AppendSecondArrayToFirst(ref players, buildings);
        }

        // Only candidates closer than 50 units count, and distance uses x and y only. The entity
        // itself and dead entities are skipped.
        float minDistToTarget = 50f;
        Targetable minTargetPlayer = null;

        foreach (GameObject player in players)
        {
            Targetable playerTargetable = player.GetComponent<Targetable>();
            Entity playerEntity = player.GetComponent<Entity>();
            if (playerTargetable && !player.Equals(this.gameObject) && !(playerEntity && playerEntity.isDead))
            {
                float distanceToTarget = Vector2.Distance(new Vector3(this.transform.position.x, this.transform.position.y, 0), new Vector3(playerTargetable.transform.position.x, playerTargetable.transform.position.y, 0));

                if (distanceToTarget < minDistToTarget)
                {
                    minDistToTarget = distanceToTarget;
                    minTargetPlayer = playerTargetable;
                }
            }
        }

        // With no candidate in range the old target stays until AttackTarget clears it on death.
        if (minTargetPlayer)
        {
            target = minTargetPlayer;
        }
    }

    void AttackTarget()
    {
        if (!target)
        {
            return;
        }

        if (target.GetComponent<Entity>() && target.GetComponent<Entity>().isDead)
        {
            target = null;

            return;
        }

        // No spawned skills means no attack on this tick.
        if (entity.spawnedSkills.Count == 0)
        {
            return;
        }

        int index = Random.Range(0, entity.spawnedSkills.Count);
        entity.spawnedSkills[index].Use(GetComponent<Targetable>(), target);
    }
}
