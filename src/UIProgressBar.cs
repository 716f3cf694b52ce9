/*
 * Draws a progress bar whose filled part is value times barWidth and, if given a target, follows
 * that object's projected screen position.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIProgressBar : MonoBehaviour {
    public RectTransform backgroundBar;
    public RectTransform loadingBar;
    
    [Range(0, 1)]
    public float value;

    public float barWidth;

    public Transform anchoredTo;
    public Vector3 anchorOffset;
    bool anchored;

    RectTransform rect;
    RectTransform uiRect;

    void Start() {
        rect = GetComponent<RectTransform>();
        uiRect = UIGame.instance.GetComponent<RectTransform>();

        // Only the background width is set once; the filled bar's width is recomputed every frame
        // from value.
        backgroundBar.sizeDelta = new Vector2(barWidth, backgroundBar.sizeDelta.y);

        // Captured at Start, so a target assigned later is not followed; the flag also tells a bar
        // that never had a target from one whose target was destroyed.
        anchored = anchoredTo != null;
    }

    void Update() {
        // e.g. value 0.25 with barWidth 200 gives a 50-wide fill.
        loadingBar.sizeDelta = new Vector2(value * barWidth, loadingBar.sizeDelta.y);
    
        if(anchored && anchoredTo == null) {
            // Once the followed object is destroyed, Unity's null check turns true and the bar
            // removes itself.
            Destroy(gameObject);

        } else if(anchored && anchoredTo != null) {
            // The target's world position plus anchorOffset is mapped into canvas space, then
            // shifted left by half the background width to center the bar.
            rect.anchoredPosition = Util.WorldToCanvasPosition(uiRect, Camera.main, anchoredTo.position + anchorOffset) - new Vector2(backgroundBar.sizeDelta.x / 2f, 0);
        }
    }
}
