/*
 * Draws one inventory entry as an icon that can be dragged and hovered, shows its quantity, and
 * asks the server to remove items. Update copies quantity into the label every frame. A right
 * click calls the item's Use. Hovering shows and hides the shared UIItem tooltip. Dragging moves a
 * temporary icon under UIGame and records this entry in the static currentDrag. Remove only sends
 * a message with id 2001 and leaves quantity unchanged.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;
using UnityEngine.Networking;

public class UIInventoryItem : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler {
    public bool isEquiped = false;
    public Item item;
    public int quantity = 1;
    public string obtainedAt = "";

    /// <summary>
    /// Serializable so that a list of these string pairs can be edited and saved as part of the
    /// component.
    /// </summary>
    [Serializable]
    public struct KeyValueEntry {
        public string key;
        public string value;
    }

    public List<KeyValueEntry> variables = new List<KeyValueEntry>();

    public Text txtQuantity;
    private Image clone;
    private RectTransform uiRect;
    private RectTransform rect;

    public void Start() {
        // Requires a child named Text that holds a Text component; without one, the chained
        // GetComponent call has nothing to act on.
        txtQuantity = transform.Find("Text").GetComponent<Text>();
    }
    public virtual void Update() {
        if(txtQuantity) {
            txtQuantity.text = quantity.ToString();
        }
    }

    public void OnPointerClick(PointerEventData eventData) {
        if (eventData.button == PointerEventData.InputButton.Right) {
            item.Use(this);
        }
    }

    public void OnBeginDrag(PointerEventData eventData) {
        // The drag visual is a new, separate object parented to the UIGame canvas, so it can move
        // over other panels. With raycastTarget off, it does not block the pointer from reaching
        // whatever lies under it.
        GameObject g = new GameObject();
        g.transform.SetParent(UIGame.instance.transform, false);
        clone = g.AddComponent<Image>();
        clone.sprite = item.icon;
        clone.raycastTarget = false;
        clone.preserveAspect = true;
        clone.SetNativeSize();
        rect = clone.GetComponent<RectTransform>();
        uiRect = UIGame.instance.GetComponent<RectTransform>();
        // Stays set after the drag ends, because OnEndDrag only destroys the clone.
        UIInventoryItem.currentDrag = this;
    }

    public static UIInventoryItem currentDrag;

    public void OnDrag(PointerEventData eventData) {
        Vector3 pos = Vector3.zero;
        // Projects the pointer's screen position onto the UIGame rectangle using the camera that
        // was active when the press began; if the projection fails, the clone stays where it was.
        if(RectTransformUtility.ScreenPointToWorldPointInRectangle(uiRect, eventData.position, eventData.pressEventCamera, out pos)) {
            rect.position = pos;
        }
    }

    public void OnEndDrag(PointerEventData eventData) {
        Destroy(clone.gameObject);
    }

    public void OnPointerEnter(PointerEventData eventData) {
        // Moves the origin from the bottom-left corner to the screen centre. For example, a
        // pointer at (1000, 300) on a 1920x1080 screen gives (40, -240), which UIItem then uses as
        // an anchored position.
        Vector2 pos = new Vector2(eventData.position.x - Screen.width / 2f, eventData.position.y - Screen.height / 2f);
        UIItem.instance.SetItem(this, pos);
    }
    public void OnPointerExit(PointerEventData eventData) {
        UIItem.instance.UnsetItem();
    }
    
    /// <summary>
    /// Sends one item name with qty under message id 2001; the local quantity is left as it is.
    /// </summary>
    public void Remove(int qty = 1) {
        RemoveItemsFromPlayerMessage toPlayer = new RemoveItemsFromPlayerMessage {
            items = new string[] { item.name },
            qties = new int[] { qty }
        };
        NetworkHandler.instance.client.Send(2001, toPlayer);
    }
    public void RemoveAll() {
        // Passes the entire current quantity as the amount to remove.
        Remove(quantity);
    }
}
