// Stand-in for the Unity engine: Camera (orthographic, centred on its position, screen = Screen size).
namespace UnityEngine
{
    /// <summary>An orthographic camera: orthographicSize is half the view height in world units.</summary>
    public sealed class Camera : Behaviour
    {
        public float orthographicSize { get; set; } = 5f;
        public bool orthographic { get; set; } = true;

        /// <summary>The camera tagged "MainCamera", else the first active one; null when none.</summary>
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (GameObject go in GameObject.AllLive)
                {
                    if (go.m_Destroyed || !go.activeInHierarchy) continue;
                    Camera c = go.GetComponent<Camera>();
                    if ((object)c == null || !c.enabled) continue;
                    if (go.tag == "MainCamera") return c;
                    if ((object)first == null) first = c;
                }
                return first;
            }
        }

        private float UnitsPerPixel => 2f * orthographicSize / Screen.height;

        /// <summary>Screen pixels (origin bottom left) to world; z = camera z + the given z.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector3 c = transform.position;
            float k = UnitsPerPixel;
            return new Vector3(c.x + (position.x - Screen.width / 2f) * k, c.y + (position.y - Screen.height / 2f) * k, c.z + position.z);
        }

        /// <summary>World to screen pixels (origin bottom left); z = distance from the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 c = transform.position;
            float k = UnitsPerPixel;
            return new Vector3(Screen.width / 2f + (position.x - c.x) / k, Screen.height / 2f + (position.y - c.y) / k, position.z - c.z);
        }
    }
}
