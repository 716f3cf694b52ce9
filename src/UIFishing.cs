/*
 * Runs the fishing panel, where the player drags inventory items onto a rod slot and a lure slot.
 * OnDrop accepts only items listed in acceptedRods or acceptedLures, shows each one as a child
 * icon named "item" and records its title. Load must run first, because it stores the
 * FishingAction that StartFishing later hands the two titles to. StartFishing rechecks the
 * inventory and removes the icons of items no longer held, so fishing starts only while both slots
 * still show an icon. A static handler separately routes the fish-appeared network message to the
 * matching FishingAction.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

public class UIFishing : MonoBehaviour, IDropHandler
{
    // Référence à l'instance du script (pour y accéder facilement).
    public static UIFishing instance;

    // Position de la canne dans le UI
    [Tooltip("Slot de la canne à pèche")]
    public RectTransform slotRod;
    // Position de l'appât dans le UI
    [Tooltip("Slot de l'appât")]
    public RectTransform slotLure;

    public Item[] acceptedRods;
    public Item[] acceptedLures;

    private FishingAction fishingAction;
    private string currentRod;
    private string currentLure;

    /// <summary>
    /// Assigns the shared instance when the object is constructed, so the panel created last is the
    /// one reached through instance.
    /// </summary>
    private UIFishing()
    {
        // Initialisation de l'instance.
        instance = this;
    }

    // Start est appelé avant la première frame.
    private void Start()
    {
    }

    // Fonction appelée du côté client quand le poisson apparaît
    public static void OnClientFishAppeared(NetworkMessage netMsg)
    {
        // Finds the action by the id carried in the message. A missing action, or one without a
        // FishingAction component, only logs a warning and the message is dropped.
        var infos = netMsg.ReadMessage<FishingAction.FishingActionMessage>();
        var networkAction = ActionManager.instance.GetNetworkAction(infos.actionId);
        if (networkAction)
        {
            FishingAction fishingAction = networkAction.GetComponent<FishingAction>();
            if (fishingAction)
            {
                fishingAction.OnFishAppeared(infos);
            }
            else
            {
                Debug.LogWarning("impossible to find fishing action");
            }
        }
        else
        {
            Debug.LogWarning("impossible to find networkaction");
        }
    }

    // Permet d'afficher l'UI de pêche
    public void Load(FishingAction action)
    {
        fishingAction = action;
        UIGame.instance.contextMenu.gameObject.SetActive(false);
        gameObject.SetActive(true);
        // Moving the panel to the end of its parent's children draws it above its siblings.
        transform.SetAsLastSibling();
    }

    public void Close()
    {
        gameObject.SetActive(false);
    }

    public void StartFishing()
    {
        // Si l'on ne possède toujours pas d'item de pêche on supprime le visuel pour respecter l'affichage et être cohérent avec la logique du jeu
        if (!UIInventory.instance.HasItem(currentRod, 1) && slotRod.Find("item"))
        {
            // DestroyImmediate removes the icon at once, unlike Destroy, which waits for the end
            // of the frame. The Find check below therefore already sees the slot as empty.
            DestroyImmediate(slotRod.Find("item").gameObject);
        }
        // On fait de même pour l'appât.
        if (!UIInventory.instance.HasItem(currentLure, 1) && slotLure.Find("item"))
        {
            DestroyImmediate(slotLure.Find("item").gameObject);
        }

        // Both slots must show an icon, otherwise the call does nothing and gives no feedback.
        if (slotRod.Find("item") && slotLure.Find("item"))
        {
            fishingAction.StartFishing(currentRod, currentLure);
        }

    }

    public void OnDrop(PointerEventData eventData)
    {
        UIInventoryItem slotItem = eventData.pointerDrag.GetComponent<UIInventoryItem>();
        if (!slotItem)
            return;

        // The rod slot is tested first. A drop outside both slots, or of an object without
        // UIInventoryItem, is ignored.
        if (RectTransformUtility.RectangleContainsScreenPoint(slotRod, eventData.position))
        {
            bool isRod = false;

            // Only an item found in acceptedRods with == is placed, so an empty array rejects
            // every rod.
            foreach (Item rod in acceptedRods)
            {
                if (rod == slotItem.item)
                {
                    isRod = true;
                    break;
                }
            }

            if (!isRod)
                return;

            Transform old = slotRod.Find("item");
            if (old)
                Destroy(old.gameObject);


            GameObject item = new GameObject("item");
            RectTransform rt = item.AddComponent<RectTransform>();
            rt.SetParent(slotRod, false);
            // The icon is centred in the slot and sized to the sprite's native size while keeping
            // its aspect ratio.
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            Image i = item.AddComponent<Image>();
            i.sprite = slotItem.item.icon;
            i.preserveAspect = true;
            i.SetNativeSize();

            // StartFishing checks this title, not the Item itself, against the inventory and
            // passes it on.
            currentRod = slotItem.item.title;

        }

        else if (RectTransformUtility.RectangleContainsScreenPoint(slotLure, eventData.position))
        {
            bool isLure = false;

            foreach (Item lure in acceptedLures)
            {
                if (lure == slotItem.item)
                {
                    isLure = true;
                    break;
                }
            }

            if (!isLure)
                return;

            Transform old = slotLure.Find("item");

            if (old)
            {
                Destroy(old.gameObject);
            }

            GameObject item = new GameObject("item");
            RectTransform rt = item.AddComponent<RectTransform>();
            rt.SetParent(slotLure, false);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            Image i = item.AddComponent<Image>();
            i.sprite = slotItem.item.icon;
            i.preserveAspect = true;
            i.SetNativeSize();

            // Dropping a new lure overwrites the previous title, as with currentRod.
            currentLure = slotItem.item.title;

        }
    }
}
