// Stand-in for the Unity engine: RectTransformUtility, for a screen-space overlay canvas (a UI object's world
// position is its screen point) and an orthographic camera for world objects.
namespace UnityEngine {

    /// <summary>Conversions between screen points and rectangles.</summary>
    public static class RectTransformUtility {

        /// <summary>
        /// The world point in the rectangle's plane under a screen point: through the camera, or the screen point
        /// itself when the camera is null (overlay canvas). Always hits, so returns true.
        /// </summary>
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint) {
            float z = rect != null ? rect.position.z : 0f;
            if (cam == null) {
                worldPoint = new Vector3(screenPoint.x, screenPoint.y, z);
            }
            else {
                Vector3 p = cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
                worldPoint = new Vector3(p.x, p.y, z);
            }
            return true;
        }

        /// <summary>
        /// Whether a screen point lies in the rectangle: sizeDelta placed by the pivot around its world position,
        /// which is its screen point on an overlay canvas.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) {
            if (rect == null) {
                return false;
            }
            Vector3 at = rect.position;
            Vector2 size = rect.sizeDelta;
            Vector2 pivot = rect.pivot;
            float xMin = at.x - pivot.x * size.x;
            float yMin = at.y - pivot.y * size.y;
            return screenPoint.x >= xMin && screenPoint.x <= xMin + size.x &&
                   screenPoint.y >= yMin && screenPoint.y <= yMin + size.y;
        }

        /// <summary>The screen point of a world point seen by a camera (null: the point itself, as an overlay canvas).</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) {
            if (cam == null) {
                return new Vector2(worldPoint.x, worldPoint.y);
            }
            Vector3 p = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(p.x, p.y);
        }
    }
}
