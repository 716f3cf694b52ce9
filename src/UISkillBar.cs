using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Networking;

/// <summary>
/// The index goes out as a packed uint. -1 is sent as 4294967295, and casting back to int restores
/// -1.
/// </summary>
public class SkillIndexMessage : MessageBase
{
    public NetworkInstanceId owner;
    public string skill;
    public int index;

    public override void Serialize(NetworkWriter writer)
    {
        writer.Write(owner);
        writer.Write(skill);
        writer.WritePackedUInt32((uint)index);
    }

    public override void Deserialize(NetworkReader reader)
    {
        owner = reader.ReadNetworkId();
        skill = reader.ReadString();
        index = (int)reader.ReadPackedUInt32();
    }
}

/// <summary>
/// This skill bar manage the view of our skills bar which are on top of our HUD
/// </summary>
public class UISkillBar : MonoBehaviour, IDropHandler
{
    /// <summary>
    /// Static variable of our skill manager The goal is to access the skill manager from anywere
    /// </summary>
    public static UISkillBar instance;
    /// <summary>
    /// 12 cases ( gameobject ) //Prefab
    /// </summary>
    public GameObject[] skillSlots = new GameObject[12];

    public GameObject cooldownPrefab;

    /// <summary>
    /// Constructeur de UISkillBar
    /// </summary>
    public UISkillBar()
    {
        instance = this;
    }

    // Use this for initialization
    void Start()
    {

    }


    /// <summary>
    /// Two drag sources are handled: an entry from the skill list (UISkillItem) and a slot of this
    /// bar (UISkillBarItem).
    /// </summary>
    public void OnDrop(PointerEventData data)
    {
        if (data.pointerDrag != null)
        {
            UISkillItem src = data.pointerDrag.GetComponent<UISkillItem>();
            if (src)
            {
                if (!src.skill.draggable)
                {
                    return;
                }
                // The target slot comes from the mouse position. -1 means the drop was outside
                // every slot.
                int index = GetIndexFromMouse();
                if (index != -1)
                {
                    int from = GetIndexFromSkill(src.skill);
                    Skill slotSkill = GetSkillFromIndex(index);



                    // A list skill dropped on a slot holding another skill: the dragged skill's
                    // old slot is cleared if it had one. The displaced skill then leaves the bar,
                    // and the server is told its index is -1.
                    if (slotSkill && slotSkill != src.skill)
                    {
                        Skill save = src.skill;
                        if (from != -1)
                        {
                            RemoveSkill(from);
                        }
                        AddSkill(save, index, true);
                        // The displaced skill leaves the bar: the server forgets its index
                        NetworkHandler.instance.client.Send(4001, new SkillIndexMessage { skill = slotSkill.title, index = -1, owner = Player.current.netId });

                    }
                    else
                    {
                        // RemoveSkill ignores -1, the case where the skill was not on the bar yet.
                        RemoveSkill(from);
                        AddSkill(src.skill, index, true);
                    }
                }
            }
            else
            {
                UISkillBarItem srcItm = data.pointerDrag.GetComponent<UISkillBarItem>();
                if (srcItm)
                {
                    if (!srcItm.skill || !srcItm.skill.draggable)
                    {
                        return;
                    }
                    int index = GetIndexFromMouse();
                    if (index != -1)
                    {
                        int from = GetIndexFromSkill(srcItm.skill);
                        Skill slotSkill = GetSkillFromIndex(index);

                        if (slotSkill && slotSkill != srcItm.skill) //We dragged into another skill bar occupied slot
                        {
                            // Kept first because AddSkill into from overwrites srcItm.skill, and
                            // srcItm is that slot's own item. Together the two calls swap the
                            // skills.
                            Skill save = srcItm.skill;
                            AddSkill(slotSkill, from, true);
                            AddSkill(save, index, true);
                        }
                        else
                        {
                            // Read before RemoveSkill(from) nulls srcItm.skill. Dropping on its
                            // own slot removes the skill and puts it back in the same place.
                            Skill save = srcItm.skill;
                            RemoveSkill(from);
                            AddSkill(save, index, true);
                        }
                    }
                }
            }
        }
    }


    public Skill GetSkillFromIndex(int index)
    {
        // No bounds check, so callers must pass 0 to Length-1.
        return skillSlots[index].GetComponent<UISkillBarItem>().skill;
    }


    public int GetIndexFromSkill(Skill skill)
    {
        int count = 0;
        //for in each slot
        foreach (GameObject slot in skillSlots)
        {
            if (slot.GetComponent<UISkillBarItem>().skill == skill)
            {
                return count;
            }
            count++;
        }
        return -1;
    }


    public int GetIndexFromPosition(Vector3 pos)
    {
        // A null camera converts world to screen coordinates as for an overlay canvas.
        pos = RectTransformUtility.WorldToScreenPoint(null, pos);
        int count = 0;
        foreach (GameObject slot in skillSlots)
        {
            if (RectTransformUtility.RectangleContainsScreenPoint(slot.GetComponent<RectTransform>(), pos))
            {
                return count;
            }
            count++;
        }
        return -1;
    }


    public int GetIndexFromMouse()
    {
        Vector3 pos = Input.mousePosition;
        int count = 0;
        foreach (GameObject slot in skillSlots)
        {
            if (RectTransformUtility.RectangleContainsScreenPoint(slot.GetComponent<RectTransform>(), pos))
            {
                return count;
            }
            count++;
        }
        return -1;
    }


