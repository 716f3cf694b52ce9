using UnityEngine;

/// <summary>
/// Floating text of the HUD (damage numbers, names, speech, notices), made by
/// UIGame.AddAnimatedText. It follows the object it is anchored to; when animated it rises from
/// the object to endPosOffset over its display time. It goes away after that time unless infinite,
/// and always when its anchor is destroyed.
/// </summary>
public class UIAnimatedText : MonoBehaviour {
    public Transform anchoredTo;
    public Vector3 endPosOffset;
    public bool infinite = false;
    public bool animated = true;
    [Tooltip("Durée d'affichage en secondes")]
    public float timeBeforeDestruction = 1.5f;

    bool anchored;
    float timer = 0f;
    RectTransform rect;
    RectTransform uiRect;

    void Start() {
        rect = GetComponent<RectTransform>();
        uiRect = UIGame.instance.GetComponent<RectTransform>();
        anchored = anchoredTo != null;
    }

    void Update() {
        timer += Time.deltaTime;
        if (anchored && anchoredTo == null) {
            Destroy(gameObject);
            return;
        }
        if (!infinite && timer >= timeBeforeDestruction) {
            Destroy(gameObject);
            return;
        }
        if (anchored) {
            // Share of the way from the anchor to the end offset: all of it when not animated.
            float k = 1f;
            if (animated && timeBeforeDestruction > 0f) {
                k = Mathf.Clamp(timer / timeBeforeDestruction, 0f, 1f);
            }
            Vector3 offset = new Vector3(endPosOffset.x * k, endPosOffset.y * k, endPosOffset.z * k);
            rect.anchoredPosition = Util.WorldToCanvasPosition(uiRect, Camera.main, anchoredTo.position + offset);
        }
    }
}
