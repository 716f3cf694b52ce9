using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;


[System.Serializable]
public class UISkillBarItem : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler
{
    /// <summary>
    /// The skill "variant" of this slot
    /// </summary>
    public Skill skill;
    /// <summary>
    /// This is the image of our item that will be displayed on skillbar if the player is dragging an item
    /// </summary>
    private Image clone;
    private RectTransform uiRect;
    private RectTransform rect;



    public void OnBeginDrag(PointerEventData eventData)
    {
        if (!skill)
        {
            return;
        }
        // The drag image is parented to the UIGame root. raycastTarget is off so the drop reaches
        // the slot underneath.
        GameObject go = new GameObject();
        go.transform.SetParent(UIGame.instance.transform, false);
        clone = go.AddComponent<Image>();
        clone.sprite = skill.icon;
        clone.raycastTarget = false;
        clone.preserveAspect = true;
        clone.SetNativeSize();
        rect = clone.GetComponent<RectTransform>();
        uiRect = UIGame.instance.GetComponent<RectTransform>();
    }


    void Update()
    {
        if (skill && skill.draggable)
        {
            // Relies on the "Cooldown" child that UISkillBar.AddSkill creates for every filled
            // slot.
            transform.Find("Cooldown").GetComponent<Image>().fillAmount = skill.GetCooldownPercentValue();
        }
    }


    /// <summary>
    /// This mthod is used to move the image of our skill that we are dragging
    /// </summary>
    /// <param name="eventData"></param>
    public void OnDrag(PointerEventData eventData)
    {
        if (!skill)
        {
            return;
        }
        Vector3 pos = Vector3.zero;
        bool res = RectTransformUtility.ScreenPointToWorldPointInRectangle(uiRect, eventData.position, eventData.pressEventCamera, out pos);

        // If the conversion fails, the image stays where it was last placed.
        if (res)
        {
            rect.position = pos;
        }
    }


    public void OnEndDrag(PointerEventData eventData)
    {
        // A drag that began on an empty slot created no image. A destroyed image also tests false
        // here.
        if (!clone)
        {
            return;
        }
        Destroy(clone.gameObject);
    }


    public void OnPointerClick(PointerEventData eventData)
    {
        if (!skill)
        {
            return;
        }
        skill.Use(Player.current.GetComponent<Targetable>(), Player.current.target);
    }
}
