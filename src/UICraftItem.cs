/*
 * One ingredient row in the crafting window: Init shows the owned versus needed quantity and the
 * icon, and hovering over the row shows the item's tooltip at the pointer.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UICraftItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private Item item = null;
    public Text quantity = null;

    public void Init(Item item, int neededQty)
    {
        this.item = item;

        // Get current inventory
        var inventoryItem = UIInventory.instance.GetUIInventoryItem(item, 0, false);
        int ownedQty = 0;
        if (inventoryItem)
        {
            ownedQty = inventoryItem.quantity;
        }

        // For example, owning 2 of 5 shows "2/5" in red; owning 5 or more leaves the color as it
        // was.
        quantity.text = ownedQty + "/" + neededQty;
        if (ownedQty < neededQty)
        {
            quantity.color = Color.red;
        }

        transform.Find("Icon").GetComponent<Image>().sprite = item.icon;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        Vector3 worldPosition = Vector3.zero;
        // The tooltip appears only when the pointer maps to a world point on the game UI's
        // rectangle.
        if (RectTransformUtility.ScreenPointToWorldPointInRectangle(UIGame.instance.GetComponent<RectTransform>(), eventData.position, eventData.pressEventCamera, out worldPosition))
        {
            UIItem.instance.SetItem(item.title, item, worldPosition);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        UIItem.instance.UnsetItem();
    }
}