    public UISkillBarItem GetSkillItem(string name)
    {
        foreach (GameObject slot in skillSlots)
        {
            // GetComponentInChildren also checks the slot object itself.
            UISkillBarItem itm = slot.GetComponentInChildren<UISkillBarItem>();
            if (itm.skill && itm.skill.title == name)
            {
                return itm;
            }
        }
        return null;
    }

    public bool AddSkill(Skill skill, int index, bool saveIndex = true)
    {
        return AddSkill(skill, skillSlots[index], saveIndex);
    }


    public bool AddSkill(Skill skill, GameObject slot, bool saveIndex = true)
    {
        // Only this slot is cleared. A copy of the skill in another slot stays, so callers remove
        // the old slot themselves.
        RemoveSkill(slot);

        //Create a new gameobject with title of skill ( that will "display" the skill into the skill bar slot )
        GameObject icon = new GameObject(skill.title);
        Image image = icon.AddComponent<Image>();
        image.sprite = skill.icon;
        image.raycastTarget = false;
        image.preserveAspect = true;
        RectTransform rect = image.GetComponent<RectTransform>();
        //Set the icon on top of the skill bar slot
        icon.transform.SetParent(slot.transform, false);
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        // A 45×45 icon centred in the slot.
        rect.sizeDelta = new Vector2(45, 45);

        //Set the skill of the skill bar slot.
        slot.GetComponent<UISkillBarItem>().skill = skill;

        //Create a new gameobject that is a cooldown black image from top to bottom
        GameObject cooldown = Instantiate(cooldownPrefab, Vector3.zero, Quaternion.identity) as GameObject;
        // UISkillBarItem.Update finds this child by the name "Cooldown".
        cooldown.name = "Cooldown";
        cooldown.transform.SetParent(slot.transform, false);


        // Pass false when placing from stored data, so the server is not sent an index it already
        // holds.
        if (saveIndex)
        {
            // Skill Message
            SkillIndexMessage msg = new SkillIndexMessage
            {
                skill = skill.title,
                index = System.Array.IndexOf(skillSlots, slot),
                owner = Player.current.netId
            };
            //Send msg to the server (Saving is here)
            NetworkHandler.instance.client.Send(4001, msg);
        }

        return true;
    }

    /// <summary>
    /// Remove a skill with its index
    /// </summary>
    /// <param name="index"></param>
    public void RemoveSkill(int index)
    {
        if (index < 0)
        {
            return;
        }
        GameObject slot = skillSlots[index];
        RemoveSkill(slot);
    }


    public void RemoveSkill(Skill skill)
    {
        foreach (GameObject slot in skillSlots)
        {
            if (slot.GetComponent<UISkillBarItem>().skill == skill)
            {
                RemoveSkill(slot);
            }
        }
    }

    /// <summary>
    /// Remove a skill with the game object
    /// </summary>
    /// <param name="slot">the slot the skill bar</param>
    public void RemoveSkill(GameObject slot)
    {
        
        //Remove skill
        slot.GetComponent<UISkillBarItem>().skill = null;
        //Remove icon and cooldown
        foreach (Transform child in slot.GetComponentsInChildren<Transform>())
        {
            // GetComponentsInChildren includes the slot itself, which must survive.
            if (slot.transform != child)
            {
                // Immediate destruction matters here. AddSkill adds a new icon and "Cooldown" in
                // the same frame, and a deferred Destroy would leave the old ones for
                // transform.Find to hit.
                DestroyImmediate(child.gameObject);
            }
        }
    }


    // Update is called once per frame
    void Update()
    {
        //Check wether or not a contextual menu is anchored
        if (UIGame.instance.contextMenu.isActiveAndEnabled)
        {
            return;
        }

        //Check whether or not player is selecting a skillbaritem (ex. to move a skill => local)
        if (EventSystem.current.currentSelectedGameObject && EventSystem.current.currentSelectedGameObject.GetComponent<UISkillBarItem>() != null)
        {
            return;
        }

        //Check wether or not player pressed a key to use a skill
        int count = 0;
        foreach (GameObject slot in skillSlots)
        {
            Skill skill = slot.GetComponent<UISkillBarItem>().skill;
            // The axes "Slot 1" to "Slot 12" must be defined. A held key calls UseSkill on every
            // frame.
            if (skill && Input.GetAxisRaw("Slot " + (count + 1)) != 0)
            {
                UseSkill(skill); // test if button pressed or not
            }
            count++;
        }
    }

    /// <summary>
    /// Returns -1 when all slots hold a skill.
    /// </summary>
    public int GetNextFreeIndex()
    {
        int count = 0;
        foreach (GameObject slot in skillSlots)
        {
            if (slot.GetComponent<UISkillBarItem>().skill == null)
            {
                return count;
            }
            count++;

        }
        return -1;
    }


    public void UseSlot(GameObject slot)
    {
        Skill skill = slot.GetComponent<UISkillBarItem>().skill;

        if (skill) //If we do have a skill, we can use it
        {
            UseSkill(skill);
        }
    }


    public void UseSkill(Skill skill)
    {
        //Calls the method "Use" of Skill.cs
        skill.Use(Player.current.GetComponent<Targetable>(), Player.current.target);
    }
}
