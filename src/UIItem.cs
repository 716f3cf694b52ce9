/*
 * Shows a single tooltip bubble describing an item near the pointer, and hides it after a short
 * delay. Each SetItem overload routes to the string version. That version cancels any pending
 * hide, fills the texts, and clamps the bubble inside the UIGame rectangle. UnsetItem starts a 0.1
 * second wait, and the bubble is hidden only if the pointer has not entered it in the meantime, so
 * moving from an icon onto the bubble keeps it open.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class UIItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
	public static UIItem instance;

	public Text nameSlot;
	public Image imageSlot;
	public Text descriptionSlot;
	public Text weightSlot;

	/// <summary>
	/// Records itself as the shared instance when constructed.
	/// </summary>
	private UIItem() {
		instance = this;
	}

	public void UnsetItem() {
		if(gameObject.activeSelf)
			StartCoroutine(CloseBubble());
	}
	private bool inBubble = false;
	private IEnumerator CloseBubble() {
		yield return new WaitForSeconds(0.1f);
		if(!inBubble) {
			gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Uses the entry's GameObject name as the title shown in the bubble.
	/// </summary>
	public void SetItem(UITradeItem item, Vector3 position) {
		SetItem(item.name, item.item, position);
	}
    public void SetItem(UIBuildingItem item, Vector3 position) {
        SetItem(item.name, item.item, position);
    }
    public void SetItem(UIInventoryItem item, Vector3 position) {
		SetItem(item.name, item.item, position);
	}
	public void RefreshItem(string name, Item item) {
		nameSlot.text = name;
		imageSlot.sprite = item.icon;
		string effects = "";
		// Appends each attached effect's description with no separator between them; the combined
		// block follows a blank line only when it is not empty.
		foreach(EntityEffect effect in item.GetComponents<EntityEffect>()) {
			effects += effect.ToDescription();
		}
		descriptionSlot.text = item.ToDescription() + (string.IsNullOrEmpty(effects) ? "" : "\n\n" + effects);
        weightSlot.text = "Poids : " + item.weight + "kg";
	}
	public void SetItem(string name, Item item, Vector3 position) {
		// Stops a pending CloseBubble, so a hide started for the previous item cannot close the
		// bubble just shown.
		StopAllCoroutines();

		gameObject.SetActive(true);

		transform.SetAsLastSibling();
		RefreshItem(name, item);

		RectTransform rt = GetComponent<RectTransform>();
		rt.anchoredPosition = position + new Vector3(32, -32, 0);
		RectTransform parent = UIGame.instance.GetComponent<RectTransform>();
		// Right and bottom limits for the anchored position. For example, a 1920x1080 parent and a
		// 300x200 bubble give x at most 660 and y at least -340. Only the right and bottom edges
		// are clamped.
		Vector2 parentPos = new Vector2(parent.sizeDelta.x / 2 - rt.sizeDelta.x, -parent.sizeDelta.y / 2 + rt.sizeDelta.y);
		if(rt.anchoredPosition.x > parentPos.x) {
			rt.anchoredPosition = new Vector2(parentPos.x, rt.anchoredPosition.y);
		}
		if(rt.anchoredPosition.y < parentPos.y) {
			rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, parentPos.y);
		}
	}
	#region Pointer control
	public void OnPointerEnter(PointerEventData eventData) {
		inBubble = true;
	}
	public void OnPointerExit(PointerEventData eventData) {
		// Leaving the bubble starts the same delayed hide.
		inBubble = false;
		UnsetItem();
	}
	#endregion
}
