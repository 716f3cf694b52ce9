/*
 * Shows one traded item's icon and amount on a tile that has children named "Image" and
 * "Quantity".
 */
using UnityEngine;
using UnityEngine.UI;


public class UIPlayerTradeItem : MonoBehaviour {
    public Item item;
    public int qty;

    /// <summary>
    /// item and qty must be set before Init; the text is not refreshed if they change later.
    /// </summary>
    public void Init() {
        transform.Find("Image").GetComponent<Image>().sprite = item.icon;
        transform.Find("Quantity").GetComponent<Text>().text = qty.ToString();
    }
}
