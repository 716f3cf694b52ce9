using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Large portrait of a character on the selection and creation screens: body by gender and skin
/// colour, hair style and colour, and the pictures of the equipped items on top. It also holds
/// the appearance values that the creation screen sends to the server.
/// </summary>
public class BigCharacter : MonoBehaviour {
    [Tooltip("Image du corps")]
    public Image skinImage;
    [Tooltip("Image de la coiffure")]
    public Image hairImage;
    [Tooltip("Corps masculin")]
    public Sprite maleSkin;
    [Tooltip("Corps féminin")]
    public Sprite femaleSkin;
    [Tooltip("Coiffures, chacune nommée comme la coiffure du personnage")]
    public Sprite[] hairSprites;

    public string characterName;
    /// <summary>"Male" or "Female"; also the name of the creation screen's panels.</summary>
    public string gender = "Male";
    public Color skinColor = Color.white;
    public Color hairColor = Color.white;
    /// <summary>Hair style name; empty for none.</summary>
    public string hair = "";

    /// <summary>Pictures of the equipped items, one per equipment slot.</summary>
    private readonly Dictionary<Item.EquipmentSlot, GameObject> wearables = new Dictionary<Item.EquipmentSlot, GameObject>();

    /// <summary>
    /// Sets the gender ("Male" or "Female") and shows the matching body.
    /// </summary>
    public void SetGender(string g) {
        gender = g;
        skinImage.sprite = g == "Female" ? femaleSkin : maleSkin;
    }

    public void SetSkinColor(Color c) {
        skinColor = c;
        skinImage.color = c;
    }

    public void SetHairColor(Color c) {
        hairColor = c;
        hairImage.color = c;
    }

    /// <summary>
    /// Sets the hair style by name and shows its picture; an unknown or empty name shows no hair.
    /// </summary>
    public void SetHair(string h) {
        hair = h ?? "";
        Sprite sprite = FindHairSprite(hair);
        hairImage.sprite = sprite;
        hairImage.enabled = sprite != null;
    }

    /// <summary>
    /// Sets the hair style from a button of the creation screen, named after the style.
    /// </summary>
    public void SetHair(GameObject button) {
        SetHair(button.name);
    }

    /// <summary>
    /// Shows the portrait picture (gdSprite) of an equipped item, in place of the one of the same
    /// slot.
    /// </summary>
    public void SetWearableItem(WearableItem item) {
        GameObject old;
        if (wearables.TryGetValue(item.slotType, out old)) {
            Destroy(old);
            wearables.Remove(item.slotType);
        }
        if (!item.gdSprite) return;

        GameObject go = new GameObject(item.name);
        Image image = go.AddComponent<Image>();
        image.sprite = item.gdSprite;
        image.raycastTarget = false;
        image.preserveAspect = true;
        go.transform.SetParent(transform, false);
        // Stretched over the whole portrait, above the body and the hair.
        RectTransform rect = image.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0f, 0f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.sizeDelta = Vector2.zero;
        go.transform.SetAsLastSibling();
        wearables[item.slotType] = go;
    }

    /// <summary>
    /// Removes the pictures of all equipped items.
    /// </summary>
    public void UnsetWearableItems() {
        foreach (GameObject go in wearables.Values) {
            Destroy(go);
        }
        wearables.Clear();
    }

    /// <summary>
    /// Keeps the chosen character's name for the game screen (PlayerPrefs "cName", shown by
    /// UIGame).
    /// </summary>
    public void SaveCharacter() {
        PlayerPrefs.SetString("cName", characterName);
    }

    /// <summary>
    /// The hair picture named h ("" or unknown: null). Sprites loaded from a path may carry the
    /// whole path as name, so the last part of the name counts.
    /// </summary>
    Sprite FindHairSprite(string h) {
        if (string.IsNullOrEmpty(h) || hairSprites == null) return null;
        foreach (Sprite sprite in hairSprites) {
            if (!sprite) continue;
            string n = sprite.name;
            if (n == h || n.EndsWith("/" + h)) return sprite;
        }
        return null;
    }
}
