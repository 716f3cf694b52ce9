using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(Entity))]
[RequireComponent(typeof(Targetable))]
public class EntityDefendBehaviour : MonoBehaviour
{
    protected Entity entity = null;
    protected Entity target = null;

    // Start is called before the first frame update
    void Start()
    {
        entity = GetComponent<Entity>();
    }

    // Update is called once per frame
    void Update()
    {

    }

    void OnAttacked(Entity t)
    {
        target = t;
        StartCoroutine(AttackTarget(t));
    }

    IEnumerator AttackTarget(Entity target)
    {
        // The reaction delay is random between 0 and 1/agility seconds. Agility 4 gives up to 0.25
        // s.
        yield return new WaitForSeconds(Random.Range(0f, 1f/entity.agility));
        // The attacker may have been destroyed during the wait.
        if (!target) yield break;
        // Without a spawned skill the attack goes unanswered.
        if (entity.spawnedSkills.Count == 0)
        {
            Debug.Log("entity " + entity.title + " could not respond to the attack. No skill spawned");
            yield break;
        }

        int index = Random.Range(0, entity.spawnedSkills.Count);
        entity.spawnedSkills[index].Use(GetComponent<Targetable>(), target.GetComponent<Targetable>());
    }
}
