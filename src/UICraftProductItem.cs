/*
 * One recipe entry in the crafting list, showing the product's icon and title and its tooltip on
 * hover.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UICraftProductItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Image image = null;
    private Item item = null;

    public void Init(Item item)
    {
        this.item = item;

        this.image.sprite = this.item.icon;
        this.image.preserveAspect = true;
        transform.Find("Text").GetComponent<Text>().text = item.title;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // Converts the pointer to coordinates centered on the screen: on 1920×1080, a pointer at
        // (960, 540) gives (0, 0).
        Vector2 localPos = new Vector2(eventData.position.x - Screen.width / 2f, eventData.position.y - Screen.height / 2f);
        UIItem.instance.SetItem(item.title, item, localPos);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        UIItem.instance.UnsetItem();
    }
}
