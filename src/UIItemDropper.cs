/*
 * Runs a small quantity picker panel for an inventory entry. SetDropper shows the panel at a
 * position, binds the OK button to the caller's action, and prefills the input with the entry's
 * quantity. The other methods read or adjust the input text.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class UIItemDropper : MonoBehaviour {
	public static UIItemDropper instance;

	private UIItemDropper() {
		instance = this;
	}

	[Tooltip("Interface de sélection")]
	public RectTransform dropper;

	public UIInventoryItem item;

	public void SetDropper(Vector2 screenPos, UIInventoryItem item, UnityAction action) {
		dropper.gameObject.SetActive(true);
		this.item = item;
		dropper.anchoredPosition = screenPos;
		

		Button btn = dropper.Find("OkBtn").GetComponent<Button>();
		// Clearing old listeners first stops an action bound by an earlier call from also running
		// on the next click.
		btn.onClick.RemoveAllListeners();
		btn.onClick.AddListener(action);
		dropper.Find("InputField").GetComponent<InputField>().text = item.quantity.ToString();

		// Moves the panel's parent to the end of its siblings so it is drawn on top.
		GetComponent<RectTransform>().parent.SetAsLastSibling();
	}
	public void UnsetDropper() {
		if(dropper)
			dropper.gameObject.SetActive(false);
	}


	public int GetDropperQuantity() {
		int qty;
		// Text that fails to parse leaves qty at 0, so the result is 0.
		int.TryParse(dropper.Find("InputField").GetComponent<InputField>().text, out qty);
		return qty;
	}

	public void SetMinusQuantity() {
		InputField iq = dropper.Find("InputField").GetComponent<InputField>();
		int qty;
		int.TryParse(iq.text, out qty);
		// Decrements but never below 0; text that fails to parse counts as 0.
		if(qty == 0) qty = 0;
		else qty--;
		iq.text = qty.ToString();
	}
	public void SetPlusQuantity() {
		InputField iq = dropper.Find("InputField").GetComponent<InputField>();
		int qty;
		int.TryParse(iq.text, out qty);
		// Increments up to the entry's quantity: with a quantity of 5, a value of 4 becomes 5 and
		// 5 stays 5.
		if(qty == item.quantity) qty = item.quantity;
		else qty++;
		iq.text = qty.ToString();
	}
	public void OnDropperQuantityChanged(string qtyStr) {
		InputField iq = dropper.Find("InputField").GetComponent<InputField>();
		int qty;
		// Reads the field rather than the qtyStr argument, then clamps into 0..quantity; for
		// example, 12 with a quantity of 5 becomes 5.
		int.TryParse(iq.text, out qty);
		if(qty > item.quantity) qty = item.quantity;
		else if(qty < 0) qty = 0;

		iq.text = qty.ToString();
	}
}
