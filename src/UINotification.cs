/*
 * Creates notification entries from a prefab under this object, for money, items, skills and plain
 * text. Every helper ends in AddNotification, which instantiates the prefab and, if it has a
 * UINotificationItem, sets its text and icon. It returns that component or null. The money names
 * Cranes, Lumines and Cornes map to icons under Icons in Resources, and other item names load
 * Items assets by name.
 */
using UnityEngine;
using UnityEngine.UI;

public class UINotification : MonoBehaviour {

    public GameObject notificationPrefab;
    public static UINotification instance;

    private UINotification() {
        instance = this;
    }

    void Start() {
        // Moving this object last among its siblings draws notifications above the rest of the
        // interface at start.
        transform.SetAsLastSibling();
    }

    public UINotificationItem AddMoney(string name, int qty, bool isPositive = true) {
        UINotificationItem msg = null;
        string signe = isPositive ? "+" : "-";
        // Names other than these three currencies create nothing and return null.
        if(name.Equals("Cranes")) {
            Sprite icon = Resources.Load<Sprite>("Icons/cranes");
            msg = AddNotification(signe + qty.ToString(), icon);
        }
        else if(name.Equals("Lumines")) {
            Sprite icon = Resources.Load<Sprite>("Icons/lumines");
            msg = AddNotification(signe + qty.ToString(), icon);
        }
        else if(name.Equals("Cornes")) {
            Sprite icon = Resources.Load<Sprite>("Icons/cornes");
            msg = AddNotification(signe + qty.ToString(), icon);
        }
        return msg;
    }
    public UINotificationItem AddMoney(int[] price, bool isPositive = true) {
        // Checks index 2 first, then 1, then 0, and shows only the first positive amount. For
        // example, {50, 3, 0} shows only +3 with the Lumines icon. A price with no positive entry
        // returns null.
        if (price[2] > 0) return AddMoney("Cranes", price[2], isPositive);
        else if (price[1] > 0) return AddMoney("Lumines", price[1], isPositive);
        else if (price[0] > 0) return AddMoney("Cornes", price[0], isPositive);
        return null;
    }

    public UINotificationItem AddNotification(string text, Sprite icon = null) {
        GameObject notif = Instantiate(notificationPrefab, Vector3.zero, Quaternion.identity);
        // Passing false keeps the prefab's local layout under this parent rather than its world
        // position.
        notif.transform.SetParent(transform, false);
        UINotificationItem noti = notif.GetComponent<UINotificationItem>();
        // A prefab without UINotificationItem still spawns, but nothing is set and null is
        // returned.
        if (noti) {
            noti.SetText(text);
            noti.SetIcon(icon);
        }
        return noti;
    }

    public UINotificationItem AddItem(Item item, int qty, bool isPositive = true) {
        // Item lines put a space after the sign and add a count: a title of Bread with qty 2 gives
        // + Bread (x2), while money shows just +2.
        return AddNotification((isPositive ? "+ " : "- ") + item.title + " (x" + qty + ")", item.icon);
    }
    public UINotificationItem AddItem(string item, int qty, bool isPositive = true) {
        UINotificationItem noti = null;
        if(item.Equals("Cornes") || item.Equals("Lumines") || item.Equals("Cranes")) {
            noti = AddMoney(item, qty, isPositive);
        } else {
            // Loads Items/<name>; the asset must exist, because its title and icon are read
            // without a check.
            Item i = Resources.Load<Item>("Items/" + item);
            noti = AddNotification((isPositive ? "+ " : "- ") + i.title + " (x" + qty + ")", i.icon);
        }
        return noti;
    }
    public UINotificationItem AddText(string text) {
        return AddNotification(text, null);
    }
    public UINotificationItem AddSkill(string skill) {
        // Loads the prefab at Skills/<name> and passes on its Skill component.
        GameObject objSkill = (GameObject)Resources.Load("Skills/" + skill);
        return AddSkill(objSkill.GetComponent<Skill>());
    }
    public UINotificationItem AddSkill(Skill skill) {
        UINotificationItem noti = AddNotification(skill.title, skill.icon);
        if (noti) {
            // Skill icons are shown at half size.
            noti.icon.transform.localScale = new Vector3(0.5f, 0.5f, 1);
        }
        return noti;
    }

    // Update is called once per frame
    void Update() {

    }
}
