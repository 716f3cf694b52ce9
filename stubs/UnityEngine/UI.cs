// Stand-in for the Unity engine: the uGUI widgets (UnityEngine.UI) holding their state, and FontStyle.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine {

    /// <summary>The style of a text.</summary>
    public enum FontStyle {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }
}

namespace UnityEngine.UI {

    /// <summary>Base of the drawn widgets: a color and whether pointer events hit it.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour {

        /// <summary>The tint of the widget.</summary>
        public Color color = Color.white;

        /// <summary>Whether the widget catches pointer events.</summary>
        public bool raycastTarget = true;
    }

    /// <summary>A graphic that a mask can clip.</summary>
    public abstract class MaskableGraphic : Graphic {
    }

    /// <summary>A label.</summary>
    public class Text : MaskableGraphic {

        /// <summary>The text shown.</summary>
        public string text = "";

        /// <summary>The style of the text.</summary>
        public FontStyle fontStyle = FontStyle.Normal;
    }

    /// <summary>A picture showing a sprite.</summary>
    public class Image : MaskableGraphic {

        /// <summary>The sprite shown.</summary>
        public Sprite sprite;

        /// <summary>Whether the sprite keeps its proportions.</summary>
        public bool preserveAspect;

        [SerializeField]
        private float m_FillAmount = 1f;

        /// <summary>The filled part of the picture, between 0 and 1.</summary>
        public float fillAmount {
            get { return m_FillAmount; }
            set { m_FillAmount = Mathf.Clamp01(value); }
        }

        /// <summary>Sizes the picture to its sprite (the stand-in leaves the size as it is).</summary>
        public void SetNativeSize() {
        }
    }

    /// <summary>A picture showing a texture.</summary>
    public class RawImage : MaskableGraphic {
    }

    /// <summary>Base of the widgets the user acts on.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Selectable : MonoBehaviour, IPointerDownHandler {

        /// <summary>Whether the widget accepts the user's actions.</summary>
        public bool interactable = true;

        /// <summary>Active, enabled and interactable.</summary>
        internal bool IsUsable() {
            return isActiveAndEnabled && interactable;
        }

        /// <summary>Makes this widget the event system's selected object.</summary>
        public virtual void Select() {
            if (EventSystem.current == null) {
                return;
            }
            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        /// <summary>A press selects the widget when it is usable (as Unity's Selectable).</summary>
        public virtual void OnPointerDown(PointerEventData eventData) {
            if (eventData.button != PointerEventData.InputButton.Left) {
                return;
            }
            if (IsUsable() && EventSystem.current != null) {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
        }

        /// <summary>Called by the event system when the widget becomes selected.</summary>
        internal virtual void OnSelected() {
        }

        /// <summary>Called by the event system when the widget stops being selected.</summary>
        internal virtual void OnDeselected() {
        }
    }

    /// <summary>A button calling its onClick listeners when clicked.</summary>
    public class Button : Selectable, IPointerClickHandler {

        /// <summary>The event of a click.</summary>
        [Serializable]
        public class ButtonClickedEvent : UnityEvent {
        }

        /// <summary>Called on a left click when the button is active and interactable.</summary>
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        /// <summary>A left click invokes onClick when the button is usable.</summary>
        public virtual void OnPointerClick(PointerEventData eventData) {
            if (eventData.button != PointerEventData.InputButton.Left || !IsUsable()) {
                return;
            }
            onClick.Invoke();
        }
    }

    /// <summary>A check box.</summary>
    public class Toggle : Selectable, IPointerClickHandler {

        /// <summary>The event of a change of state, with the new state.</summary>
        [Serializable]
        public class ToggleEvent : UnityEvent<bool> {
        }

        /// <summary>Called with the new state when it changes.</summary>
        public ToggleEvent onValueChanged = new ToggleEvent();

        [SerializeField]
        private bool m_IsOn = true;

        /// <summary>Whether the box is checked; a change calls onValueChanged.</summary>
        public bool isOn {
            get { return m_IsOn; }
            set {
                if (m_IsOn == value) {
                    return;
                }
                m_IsOn = value;
                onValueChanged.Invoke(m_IsOn);
            }
        }

        /// <summary>A left click flips the box when it is usable.</summary>
        public virtual void OnPointerClick(PointerEventData eventData) {
            if (eventData.button != PointerEventData.InputButton.Left || !IsUsable()) {
                return;
            }
            isOn = !isOn;
        }
    }

    /// <summary>
    /// A one-line text field. Selecting it gives it the focus; it loses the focus when it is deselected or when
    /// Return or Enter is pressed while it has it, and then calls onEndEdit, as Unity's.
    /// </summary>
    public class InputField : Selectable {

        /// <summary>The event of the field's text.</summary>
        [Serializable]
        public class SubmitEvent : UnityEvent<string> {
        }

        /// <summary>The event of the field's text.</summary>
        [Serializable]
        public class OnChangeEvent : UnityEvent<string> {
        }

        /// <summary>Called with the text when the editing ends.</summary>
        public SubmitEvent onEndEdit = new SubmitEvent();

        /// <summary>Called with the new text when it changes.</summary>
        public OnChangeEvent onValueChanged = new OnChangeEvent();

        [SerializeField]
        private string m_Text = "";

        private bool focused;

        /// <summary>The text of the field; a change calls onValueChanged.</summary>
        public string text {
            get { return m_Text; }
            set {
                value = value ?? "";
                if (m_Text == value) {
                    return;
                }
                m_Text = value;
                onValueChanged.Invoke(m_Text);
            }
        }

        /// <summary>Whether the field takes the keyboard.</summary>
        public bool isFocused {
            get { return focused; }
        }

        /// <summary>Selects the field and gives it the focus when it is usable.</summary>
        public void ActivateInputField() {
            if (!IsUsable()) {
                return;
            }
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject) {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
            focused = true;
        }

        /// <summary>Takes the focus away and calls onEndEdit, when the field had it.</summary>
        internal void DeactivateInputField() {
            if (!focused) {
                return;
            }
            focused = false;
            onEndEdit.Invoke(m_Text);
        }

        internal override void OnSelected() {
            ActivateInputField();
        }

        /// <summary>A press selects the field and gives it the focus.</summary>
        public override void OnPointerDown(PointerEventData eventData) {
            base.OnPointerDown(eventData);
            if (eventData.button == PointerEventData.InputButton.Left) {
                ActivateInputField();
            }
        }

        internal override void OnDeselected() {
            DeactivateInputField();
        }

        /// <summary>Return or Enter ends the editing, as in a one-line Unity field.</summary>
        private void Update() {
            if (focused && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))) {
                DeactivateInputField();
            }
        }
    }

    /// <summary>A scroll bar.</summary>
    public class Scrollbar : Selectable {

        /// <summary>The position of the handle, between 0 and 1.</summary>
        public float value;
    }

    /// <summary>A scrolled area.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : MonoBehaviour {

        /// <summary>The vertical scroll bar of the area.</summary>
        public Scrollbar verticalScrollbar;
    }
}
