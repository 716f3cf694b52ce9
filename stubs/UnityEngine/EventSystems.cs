// Stand-in for the Unity engine: UnityEngine.EventSystems (the event system, pointer event data, the handler
// interfaces), plus the static helpers the host calls in place of a mouse and keyboard (Click, Type, DragAndDrop,
// Hover), which send the events the way Unity's standalone input module does.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems {

    /// <summary>Receives the pointer entering the object.</summary>
    public interface IPointerEnterHandler {
        void OnPointerEnter(PointerEventData eventData);
    }

    /// <summary>Receives the pointer leaving the object.</summary>
    public interface IPointerExitHandler {
        void OnPointerExit(PointerEventData eventData);
    }

    /// <summary>Receives a press on the object.</summary>
    public interface IPointerDownHandler {
        void OnPointerDown(PointerEventData eventData);
    }

    /// <summary>Receives the release of a press that started on the object.</summary>
    public interface IPointerUpHandler {
        void OnPointerUp(PointerEventData eventData);
    }

    /// <summary>Receives a click (press and release on the same object).</summary>
    public interface IPointerClickHandler {
        void OnPointerClick(PointerEventData eventData);
    }

    /// <summary>Receives the start of a drag of the object.</summary>
    public interface IBeginDragHandler {
        void OnBeginDrag(PointerEventData eventData);
    }

    /// <summary>Receives each move of a drag of the object.</summary>
    public interface IDragHandler {
        void OnDrag(PointerEventData eventData);
    }

    /// <summary>Receives the end of a drag of the object.</summary>
    public interface IEndDragHandler {
        void OnEndDrag(PointerEventData eventData);
    }

    /// <summary>Receives a dragged object dropped on this one.</summary>
    public interface IDropHandler {
        void OnDrop(PointerEventData eventData);
    }

    /// <summary>Data of an event.</summary>
    public class BaseEventData {

        /// <summary>Makes the data of an event of an event system.</summary>
        public BaseEventData(EventSystem eventSystem) {
        }
    }

    /// <summary>Data of a pointer event.</summary>
    public class PointerEventData : BaseEventData {

        /// <summary>The mouse buttons.</summary>
        public enum InputButton {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        /// <summary>Makes the data of a pointer event of an event system.</summary>
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) {
        }

        /// <summary>The pointer's screen position.</summary>
        public Vector2 position { get; set; }

        /// <summary>The object being dragged.</summary>
        public GameObject pointerDrag { get; set; }

        /// <summary>The button pressed.</summary>
        public InputButton button { get; set; }

        /// <summary>The number of clicks in a row (2 for a double click).</summary>
        public int clickCount { get; set; }

        /// <summary>The camera that saw the pressed object: null for an overlay canvas, the main camera for a world object.</summary>
        public Camera pressEventCamera { get; internal set; }

        /// <summary>The object that received the press.</summary>
        internal GameObject pointerPress { get; set; }
    }

    /// <summary>Lets world objects with 2D colliders receive pointer events.</summary>
    public class Physics2DRaycaster : MonoBehaviour {
    }

    /// <summary>
    /// The event system: the selected object, and, in this stand-in, the host's pointer and keyboard actions
    /// (<see cref="Click"/>, <see cref="Type"/>, <see cref="DragAndDrop"/>, <see cref="Hover"/>).
    /// </summary>
    public class EventSystem : MonoBehaviour {

        private static readonly List<EventSystem> systems = new List<EventSystem>();

        /// <summary>The objects under the pointer, from the hovered object up to its root.</summary>
        private static readonly List<GameObject> hovered = new List<GameObject>();

        private GameObject selected;
        private bool selecting;

        /// <summary>The enabled event system (the first one enabled).</summary>
        public static EventSystem current {
            get {
                systems.RemoveAll(s => s == null);
                foreach (EventSystem s in systems) {
                    if (s.isActiveAndEnabled) {
                        return s;
                    }
                }
                return null;
            }
        }

        /// <summary>The selected object (the one taking keyboard input), or null.</summary>
        public GameObject currentSelectedGameObject {
            get { return selected; }
        }

        private void OnEnable() {
            if (!systems.Contains(this)) {
                systems.Add(this);
            }
        }

        private void OnDisable() {
            systems.Remove(this);
        }

        private void OnDestroy() {
            systems.Remove(this);
        }

        /// <summary>Selects an object (null: none); the widget losing the selection is told first, as in Unity.</summary>
        public void SetSelectedGameObject(GameObject selected) {
            if (selecting) {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            if (selected == this.selected) {
                return;
            }
            selecting = true;
            try {
                GameObject previous = this.selected;
                if (previous != null) {
                    foreach (Selectable s in previous.GetComponents<Selectable>()) {
                        s.OnDeselected();
                    }
                }
                this.selected = selected;
                if (selected != null) {
                    foreach (Selectable s in selected.GetComponents<Selectable>()) {
                        s.OnSelected();
                    }
                }
            }
            finally {
                selecting = false;
            }
        }

        // ---------------------------------------------------------------------------------------------
        // Dispatch, as Unity's ExecuteEvents.

        /// <summary>The components of an object that receive an event of type T (active and enabled behaviours).</summary>
        private static List<T> Handlers<T>(GameObject go) where T : class {
            List<T> list = new List<T>();
            if (go == null || !go.activeInHierarchy) {
                return list;
            }
            foreach (Component c in go.GetComponents<Component>()) {
                if (c is T handler && (!(c is Behaviour b) || b.isActiveAndEnabled)) {
                    list.Add(handler);
                }
            }
            return list;
        }

        /// <summary>Sends an event to every handler on the object; true when there was one.</summary>
        private static bool Execute<T>(GameObject go, System.Action<T> send) where T : class {
            List<T> list = Handlers<T>(go);
            foreach (T handler in list) {
                send(handler);
            }
            return list.Count > 0;
        }

        /// <summary>The object, or its first parent, that has a handler of type T.</summary>
        private static GameObject GetEventHandler<T>(GameObject go) where T : class {
            for (Transform t = go != null ? go.transform : null; t != null; t = t.parent) {
                if (Handlers<T>(t.gameObject).Count > 0) {
                    return t.gameObject;
                }
            }
            return null;
        }

        /// <summary>Sends an event to the object or to its first parent that handles it; returns that object.</summary>
        private static GameObject ExecuteHierarchy<T>(GameObject go, System.Action<T> send) where T : class {
            GameObject target = GetEventHandler<T>(go);
            if (target != null) {
                Execute(target, send);
            }
            return target;
        }

        // ---------------------------------------------------------------------------------------------
        // The host's actions.

        /// <summary>
        /// A pointer event at an object's screen point (the mouse moves there): for a UI object (a RectTransform,
        /// or under a Canvas) its world position, as on an overlay canvas, with no camera; for a world object the
        /// main camera's view of its position, with that camera (or the mouse, if already over its collider).
        /// </summary>
        private static PointerEventData PointerAt(GameObject go) {
            PointerEventData data = new PointerEventData(current);
            Vector3 p = go.transform.position;
            if (IsUI(go)) {
                data.position = new Vector2(p.x, p.y);
                data.pressEventCamera = null;
            }
            else {
                Camera cam = Camera.main;
                data.position = cam != null ? (Vector2)cam.WorldToScreenPoint(p) : new Vector2(p.x, p.y);
                Collider2D col = go.GetComponent<Collider2D>();
                if (cam != null && col != null && col.OverlapPoint(cam.ScreenToWorldPoint(Input.mousePosition))) data.position = Input.mousePosition;
                data.pressEventCamera = cam;
            }
            Input.SetMousePosition(data.position);
            return data;
        }

        /// <summary>Whether an object is a UI element: it has a RectTransform or sits under a Canvas.</summary>
        private static bool IsUI(GameObject go) {
            if (go.transform is RectTransform) {
                return true;
            }
            for (Transform t = go.transform; t != null; t = t.parent) {
                if (t.GetComponent<Canvas>() != null) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves the pointer onto an object (null: onto nothing): the objects it leaves get OnPointerExit and the
        /// ones it enters (the object and its parents) get OnPointerEnter, as in Unity.
        /// </summary>
        public static void Hover(GameObject go) {
            PointerEventData data = go != null ? PointerAt(go) : new PointerEventData(current);
            List<GameObject> chain = new List<GameObject>();
            for (Transform t = go != null ? go.transform : null; t != null; t = t.parent) {
                chain.Add(t.gameObject);
            }
            foreach (GameObject old in hovered.ToArray()) {
                if (old != null && !chain.Contains(old)) {
                    Execute<IPointerExitHandler>(old, h => h.OnPointerExit(data));
                }
            }
            List<GameObject> entered = chain.FindAll(g => !hovered.Contains(g));
            hovered.Clear();
            hovered.AddRange(chain);
            foreach (GameObject g in entered) {
                Execute<IPointerEnterHandler>(g, h => h.OnPointerEnter(data));
            }
        }

        /// <summary>
        /// Presses on an object: the pointer moves onto it, the selection goes to its selectable widget (or none),
        /// OnPointerDown goes to the first of the object and its parents handling it.
        /// </summary>
        private static PointerEventData Press(GameObject go, PointerEventData.InputButton button, int clickCount) {
            Hover(go);
            PointerEventData data = PointerAt(go);
            data.button = button;
            data.clickCount = clickCount;
            EventSystem system = current;
            if (system != null) {
                GameObject selectable = GetEventHandler<Selectable>(go);
                if (selectable != system.selected) {
                    system.SetSelectedGameObject(null);
                }
            }
            GameObject pressed = ExecuteHierarchy<IPointerDownHandler>(go, h => h.OnPointerDown(data));
            data.pointerPress = pressed != null ? pressed : GetEventHandler<IPointerClickHandler>(go);
            return data;
        }

        /// <summary>
        /// Clicks an object with a button (clickCount 2 for a double click), as the mouse would: enter, down, up and
        /// click handlers (on the object or its first parent handling them). A Button calls onClick when it is
        /// active and interactable, a Toggle flips, an InputField gets the selection and the focus.
        /// </summary>
        public static void Click(GameObject go, PointerEventData.InputButton button, int clickCount) {
            if (go == null) {
                throw new System.ArgumentNullException(nameof(go));
            }
            PointerEventData data = Press(go, button, clickCount);
            GameObject pressed = data.pointerPress;
            if (pressed != null) {
                Execute<IPointerUpHandler>(pressed, h => h.OnPointerUp(data));
                if (pressed == GetEventHandler<IPointerClickHandler>(go)) {
                    Execute<IPointerClickHandler>(pressed, h => h.OnPointerClick(data));
                }
            }
        }

        /// <summary>
        /// Types into an input field as the user would: the field is selected and focused, then its text is
        /// replaced (onValueChanged). The editing ends (onEndEdit) when the field loses the selection or when
        /// Return is pressed while it has the focus (Input.PressKey(KeyCode.Return)).
        /// </summary>
        public static void Type(GameObject inputField, string text) {
            if (inputField == null) {
                throw new System.ArgumentNullException(nameof(inputField));
            }
            InputField field = inputField.GetComponent<InputField>();
            if (field == null) {
                throw new System.ArgumentException(inputField.name + " has no InputField");
            }
            Click(inputField, PointerEventData.InputButton.Left, 1);
            if (!field.IsUsable()) {
                Debug.LogWarning(inputField.name + " is not active or not interactable: nothing typed");
                return;
            }
            field.ActivateInputField();
            field.text = text;
        }

        /// <summary>
        /// Drags an object onto another: press on the first, OnBeginDrag and OnDrag on the dragged object (the first
        /// of the object and its parents handling drags, which becomes pointerDrag), the pointer moves onto the
        /// target, release: OnPointerUp, OnDrop on the target (or its first parent handling it), OnEndDrag, and
        /// Input.GetMouseButtonUp(0) in the next frame.
        /// </summary>
        public static void DragAndDrop(GameObject from, GameObject to) {
            if (from == null || to == null) {
                throw new System.ArgumentNullException(from == null ? nameof(from) : nameof(to));
            }
            PointerEventData data = Press(from, PointerEventData.InputButton.Left, 1);
            GameObject dragged = GetEventHandler<IDragHandler>(from);
            data.pointerDrag = dragged;
            if (dragged == null) {
                Debug.LogWarning(from.name + " cannot be dragged");
            }
            else {
                if (data.pointerPress != dragged) {
                    if (data.pointerPress != null) {
                        Execute<IPointerUpHandler>(data.pointerPress, h => h.OnPointerUp(data));
                    }
                    data.pointerPress = null;
                }
                Execute<IBeginDragHandler>(dragged, h => h.OnBeginDrag(data));
            }
            Hover(to);
            PointerEventData moved = PointerAt(to);
            data.position = moved.position;
            if (dragged != null) {
                Execute<IDragHandler>(dragged, h => h.OnDrag(data));
            }
            bool clicked = false;
            if (data.pointerPress != null) {
                Execute<IPointerUpHandler>(data.pointerPress, h => h.OnPointerUp(data));
                if (data.pointerPress == GetEventHandler<IPointerClickHandler>(to)) {
                    Execute<IPointerClickHandler>(data.pointerPress, h => h.OnPointerClick(data));
                    clicked = true;
                }
            }
            if (dragged != null) {
                if (!clicked) {
                    ExecuteHierarchy<IDropHandler>(to, h => h.OnDrop(data));
                }
                Execute<IEndDragHandler>(dragged, h => h.OnEndDrag(data));
            }
            data.pointerDrag = null;
            Input.ClickMouse(0);
        }
    }
}
