using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Icon of the HUD made by UIGame.AddAnimatedIcon, e.g. an item effect. Anchored, it follows its
/// object at offset (and goes away with it); without anchor it stays where the effects panel lays
/// it out. It goes away after timeBeforeDestruction seconds. Its title is written in a child Text,
/// if the prefab has one.
/// </summary>
public class UIAnimatedIcon : MonoBehaviour {
    public Transform anchoredTo;
    public Vector3 offset;
    public float timeBeforeDestruction = 3f;
    public string title;

    bool anchored;
    float timer = 0f;
    RectTransform rect;
    RectTransform uiRect;

    void Start() {
        rect = GetComponent<RectTransform>();
        uiRect = UIGame.instance.GetComponent<RectTransform>();
        anchored = anchoredTo != null;
        Text label = GetComponentInChildren<Text>();
        if (label) {
            label.text = title ?? "";
        }
    }

    void Update() {
        timer += Time.deltaTime;
        if ((anchored && anchoredTo == null) || timer >= timeBeforeDestruction) {
            Destroy(gameObject);
            return;
        }
        if (anchored) {
            rect.anchoredPosition = Util.WorldToCanvasPosition(uiRect, Camera.main, anchoredTo.position + offset);
        }
    }
}
