// Stand-in for the Unity engine: Input (fed by the host), KeyCode, Touch and TouchPhase.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Key codes (a few, with Unity's values).</summary>
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Mouse0 = 323,
        Mouse1 = 324,
    }

    public enum TouchPhase
    {
        Began = 0,
        Moved = 1,
        Stationary = 2,
        Ended = 3,
        Canceled = 4,
    }

    /// <summary>A touch on the screen (there are none here).</summary>
    public struct Touch
    {
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    /// <summary>
    /// Input state. The host feeds it through SetAxis, PressButton, PressKey, SetMousePosition and
    /// ClickMouse (thread-safe); a press shows as "down" in the next frame and "up" in the frame after.
    /// </summary>
    public static class Input
    {
        private static readonly object s_Lock = new object();
        private static readonly Dictionary<string, float> s_Axes = new Dictionary<string, float>();
        private static HashSet<string> s_PendingButtons = new HashSet<string>();
        private static HashSet<string> s_ButtonsDown = new HashSet<string>();
        private static HashSet<string> s_ButtonsUp = new HashSet<string>();
        private static HashSet<KeyCode> s_PendingKeys = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_KeysDown = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_KeysUp = new HashSet<KeyCode>();
        private static HashSet<int> s_PendingClicks = new HashSet<int>();
        private static HashSet<int> s_MouseUp = new HashSet<int>();
        private static Vector3 s_MousePosition;

        // ---- host side --------------------------------------------------------------------------

        /// <summary>Sets an axis ("Horizontal", "Vertical", "SwitchTarget", "Slot 1"...); it stays until changed.</summary>
        public static void SetAxis(string name, float value)
        {
            lock (s_Lock) s_Axes[name] = value;
        }

        /// <summary>GetButtonDown(name) is true in the next frame, GetButtonUp(name) in the frame after.</summary>
        public static void PressButton(string name)
        {
            lock (s_Lock) s_PendingButtons.Add(name);
        }

        /// <summary>GetKeyDown(key) is true in the next frame, GetKeyUp(key) in the frame after.</summary>
        public static void PressKey(KeyCode key)
        {
            lock (s_Lock) s_PendingKeys.Add(key);
        }

        public static void SetMousePosition(Vector3 position)
        {
            lock (s_Lock) s_MousePosition = position;
        }

        /// <summary>GetMouseButtonUp(button) is true in the next frame.</summary>
        public static void ClickMouse(int button)
        {
            lock (s_Lock) s_PendingClicks.Add(button);
        }

        /// <summary>Called by Engine.Step at the start of each frame.</summary>
        internal static void BeginFrame()
        {
            lock (s_Lock)
            {
                s_ButtonsUp = s_ButtonsDown;
                s_ButtonsDown = s_PendingButtons;
                s_PendingButtons = new HashSet<string>();
                s_KeysUp = s_KeysDown;
                s_KeysDown = s_PendingKeys;
                s_PendingKeys = new HashSet<KeyCode>();
                s_MouseUp = s_PendingClicks;
                s_PendingClicks = new HashSet<int>();
            }
        }

        // ---- game side --------------------------------------------------------------------------

        public static float GetAxis(string axisName)
        {
            lock (s_Lock) return s_Axes.TryGetValue(axisName, out float v) ? v : 0f;
        }

        /// <summary>The axis without smoothing: -1, 0 or 1.</summary>
        public static float GetAxisRaw(string axisName)
        {
            float v = GetAxis(axisName);
            return v > 0f ? 1f : (v < 0f ? -1f : 0f);
        }

        public static bool GetButtonDown(string buttonName)
        {
            lock (s_Lock) return s_ButtonsDown.Contains(buttonName);
        }

        public static bool GetButtonUp(string buttonName)
        {
            lock (s_Lock) return s_ButtonsUp.Contains(buttonName);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            lock (s_Lock) return s_KeysDown.Contains(key);
        }

        public static bool GetKeyUp(KeyCode key)
        {
            lock (s_Lock) return s_KeysUp.Contains(key);
        }

        public static bool GetMouseButtonUp(int button)
        {
            lock (s_Lock) return s_MouseUp.Contains(button);
        }

        public static Vector3 mousePosition
        {
            get { lock (s_Lock) return s_MousePosition; }
        }

        public static int touchCount => 0;

        public static Touch GetTouch(int index) => throw new System.ArgumentException("Index out of bounds.");
    }
}
