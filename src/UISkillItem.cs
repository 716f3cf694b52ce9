/*
 * Shows one learned skill in the skill panel and lets a draggable skill be dragged as a floating
 * copy of its icon. The copy is made on begin drag, follows the pointer and is destroyed on end
 * drag. It ignores raycasts, so the drop reaches the UISkillBar under the pointer. Update
 * refreshes the icon, name, level and XP bar every frame.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;


[System.Serializable]
public class UISkillItem : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public Skill skill;
    public Image skillIcon;
    public Text skillName;
    public Text skillLevel;
    public RectTransform skillXP;
    private RectTransform rect;
    private RectTransform uiRect;
    private Image clone;

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (!skill.draggable)
        {
            return;
        }
        GameObject go = new GameObject();
        go.transform.SetParent(UIGame.instance.transform, false);
        clone = go.AddComponent<Image>();
        clone.sprite = skill.icon;
        clone.raycastTarget = false;
        clone.preserveAspect = true;
        clone.SetNativeSize();
        uiRect = UIGame.instance.GetComponent<RectTransform>();
        rect = clone.GetComponent<RectTransform>();
    }


    public void OnDrag(PointerEventData eventData)
    {
        if (!skill.draggable)
        {
            return;
        }
        Vector3 pos = Vector3.zero;
        bool res = RectTransformUtility.ScreenPointToWorldPointInRectangle(uiRect, eventData.position, eventData.pressEventCamera, out pos);

        if (res)
        {
            rect.position = pos;
        }
    }


    public void OnEndDrag(PointerEventData eventData)
    {
        if (!skill.draggable)
        {
            return;
        }
        Destroy(clone.gameObject);
    }


    /// <summary>
    /// This method is used to apply current skill wich is clicked and "send" it to the UISkill class
    /// </summary>
    public void OnClick()
    {
        //Selecting a skill
        UISkill.instance.SetCurrentSkill(skill);
    }


    private void Update()
    {
        skillIcon.sprite = skill.icon;
        skillName.text = skill.title;
        skillLevel.text = "Niveau actuel : " + skill.level;
        // The XP bar is 222 units wide at xp 100; xp 50 gives 111.
        skillXP.sizeDelta = new Vector2(222f * skill.xp / 100f, skillXP.sizeDelta.y);

    }
}
