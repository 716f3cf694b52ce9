/*
 * Lets a UI window be dragged by the pointer while keeping it inside the game UI's rect. A drag
 * begins by bringing the window to the front and storing the pointer's offset from it, so OnDrag
 * moves the window without jumping to the pointer.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class UIWindow : MonoBehaviour,IBeginDragHandler,IDragHandler,IEndDragHandler {

    RectTransform uiRect;
    RectTransform rect;
    private Vector3 offset;
	// Use this for initialization
	void Start () {
		rect =  GetComponent<RectTransform>();
        uiRect = UIGame.instance.GetComponent<RectTransform>();
	}

    public void OnBeginDrag(PointerEventData eventData){
        // The last sibling is drawn on top of the others.
        transform.SetAsLastSibling();
        if(RectTransformUtility.ScreenPointToWorldPointInRectangle(uiRect, eventData.position, eventData.pressEventCamera, out offset)){
            offset -= rect.position;
        }
    }

    public void OnDrag(PointerEventData eventData){
        Vector3 globalMousePos = Vector3.zero;
        if(RectTransformUtility.ScreenPointToWorldPointInRectangle(uiRect, eventData.position, eventData.pressEventCamera, out globalMousePos)){
            Vector3 newPos = globalMousePos - offset;
            rect.position = newPos;
            // The limit is half the spare room on each axis: a window 400 wide in a UI 1920 wide
            // may sit at anchoredPosition x from -760 to 760.
            Vector3 maxPosition = new Vector3((uiRect.sizeDelta.x-rect.sizeDelta.x)/2, (uiRect.sizeDelta.y-rect.sizeDelta.y)/2, 0);
            if(rect.anchoredPosition.x < -maxPosition.x){
                rect.anchoredPosition = new Vector2(-maxPosition.x, rect.anchoredPosition.y);
            }

            if(rect.anchoredPosition.y < -maxPosition.y){
                rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, -maxPosition.y);
            }

            if(rect.anchoredPosition.x > maxPosition.x){
                rect.anchoredPosition = new Vector2(maxPosition.x, rect.anchoredPosition.y);
            }

            if(rect.anchoredPosition.y > maxPosition.y){
                rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, maxPosition.y);
            }            
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
    }
}
