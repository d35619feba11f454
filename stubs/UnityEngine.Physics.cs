// Stand-in for the Unity engine's physics (UnityEngine): colliders as world-space boxes, rigidbodies that
// integrate their velocity each fixed step, collision messages for overlapping bounds, and queries against them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        [NonSerialized] private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set => m_enabled = value;
        }

        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>();

        protected virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.one);

        /// <summary>
        /// Every collider, whatever its shape, acts as this world-space box in queries and
        /// contacts, unlike Unity, which uses the true sphere, capsule or mesh.
        /// </summary>
        public Bounds bounds => transform.TransformBounds(LocalBounds);

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

        internal bool Active => !m_destroyed && m_enabled && gameObject != null && gameObject.activeInHierarchy && !gameObject.m_asset;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        protected override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        protected override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        public int direction { get; set; } = 1;

        protected override Bounds LocalBounds
        {
            get
            {
                Vector3 size = Vector3.one * radius * 2f;
                size[direction] = Mathf.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        public bool convex { get; set; }

        protected override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
    }

    public class Rigidbody : Component
    {
        [NonSerialized] private Vector3 m_force;
        [NonSerialized] private Vector3 m_torque;
        [NonSerialized] private bool m_sleeping;

        public Vector3 linearVelocity { get; set; }

        public Vector3 velocity
        {
            get => linearVelocity;
            set => linearVelocity = value;
        }

        public Vector3 angularVelocity { get; set; }

        public float mass { get; set; } = 1f;

        public float angularDamping { get; set; } = 0.05f;

        public bool isKinematic { get; set; }

        public bool useGravity { get; set; } = true;

        public Vector3 centerOfMass { get; set; }

        public Vector3 inertiaTensor { get; set; } = Vector3.one;

        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            m_sleeping = false;
            switch (mode)
            {
                case ForceMode.Force:
                    m_force += force / Mathf.Max(mass, 1e-4f);
                    break;
                case ForceMode.Acceleration:
                    m_force += force;
                    break;
                case ForceMode.Impulse:
                    linearVelocity += force / Mathf.Max(mass, 1e-4f);
                    break;
                default:
                    linearVelocity += force;
                    break;
            }
        }

        public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            m_sleeping = false;
            if (mode == ForceMode.Force || mode == ForceMode.Acceleration)
            {
                // Torque is scaled by mass here, unlike Unity, which scales it by the inertia
                // tensor.
                m_torque += mode == ForceMode.Force ? torque / Mathf.Max(mass, 1e-4f) : torque;
            }
            else
            {
                angularVelocity += mode == ForceMode.Impulse ? torque / Mathf.Max(mass, 1e-4f) : torque;
            }
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        public void WakeUp() => m_sleeping = false;

        /// <summary>
        /// Nothing here ever sets m_sleeping to true, so this always gives false, unlike Unity,
        /// where a body at rest falls asleep.
        /// </summary>
        public bool IsSleeping() => m_sleeping;

        internal void Integrate(float dt)
        {
            if (isKinematic || m_sleeping || m_destroyed || !gameObject.activeInHierarchy || gameObject.m_asset)
            {
                m_force = m_torque = Vector3.zero;
                return;
            }
            if (useGravity)
            {
                m_force += Physics.gravity;
            }
            // No linear damping slows the velocity here, unlike Unity, which applies the body's
            // linear damping each step.
            linearVelocity += m_force * dt;
            angularVelocity = (angularVelocity + m_torque * dt) * Mathf.Clamp01(1f - angularDamping * dt);
            m_force = m_torque = Vector3.zero;
            transform.position += linearVelocity * dt;
            float angle = angularVelocity.magnitude * dt * Mathf.Rad2Deg;
            if (angle > 1e-5f)
            {
                transform.rotation = Quaternion.AngleAxis(angle, angularVelocity.normalized) * transform.rotation;
            }
        }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }

        public Vector3 normal { get; internal set; }

        public Collider thisCollider { get; internal set; }

        public Collider otherCollider { get; internal set; }
    }

    public class Collision
    {
        internal ContactPoint m_contact;

        public Collider collider { get; internal set; }

        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;

        public GameObject gameObject => collider != null ? collider.gameObject : null;

        public Transform transform => collider != null ? collider.transform : null;

        public Vector3 relativeVelocity { get; internal set; }

        /// <summary>
        /// There is always exactly one contact, and GetContact ignores its index, unlike Unity,
        /// which reports each contact point of the pair.
        /// </summary>
        public int contactCount => 1;

        public ContactPoint GetContact(int index) => m_contact;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public Collider collider { get; set; }

        public Transform transform => collider != null ? collider.transform : null;

        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        private static readonly HashSet<(Collider, Collider)> s_ignored = new HashSet<(Collider, Collider)>();
        private static readonly HashSet<(Collider, Collider)> s_touching = new HashSet<(Collider, Collider)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore)
            {
                s_ignored.Add((collider1, collider2));
                s_ignored.Add((collider2, collider1));
            }
            else
            {
                s_ignored.Remove((collider1, collider2));
                s_ignored.Remove((collider2, collider1));
            }
        }

        internal static void Forget(Collider collider)
        {
            s_ignored.RemoveWhere(p => p.Item1 == (object)collider || p.Item2 == (object)collider);
            s_touching.RemoveWhere(p => p.Item1 == (object)collider || p.Item2 == (object)collider);
        }

        private static bool Matches(Collider c, int layerMask, QueryTriggerInteraction triggers)
        {
            return c.Active && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore);
        }

        private static IEnumerable<Collider> All() => Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => c.Active);

        private static bool Ray(Bounds b, Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            // A ray that starts inside a box hits it at distance 0, unlike Unity, whose raycasts
            // do not detect a collider that contains the origin.
            float tMin = 0f, tMax = maxDistance;
            normal = -dir;
            distance = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = origin[axis], d = dir[axis], lo = b.min[axis], hi = b.max[axis];
                if (Mathf.Abs(d) < 1e-8f)
                {
                    if (o < lo || o > hi)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                }
                if (t1 > tMin)
                {
                    // The ray enters through the face that it travels against.
                    tMin = t1;
                    normal = Vector3.zero;
                    normal[axis] = -Mathf.Sign(d);
                }
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax)
                {
                    return false;
                }
            }
            distance = tMin;
            return true;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in All())
            {
                if (Matches(c, layerMask, queryTriggerInteraction) && Ray(c.bounds, origin, dir, maxDistance, out float distance, out Vector3 normal))
                {
                    hits.Add(new RaycastHit { collider = c, distance = distance, point = origin + dir * distance, normal = normal });
                }
            }
            return hits.ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return All().Where(c => Matches(c, layerMask, queryTriggerInteraction) && c.bounds.SqrDistance(position) <= radius * radius).ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] found = All().Where(c => Matches(c, layerMask, queryTriggerInteraction) && SegmentDistance(c.bounds, point0, point1) <= radius).ToArray();
            return Fill(found, results);
        }

        private static float SegmentDistance(Bounds b, Vector3 a, Vector3 c)
        {
            float best = float.MaxValue;
            // The capsule test only samples nine points along the segment, unlike Unity's exact
            // test, so a thin box lying between samples can be missed.
            for (int i = 0; i <= 8; i++)
            {
                best = Mathf.Min(best, Mathf.Sqrt(b.SqrDistance(Vector3.Lerp(a, c, i / 8f))));
            }
            return best;
        }

        private static int Fill<T>(T[] found, T[] results)
        {
            int count = Mathf.Min(found.Length, results.Length);
            Array.Copy(found, results, count);
            return count;
        }

        /// <summary>One fixed step: integrates every rigidbody, then sends collision and trigger messages for overlapping bounds.</summary>
        internal static void Step(float dt)
        {
            foreach (Rigidbody body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                body.Integrate(dt);
            }
            List<Collider> colliders = All().ToList();
            List<Bounds> bounds = colliders.Select(c => c.bounds).ToList();
            List<Rigidbody> bodies = colliders.Select(c => c.attachedRigidbody).ToList();
            HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();
            // Overlapping bodies are never pushed apart or bounced here, and the layer collision
            // matrix is not checked, unlike Unity, which resolves contacts and skips ignored layer
            // pairs.
            for (int i = 0; i < colliders.Count; i++)
            {
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    Collider a = colliders[i], b = colliders[j];
                    Rigidbody ra = bodies[i], rb = bodies[j];
                    if ((ra == null && rb == null) || ra == rb || s_ignored.Contains((a, b)) || !bounds[i].Intersects(bounds[j]))
                    {
                        continue;
                    }
                    touching.Add((a, b));
                }
            }
            foreach ((Collider a, Collider b) in touching)
            {
                Send(a, b, s_touching.Contains((a, b)) ? "Stay" : "Enter");
            }
            foreach ((Collider a, Collider b) in s_touching.ToList())
            {
                if (!touching.Contains((a, b)) && a != null && b != null)
                {
                    Send(a, b, "Exit");
                }
            }
            s_touching.Clear();
            s_touching.UnionWith(touching);
        }

        private static void Send(Collider a, Collider b, string phase)
        {
            if (a.isTrigger || b.isTrigger)
            {
                // Unity also sends OnTriggerStay on each physics step while a trigger overlaps,
                // but this stub sends only Enter and Exit.
                if (phase != "Stay")
                {
                    EngineLoop.SendToObject(BodyObject(a), "OnTrigger" + phase, b);
                    EngineLoop.SendToObject(BodyObject(b), "OnTrigger" + phase, a);
                }
                return;
            }
            Vector3 va = a.attachedRigidbody != null ? a.attachedRigidbody.linearVelocity : Vector3.zero;
            Vector3 vb = b.attachedRigidbody != null ? b.attachedRigidbody.linearVelocity : Vector3.zero;
            Vector3 point = a.bounds.ClosestPoint(b.bounds.center);
            EngineLoop.SendToObject(BodyObject(a), "OnCollision" + phase, MakeCollision(b, a, va - vb, point));
            EngineLoop.SendToObject(BodyObject(b), "OnCollision" + phase, MakeCollision(a, b, vb - va, point));
        }

        private static GameObject BodyObject(Collider c) => c.attachedRigidbody != null ? c.attachedRigidbody.gameObject : c.gameObject;

        private static Collision MakeCollision(Collider other, Collider self, Vector3 relative, Vector3 point)
        {
            Vector3 normal = (self.bounds.center - other.bounds.center).normalized;
            return new Collision
            {
                collider = other,
                relativeVelocity = relative,
                m_contact = new ContactPoint { point = point, normal = normal, thisCollider = self, otherCollider = other },
            };
        }
    }
}
