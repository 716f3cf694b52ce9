using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// A row of the building's inventory panel (UIBuilding): an item of the building's stock, its quantity and its
/// sale price in Cornes. Left click: choose it to set its price; right click: take it back.
/// </summary>
public class UIBuildingItem : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler {
    public Item item;
    public int quantity;
    public int price;

    [Tooltip("Icône de l'objet")]
    public Image icon;
    [Tooltip("Quantité")]
    public Text quantityText;
    [Tooltip("Prix de vente")]
    public Text priceText;

    /// <summary>
    /// Shows the item, its quantity and its price.
    /// </summary>
    public void Refresh() {
        name = item.title;
        if (icon) icon.sprite = item.icon;
        if (quantityText) quantityText.text = quantity.ToString();
        if (priceText) priceText.text = FormatPrice(price);
    }

    public void OnPointerClick(PointerEventData eventData) {
        if (eventData.button == PointerEventData.InputButton.Right) {
            UIBuilding.instance.Take(this);
        } else if (eventData.button == PointerEventData.InputButton.Left) {
            UIBuilding.instance.Select(this);
        }
    }

    public void OnPointerEnter(PointerEventData eventData) {
        Vector2 pos = new Vector2(eventData.position.x - Screen.width / 2f, eventData.position.y - Screen.height / 2f);
        UIItem.instance.SetItem(this, pos);
    }

    public void OnPointerExit(PointerEventData eventData) {
        UIItem.instance.UnsetItem();
    }

    /// <summary>
    /// A raw price as Cranes, Lumines and Cornes, e.g. "1 Lumines 50 Cornes".
    /// </summary>
    private static string FormatPrice(int rawPrice) {
        int[] money = Item.GetPrice(rawPrice);
        string text = "";
        if (money[(int)Item.Money.CRANES] > 0) text += money[(int)Item.Money.CRANES] + " Cranes ";
        if (money[(int)Item.Money.LUMINES] > 0) text += money[(int)Item.Money.LUMINES] + " Lumines ";
        if (money[(int)Item.Money.CORNES] > 0 || text == "") text += money[(int)Item.Money.CORNES] + " Cornes";
        return text.Trim();
    }
}
