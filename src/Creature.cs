/*
 * A creature whose server side wanders at random. On death it plays the dead animation, rolls and
 * spawns loot for the killer or the killer's group, reports its name to the parent AreaSpawn, and
 * is destroyed once deathTimer passes timeBeforeDestroyed. drops, dropsMinCount and dropsMaxCount
 * are parallel arrays read by the same index. Clients only play the animation and switch their
 * target away from the dead creature.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class Creature : Entity
{
    [TextArea(5, 10)]
    public string biography = "";
    [Tooltip("Objets ramassables")]
    public GameObject[] drops;
    [Tooltip("Quantité minimale lachée par la créature")]
    public int[] dropsMinCount;
    [Tooltip("Quantité maximale lachée par la créature")]
    public int[] dropsMaxCount;
    [Tooltip("Temps avant la destruction complète de la créature")]
    public float timeBeforeDestroyed = 2;

    Motion motion;
    /// <summary>
    /// Starting at infinity, with nextStepTimeout set to 0 in Start, makes the first server Update
    /// take a random step at once.
    /// </summary>
    float stepTimeout = Mathf.Infinity;
    float nextStepTimeout = 5;

    public bool canGoInDeath;

    public override void Start()
    {
        base.Start();

        HideInfo();
        motion = GetComponent<Motion>();

        nextStepTimeout = 0;
    }

    void OnDeath(Entity killer)
    {
        HideInfo();
        this.tag = "Actionable";

        //do animation
        Animator[] animators = GetComponentsInChildren<Animator>();
        foreach (Animator anim in animators)
        {
            foreach (AnimatorControllerParameter param in anim.parameters)
            {
                if (param.name == "dead")
                {
                    anim.SetBool("dead", true);
                }
            }
        }

        // Only the server stops motion, spawns loot and calls IncrementSpawn on an AreaSpawn that
        // must exist on a parent.
        if (this.isServer)
        {
            motion.StopMotion();
            DropItems(killer);

            AreaSpawn areaSpawn = GetComponentInParent<AreaSpawn>();
            areaSpawn.IncrementSpawn(this.name);
        }
    }

    void DropItemsTo(NetworkInstanceId to)
    {
        DropItemsMessage msg = new DropItemsMessage();

        List<NetworkInstanceId> mapItems = new List<NetworkInstanceId>();
        List<string> droppedItems = new List<string>();
        List<int> droppedItemsQties = new List<int>();

        int i = 0;
        foreach (GameObject drop in drops)
        {
            // A max of 0 skips the drop. Otherwise the count includes the max because the int
            // Range excludes its upper bound, so min 1 and max 3 give 1, 2 or 3.
            if(dropsMaxCount[i] == 0)
            {
                i++;
                continue;
            }

            int count = UnityEngine.Random.Range(dropsMinCount[i], dropsMaxCount[i] + 1);
            if (count > 0)
            {
                GameObject dropInstance;
                Item item = drop.GetComponent<Item>();
                // Item drops become area items owned by the recipient and are listed in the
                // message; other prefabs spawn at the creature's position under its parent and are
                // not reported.
                if (item)
                {
                    AreaItem areaItem = item.ToAreaItem(count, transform);
                    dropInstance = areaItem.gameObject;
                    areaItem.Networkowner = to;

                    droppedItems.Add(item.name);
                    droppedItemsQties.Add(count);
                }
                else
                {
                    dropInstance = Instantiate(drop, transform.position, Quaternion.identity);
                    dropInstance.transform.parent = transform.parent;
                }

                NetworkServer.Spawn(dropInstance);
                if (item)
                    mapItems.Add(dropInstance.GetComponent<NetworkIdentity>().netId);
            }
            i++;
        }

        // A message goes out only when at least one item dropped: to every player when there is no
        // owner, otherwise only to the owner's client.
        if (droppedItemsQties.Count > 0)
        {
            msg.mapItems = mapItems.ToArray();
            msg.items = droppedItems.ToArray();
            msg.qties = droppedItemsQties.ToArray();

            if (to == NetworkInstanceId.Invalid)
            {
                msg.owner = NetworkInstanceId.Invalid;
                Debug.Log("send to all (owner invalid)");
                NetworkHandler.instance.SendToPlayers(null, (short)MessageService.OnDropItems, msg);
            }
            else
            {
                GameObject player = NetworkServer.FindLocalObject(to);
                msg.owner = to;
                NetworkServer.SendToClientOfPlayer(player, (short)MessageService.OnDropItems, msg);
            }
        }
    }

    void DropItems(Entity owner)
    {
        if (drops != null)
        {
            //loot to player
            Player player = owner ? owner.GetComponent<Player>() : null;

            if (!player)
            {
                DropItemsTo(NetworkInstanceId.Invalid);
                return;
            }

            // Each group member gets a separate DropItemsTo call, so loot is rolled and spawned
            // once per member rather than shared.
            GameObject groupObject = NetworkServer.FindLocalObject(player.groupId);
            PlayerGroup group = groupObject ? groupObject.GetComponent<PlayerGroup>() : null;
            if (group)
            {
                foreach (PlayerGroup.PlayerGroupStruct playerGroupStruct in group.players)
                {
                    DropItemsTo(playerGroupStruct.player);
                }
            }
            else
            {
                DropItemsTo(owner.netId);
            }
        }
    }

    //Supprimer skills spawnés
    private void OnDestroy()
    {
        if (NetworkHandler.instance.isServer)
        {
            foreach (Skill skill in spawnedSkills)
            {
                if (skill)
                {
                    NetworkServer.Destroy(skill.gameObject);
                }
            }
        }
    }

    public override void Update()
    {
        base.Update();

        if (isDead)
        {
            // A client targeting a dead creature moves on to another target.
            if (Player.current && this.isClient &&
                Player.current.target && Player.current.target.gameObject == this.gameObject)
            {
                Player.current.SwitchTarget();
            }

            if (this.isServer && deathTimer > timeBeforeDestroyed)
            {
                NetworkServer.Destroy(this.gameObject);
            }
        }
        else
        {
            if (this.isServer)
            {
                stepTimeout += Time.deltaTime;
                //random move
                if (stepTimeout > nextStepTimeout)
                {
                    // The int Range excludes 10, so rand is 1 to 9. A rand of 5 means stand still
                    // facing 2, 4, 6 or 8; any other value moves with orientation rand.
                    int rand = UnityEngine.Random.Range(1, 10);
                     
                    MotionMessage motionMsg = new MotionMessage
                    {
                        entity = this.netId,
                        move = (rand != 5),
                        orientation = (rand != 5 ? rand : UnityEngine.Random.Range(1, 5) * 2),
                    };
                    motion.ServerDoMotion(motionMsg);

                    stepTimeout = 0;
                    // The next step comes after 2 to 8 whole seconds.
                    nextStepTimeout = UnityEngine.Random.Range(2, 9);
                }
            }
        }
    }
}
