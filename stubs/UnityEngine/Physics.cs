// Stand-in for the UnityEngine engine (not the real engine): box colliders, ray casts against
// them, and the character controller's plain move. No physics simulation.
namespace UnityEngine
{
    public class Collider : Component
    {
        /// <summary>
        /// Always true and read-only here; Unity lets scripts set a collider's enabled.
        /// </summary>
        public bool enabled { get; } = true;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class CharacterController : Collider
    {
        /// <summary>
        /// Adds the motion with no collision, unlike Unity's Move, which stops at and slides along
        /// colliders.
        /// </summary>
        public void Move(Vector3 motion) { transform.position = transform.position + motion; }
    }

    public sealed class Rigidbody : Component
    {
        public bool freezeRotation { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>The nearest enabled box collider on an active object of a masked layer within maxDistance.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = new RaycastHit();
            float best = maxDistance;
            bool found = false;
            // Only box colliders are tested; Unity's Raycast hits every collider type.
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                float t;
                if (Intersect(box, ray, out t) && t <= best)
                {
                    best = t;
                    found = true;
                    hitInfo = new RaycastHit { point = ray.GetPoint(t), distance = t, collider = box };
                }
            }
            return found;
        }

        static bool Intersect(BoxCollider box, Ray ray, out float hit)
        {
            Vector3 o = box.transform.InverseTransformPoint(ray.origin);
            Vector3 d = box.transform.InverseTransformPoint(ray.origin + ray.direction) - o;
            Vector3 min = box.center - box.size * 0.5f, max = box.center + box.size * 0.5f;
            float near = 0f, far = float.MaxValue;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, mins = { min.x, min.y, min.z }, maxs = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (System.Math.Abs(ds[i]) < 1e-9f)
                {
                    if (os[i] < mins[i] || os[i] > maxs[i]) { hit = 0; return false; }
                    continue;
                }
                float t1 = (mins[i] - os[i]) / ds[i], t2 = (maxs[i] - os[i]) / ds[i];
                near = Mathf.Max(near, Mathf.Min(t1, t2));
                far = Mathf.Min(far, Mathf.Max(t1, t2));
            }
            hit = near;
            return near <= far;
        }
    }
}
