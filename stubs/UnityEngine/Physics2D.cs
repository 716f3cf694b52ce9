// Stand-in for the Unity engine: 2D physics (rigidbodies moved by their velocity, circle and box colliders,
// trigger and collision messages when colliders start and stop overlapping, overlap queries with layer masks).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine {

    /// <summary>
    /// A 2D body: each physics step moves its transform by <see cref="velocity"/> times the step's duration.
    /// No gravity, no mass, no pushing apart: the game steers its bodies itself.
    /// </summary>
    public sealed class Rigidbody2D : Component {

        /// <summary>Linear velocity in world units per second.</summary>
        public Vector2 velocity;

        /// <summary>Wakes the body up; bodies never sleep here.</summary>
        public void WakeUp() {
        }
    }

    /// <summary>
    /// Base of the 2D colliders: a shape placed at its transform's position (plus <see cref="offset"/>),
    /// scaled by the transform's scale. Abstract as in Unity, where it cannot be added by itself (so
    /// [RequireComponent(typeof(Collider2D))] adds nothing).
    /// </summary>
    public abstract class Collider2D : Behaviour {

        /// <summary>True when the collider only reports overlaps (OnTrigger*2D) instead of collisions.</summary>
        public bool isTrigger;

        /// <summary>The shape's offset from the transform's position, in local units.</summary>
        public Vector2 offset;

        /// <summary>The world-space box enclosing the collider.</summary>
        public Bounds bounds {
            get {
                Shape s = WorldShape();
                return new Bounds(new Vector3(s.cx, s.cy, transform.position.z), new Vector3(s.hx * 2f, s.hy * 2f, 0f));
            }
        }

        /// <summary>The rigidbody the collider moves with: one on its own object or on a parent, else null.</summary>
        public Rigidbody2D attachedRigidbody {
            get { return GetComponentInParent<Rigidbody2D>(); }
        }

        /// <summary>True when the world point lies inside the collider.</summary>
        public bool OverlapPoint(Vector2 point) {
            return Physics2D.ShapeContains(WorldShape(), point.x, point.y);
        }

        /// <summary>True when both colliders are active and their shapes overlap (or touch).</summary>
        public bool IsTouching(Collider2D collider) {
            if (!Physics2D.IsLive(this) || !Physics2D.IsLive(collider) || ReferenceEquals(this, collider)) {
                return false;
            }
            return Physics2D.ShapesOverlap(WorldShape(), collider.WorldShape(), Physics2D.ContactOffset);
        }

        /// <summary>The collider's shape in world space.</summary>
        internal abstract Shape WorldShape();

        /// <summary>The scale of the transform in the world (product of the local scales up the parents).</summary>
        internal Vector2 WorldScale() {
            float sx = 1f, sy = 1f;
            for (Transform t = transform; !ReferenceEquals(t, null); t = t.parent) {
                Vector3 s = t.localScale;
                sx *= s.x;
                sy *= s.y;
            }
            return new Vector2(sx, sy);
        }

        /// <summary>The shape's centre in world space.</summary>
        internal Vector2 Center() {
            Vector3 p = transform.position;
            Vector2 s = WorldScale();
            return new Vector2(p.x + offset.x * s.x, p.y + offset.y * s.y);
        }

        /// <summary>A circle or an axis-aligned box in world space.</summary>
        internal struct Shape {
            public bool circle;
            public float cx, cy;
            /// <summary>Half sizes (for a circle, the radius on both axes).</summary>
            public float hx, hy;

            public static Shape Box(Vector2 center, float halfX, float halfY) {
                return new Shape { circle = false, cx = center.x, cy = center.y, hx = Math.Abs(halfX), hy = Math.Abs(halfY) };
            }

            public static Shape Circle(Vector2 center, float radius) {
                float r = Math.Abs(radius);
                return new Shape { circle = true, cx = center.x, cy = center.y, hx = r, hy = r };
            }
        }
    }

    /// <summary>A circle collider.</summary>
    public sealed class CircleCollider2D : Collider2D {

        /// <summary>Radius in local units (scaled by the larger of the transform's scales).</summary>
        public float radius = 0.5f;

        internal override Shape WorldShape() {
            Vector2 s = WorldScale();
            return Shape.Circle(Center(), radius * Math.Max(Math.Abs(s.x), Math.Abs(s.y)));
        }
    }

    /// <summary>An axis-aligned box collider.</summary>
    public sealed class BoxCollider2D : Collider2D {

        /// <summary>Width and height in local units.</summary>
        public Vector2 size = new Vector2(1f, 1f);

        internal override Shape WorldShape() {
            Vector2 s = WorldScale();
            return Shape.Box(Center(), size.x * s.x / 2f, size.y * s.y / 2f);
        }
    }

    /// <summary>Filters the results of an overlap query.</summary>
    public struct ContactFilter2D {

        /// <summary>When false (the default), trigger colliders are left out of the results.</summary>
        public bool useTriggers;
    }

    /// <summary>What OnCollisionEnter2D receives: the other collider of the contact.</summary>
    public class Collision2D {

        /// <summary>The other collider.</summary>
        public Collider2D collider { get; internal set; }

        /// <summary>The collider of the object receiving the message.</summary>
        public Collider2D otherCollider { get; internal set; }

        /// <summary>The other collider's rigidbody, if any.</summary>
        public Rigidbody2D rigidbody { get; internal set; }

        /// <summary>The other collider's object.</summary>
        public GameObject gameObject { get; internal set; }
    }

    /// <summary>
    /// The 2D physics world: overlap queries, and the step the engine runs after FixedUpdate.
    /// </summary>
    public static class Physics2D {

        /// <summary>Unity's default mask: every layer but "Ignore Raycast" (layer 2).</summary>
        public const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>Distance under which two colliders count as touching.</summary>
        internal const float ContactOffset = 0.01f;

        /// <summary>One pair of colliders in contact, and whether the contact is a trigger one.</summary>
        private sealed class Contact {
            public Collider2D a, b;
            public bool trigger;
        }

        /// <summary>Contacts found by the last step, keyed by the unordered pair of colliders.</summary>
        private static Dictionary<PairKey, Contact> contacts = new Dictionary<PairKey, Contact>();

        /// <summary>All colliders whose shapes overlap the rectangle between two corners.</summary>
        public static Collider2D[] OverlapAreaAll(Vector2 pointA, Vector2 pointB, int layerMask = DefaultRaycastLayers) {
            Collider2D.Shape area = Collider2D.Shape.Box(
                new Vector2((pointA.x + pointB.x) / 2f, (pointA.y + pointB.y) / 2f),
                (pointB.x - pointA.x) / 2f, (pointB.y - pointA.y) / 2f);
            List<Collider2D> found = new List<Collider2D>();
            foreach (Collider2D c in LiveColliders()) {
                if ((layerMask & (1 << c.gameObject.layer)) == 0) {
                    continue;
                }
                if (ShapesOverlap(c.WorldShape(), area, 0f)) {
                    found.Add(c);
                }
            }
            return found.ToArray();
        }

        /// <summary>
        /// Fills results with colliders overlapping the given one (not itself, nor those moving with the same
        /// rigidbody), as far as the array holds; returns how many were written.
        /// </summary>
        public static int OverlapCollider(Collider2D collider, ContactFilter2D contactFilter, Collider2D[] results) {
            if (!IsLive(collider) || results == null) {
                return 0;
            }
            Collider2D.Shape shape = collider.WorldShape();
            Rigidbody2D body = collider.attachedRigidbody;
            int count = 0;
            foreach (Collider2D c in LiveColliders()) {
                if (count >= results.Length) {
                    break;
                }
                if (ReferenceEquals(c, collider) || (!contactFilter.useTriggers && c.isTrigger)) {
                    continue;
                }
                if (!ReferenceEquals(body, null) && ReferenceEquals(c.attachedRigidbody, body)) {
                    continue;
                }
                if (ShapesOverlap(shape, c.WorldShape(), 0f)) {
                    results[count++] = c;
                }
            }
            return count;
        }

        /// <summary>
        /// One physics step (the engine calls it after FixedUpdate): moves each body by velocity * dt, then sends
        /// OnTriggerExit2D / OnCollisionExit2D for contacts that ended (colliders apart, disabled, inactive or
        /// destroyed) and OnTriggerEnter2D / OnCollisionEnter2D for contacts that began, to both sides.
        /// </summary>
        internal static void Simulate(float dt) {
            foreach (GameObject go in LiveObjects()) {
                foreach (Rigidbody2D body in go.GetComponents<Rigidbody2D>()) {
                    Vector2 v = body.velocity;
                    if (v.x != 0f || v.y != 0f) {
                        Transform t = body.transform;
                        Vector3 p = t.position;
                        t.position = new Vector3(p.x + v.x * dt, p.y + v.y * dt, p.z);
                    }
                }
            }

            List<Collider2D> colliders = LiveColliders();
            int n = colliders.Count;
            Collider2D.Shape[] shapes = new Collider2D.Shape[n];
            Rigidbody2D[] bodies = new Rigidbody2D[n];
            for (int i = 0; i < n; i++) {
                shapes[i] = colliders[i].WorldShape();
                bodies[i] = colliders[i].attachedRigidbody;
            }

            Dictionary<PairKey, Contact> now = new Dictionary<PairKey, Contact>();
            List<Contact> began = new List<Contact>();
            for (int i = 0; i < n; i++) {
                Collider2D a = colliders[i];
                for (int j = i + 1; j < n; j++) {
                    Collider2D b = colliders[j];
                    // Colliders of one object, or moving with one rigidbody, never meet.
                    if (ReferenceEquals(a.gameObject, b.gameObject)
                        || (!ReferenceEquals(bodies[i], null) && ReferenceEquals(bodies[i], bodies[j]))) {
                        continue;
                    }
                    if (!ShapesOverlap(shapes[i], shapes[j], 0f)) {
                        continue;
                    }
                    PairKey key = new PairKey(a, b);
                    Contact contact;
                    if (!contacts.TryGetValue(key, out contact)) {
                        contact = new Contact { a = a, b = b, trigger = a.isTrigger || b.isTrigger };
                        began.Add(contact);
                    }
                    now[key] = contact;
                }
            }

            List<Contact> ended = new List<Contact>();
            foreach (KeyValuePair<PairKey, Contact> entry in contacts) {
                if (!now.ContainsKey(entry.Key)) {
                    ended.Add(entry.Value);
                }
            }
            contacts = now;

            foreach (Contact c in ended) {
                Dispatch(c, false);
            }
            foreach (Contact c in began) {
                // A script may have destroyed one side (DestroyImmediate) in an earlier message.
                if (c.a && c.b && contacts.ContainsKey(new PairKey(c.a, c.b))) {
                    Dispatch(c, true);
                }
            }
        }

        /// <summary>
        /// Ends at once, as Unity does while it destroys them, the contacts of a game object being destroyed (with
        /// its children) or of a collider being destroyed: OnTriggerExit2D / OnCollisionExit2D reach the other
        /// sides while the destroyed objects can still be read. The engine calls it before marking them destroyed;
        /// without that call the next step still sends the exits, with the destroyed colliders.
        /// </summary>
        internal static void Destroying(Object obj) {
            HashSet<GameObject> dying = new HashSet<GameObject>(ReferenceEqualityComparer.Instance);
            Collider2D single = obj as Collider2D;
            GameObject go = obj as GameObject;
            if (go is not null) {
                List<GameObject> all = new List<GameObject>();
                GameObject.Flatten(go, all);
                foreach (GameObject g in all) {
                    dying.Add(g);
                }
            } else if (single is null) {
                return;
            }
            List<KeyValuePair<PairKey, Contact>> ended = new List<KeyValuePair<PairKey, Contact>>();
            foreach (KeyValuePair<PairKey, Contact> entry in contacts) {
                Contact c = entry.Value;
                bool hit = single is not null
                    ? ReferenceEquals(c.a, single) || ReferenceEquals(c.b, single)
                    : dying.Contains(c.a.m_GameObject) || dying.Contains(c.b.m_GameObject);
                if (hit) {
                    ended.Add(entry);
                }
            }
            foreach (KeyValuePair<PairKey, Contact> entry in ended) {
                contacts.Remove(entry.Key);
            }
            foreach (KeyValuePair<PairKey, Contact> entry in ended) {
                Contact c = entry.Value;
                bool aDying = single is not null ? ReferenceEquals(c.a, single) : dying.Contains(c.a.m_GameObject);
                bool bDying = single is not null ? ReferenceEquals(c.b, single) : dying.Contains(c.b.m_GameObject);
                if (c.trigger) {
                    if (!bDying) Send(c.b, "OnTriggerExit2D", c.a);
                    if (!aDying) Send(c.a, "OnTriggerExit2D", c.b);
                } else {
                    if (!bDying) Send(c.b, "OnCollisionExit2D", MakeCollision(c.b, c.a));
                    if (!aDying) Send(c.a, "OnCollisionExit2D", MakeCollision(c.a, c.b));
                }
            }
        }

        /// <summary>Sends the enter or exit message of a contact to both sides.</summary>
        private static void Dispatch(Contact c, bool enter) {
            if (c.trigger) {
                string message = enter ? "OnTriggerEnter2D" : "OnTriggerExit2D";
                Send(c.a, message, c.b);
                Send(c.b, message, c.a);
            } else {
                string message = enter ? "OnCollisionEnter2D" : "OnCollisionExit2D";
                Send(c.a, message, MakeCollision(c.a, c.b));
                Send(c.b, message, MakeCollision(c.b, c.a));
            }
        }

        private static Collision2D MakeCollision(Collider2D self, Collider2D other) {
            return new Collision2D {
                collider = other,
                otherCollider = self,
                rigidbody = other ? other.attachedRigidbody : null,
                gameObject = other.m_GameObject
            };
        }

        /// <summary>
        /// Calls a message on the scripts of the collider's object and, as Unity does, on those of its
        /// rigidbody's object when that is another one; destroyed or inactive objects get nothing.
        /// </summary>
        private static void Send(Collider2D self, string message, object argument) {
            if (!self) {
                return;
            }
            GameObject own = self.gameObject;
            Rigidbody2D body = self.attachedRigidbody;
            if (own && own.activeInHierarchy) {
                MonoBehaviour.CallMessage(own, message, argument);
            }
            if (body) {
                GameObject bodyObject = body.gameObject;
                if (!ReferenceEquals(bodyObject, own) && bodyObject && bodyObject.activeInHierarchy) {
                    MonoBehaviour.CallMessage(bodyObject, message, argument);
                }
            }
        }

        /// <summary>True when the collider is alive, enabled and on an object active in the hierarchy.</summary>
        internal static bool IsLive(Collider2D c) {
            return c && c.enabled && c.gameObject && c.gameObject.activeInHierarchy;
        }

        /// <summary>Game objects of the loaded scenes that are active in the hierarchy.</summary>
        private static IEnumerable<GameObject> LiveObjects() {
            foreach (GameObject go in GameObject.AllLive) {
                if (go && go.activeInHierarchy) {
                    yield return go;
                }
            }
        }

        /// <summary>The enabled colliders of the active objects.</summary>
        private static List<Collider2D> LiveColliders() {
            List<Collider2D> list = new List<Collider2D>();
            foreach (GameObject go in LiveObjects()) {
                foreach (Component component in go.m_Components) {
                    if (component is Collider2D c && !c.m_Destroyed && c.enabled) {
                        list.Add(c);
                    }
                }
            }
            return list;
        }

        /// <summary>True when the point lies inside the shape.</summary>
        internal static bool ShapeContains(Collider2D.Shape s, float x, float y) {
            float dx = x - s.cx, dy = y - s.cy;
            if (s.circle) {
                return dx * dx + dy * dy <= s.hx * s.hx;
            }
            return Math.Abs(dx) <= s.hx && Math.Abs(dy) <= s.hy;
        }

        /// <summary>True when two shapes overlap, or come within <paramref name="margin"/> of each other.</summary>
        internal static bool ShapesOverlap(Collider2D.Shape a, Collider2D.Shape b, float margin) {
            if (a.circle && b.circle) {
                float dx = a.cx - b.cx, dy = a.cy - b.cy, r = a.hx + b.hx + margin;
                return dx * dx + dy * dy < r * r;
            }
            if (!a.circle && !b.circle) {
                return Math.Abs(a.cx - b.cx) < a.hx + b.hx + margin && Math.Abs(a.cy - b.cy) < a.hy + b.hy + margin;
            }
            Collider2D.Shape circle = a.circle ? a : b;
            Collider2D.Shape box = a.circle ? b : a;
            float nx = Math.Clamp(circle.cx, box.cx - box.hx, box.cx + box.hx);
            float ny = Math.Clamp(circle.cy, box.cy - box.hy, box.cy + box.hy);
            float ex = circle.cx - nx, ey = circle.cy - ny, rr = circle.hx + margin;
            return ex * ex + ey * ey < rr * rr;
        }

        /// <summary>An unordered pair of colliders compared by reference (destroyed ones included).</summary>
        private readonly struct PairKey : IEquatable<PairKey> {
            private readonly Collider2D first, second;

            public PairKey(Collider2D a, Collider2D b) {
                if (RuntimeHelpers.GetHashCode(a) <= RuntimeHelpers.GetHashCode(b)) {
                    first = a;
                    second = b;
                } else {
                    first = b;
                    second = a;
                }
            }

            public bool Equals(PairKey other) {
                return (ReferenceEquals(first, other.first) && ReferenceEquals(second, other.second))
                    || (ReferenceEquals(first, other.second) && ReferenceEquals(second, other.first));
            }

            public override bool Equals(object obj) {
                return obj is PairKey other && Equals(other);
            }

            public override int GetHashCode() {
                return RuntimeHelpers.GetHashCode(first) ^ RuntimeHelpers.GetHashCode(second);
            }
        }
    }
}
