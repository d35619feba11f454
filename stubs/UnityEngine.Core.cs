// Stand-in for the Unity engine's object model and frame loop (UnityEngine): a plain replacement so the
// plug-in builds and runs without the engine. Time advances only by the steps that EngineLoop.Frame is given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }

    public enum FindObjectsInactive { Exclude, Include }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }

        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }

        public Type m_Type0;
    }

    public class Object
    {
        private static int s_nextId = 1;
        [NonSerialized] internal int m_id = s_nextId++;
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] internal bool m_destroyQueued;
        [NonSerialized] private string m_name = "";

        public string name
        {
            get => this is Component c && c.m_gameObject != null ? c.m_gameObject.name : m_name;
            set
            {
                if (this is Component c && c.m_gameObject != null)
                {
                    c.m_gameObject.name = value;
                    return;
                }
                m_name = value ?? "";
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_id;

        public override string ToString() => name;

        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && m_destroyed);

        public override int GetHashCode() => m_id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => obj != null;

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.m_destroyed || obj.m_destroyQueued)
            {
                return;
            }
            obj.m_destroyQueued = t <= 0f;
            EngineLoop.QueueDestroy(obj, Time.time + Mathf.Max(0f, t));
        }

        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                go.transform.root.gameObject.m_keepOnLoad = true;
            }
        }

        public static T Instantiate<T>(T original) where T : Object => (T)EngineLoop.Clone(original, null, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)EngineLoop.Clone(original, null, null, parent);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)EngineLoop.Clone(original, null, null, parent, instantiateInWorldSpace);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)EngineLoop.Clone(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)EngineLoop.Clone(original, position, rotation, parent);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        /// <summary>
        /// The sort mode is never used, so results come in the order objects were registered, even
        /// for InstanceID, which Unity sorts by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return EngineLoop.LiveObjects<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object => EngineLoop.LiveObjects<T>(false).FirstOrDefault();
    }

    public class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal bool m_asset;
        [NonSerialized] internal bool m_keepOnLoad;
        [NonSerialized] private bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_asset = EngineLoop.CreatingAssets;
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            Transform transform = (Transform)Activator.CreateInstance(transformType, true);
            transform.m_gameObject = this;
            m_components.Add(transform);
            EngineLoop.Register(this);
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
            {
                AddComponent(type);
            }
        }

        public Transform transform => (Transform)m_components[0];

        public GameObject gameObject => this;

        /// <summary>
        /// Any int is kept here, whereas Unity accepts only layers 0 to 31 and reports an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is stored, so an undefined tag never fails here, unlike Unity, where
        /// assigning a tag that is not defined throws a UnityException.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (m_activeSelf == value)
            {
                return;
            }
            bool wasActive = activeInHierarchy;
            m_activeSelf = value;
            EngineLoop.ActiveChanged(this, wasActive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent required in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(required.m_Type0) == null)
                {
                    AddComponent(required.m_Type0);
                }
            }
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.m_gameObject = this;
            m_components.Add(component);
            EngineLoop.ComponentAdded(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => !c.m_destroyed && type.IsInstanceOfType(c));

        public Component GetComponent(string type) => m_components.FirstOrDefault(c => !c.m_destroyed && EngineLoop.TypeNamed(c.GetType(), type));

        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed && c is T).Cast<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            EngineLoop.Collect(this, includeInactive, typeof(T), result);
            return result.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            EngineLoop.Collect(this, includeInactive, typeof(T), results);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive = false) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            List<Component> result = new List<Component>();
            EngineLoop.Collect(this, includeInactive, type, result);
            return result.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                {
                    continue;
                }
                T found = t.gameObject.GetComponent<T>();
                if (found != null && !(found is Object o && o == null))
                {
                    return found;
                }
            }
            return default;
        }

        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Component found = t.gameObject.GetComponent(type);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject?.transform;

        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public bool CompareTag(string tag) => gameObject.CompareTag(tag);

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public Component GetComponent(string type) => gameObject.GetComponent(type);

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(List<T> results) => gameObject.GetComponentsInChildren(results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);

        public Component GetComponentInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentInChildren(type, includeInactive);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentsInChildren(type, includeInactive);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);

        public Component GetComponentInParent(Type type) => gameObject.GetComponentInParent(type);
    }

    public class Behaviour : Component
    {
        [NonSerialized] private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value)
                {
                    return;
                }
                m_enabled = value;
                EngineLoop.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => m_enabled && !m_destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds) { Seconds = seconds; }

        internal float Seconds { get; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; protected set; } = true;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal MonoBehaviour m_owner;
        internal float m_waitUntil;
        internal object m_waitFor;
        internal bool m_done;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutine(routine);

        /// <summary>
        /// When the type has no method of that name, Send returns without a word, whereas Unity
        /// logs an error that the method couldn't be called.
        /// </summary>
        public void Invoke(string methodName, float time) => StartCoroutine(EngineLoop.InvokeLater(this, methodName, time));
    }

    public static class Time
    {
        internal static bool s_inFixedStep;

        public static float time => s_inFixedStep ? fixedTime : frameTime;

        public static float deltaTime => s_inFixedStep ? fixedDeltaTime : frameDeltaTime;

        public static float fixedTime { get; internal set; }

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float unscaledTime => frameTime;

        public static int frameCount { get; internal set; }

        internal static float frameTime;

        internal static float frameDeltaTime;
    }

    /// <summary>The engine's player loop: the host and the tests call Frame with the game time that a frame takes.</summary>
    public static class EngineLoop
    {
        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> s_awoken = new HashSet<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> s_started = new HashSet<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float when)> s_destroyQueue = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> s_orders = new Dictionary<Type, int>();
        private static float s_fixedAccumulator;

        internal static bool CreatingAssets;

        /// <summary>Runs after FixedUpdate on each fixed step: the game's own per-step work, then the physics.</summary>
        public static event Action<float> FixedStep;

        public static void Frame(float deltaTime)
        {
            FlushDestroys();
            Time.frameDeltaTime = deltaTime;
            Time.frameTime += deltaTime;
            Time.frameCount++;
            s_fixedAccumulator += deltaTime;
            // The number of fixed steps per frame has no cap: Frame(1f) with the 0.02 step runs
            // about 50 FixedUpdate and physics steps in a row. Unity limits this catch-up through
            // Time.maximumDeltaTime.
            while (s_fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                s_fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.s_inFixedStep = true;
                try
                {
                    RunStarts();
                    Broadcast("FixedUpdate");
                    FixedStep?.Invoke(Time.fixedDeltaTime);
                    Physics.Step(Time.fixedDeltaTime);
                    RunCoroutines(fixedStep: true);
                }
                finally
                {
                    Time.s_inFixedStep = false;
                }
            }
            RunStarts();
            Broadcast("Update");
            RunCoroutines(fixedStep: false);
            Broadcast("LateUpdate");
            FlushDestroys();
        }

        /// <summary>Destroys every scene object but those kept across loads, for a new world.</summary>
        public static void Reset()
        {
            foreach (GameObject go in s_objects.ToList())
            {
                if (!go.m_asset && !go.transform.root.gameObject.m_keepOnLoad)
                {
                    DestroyNow(go);
                }
            }
            s_coroutines.RemoveAll(c => c.m_owner == null);
            s_destroyQueue.RemoveAll(d => d.obj == null);
            FixedStep = null;
        }

        internal static void Register(GameObject go) => s_objects.Add(go);

        internal static IEnumerable<T> LiveObjects<T>(bool includeInactive, bool includeAssets = false) where T : Object
        {
            foreach (GameObject go in s_objects.ToList())
            {
                if (go.m_destroyed || (go.m_asset && !includeAssets) || (!includeInactive && !go.activeInHierarchy && !go.m_asset))
                {
                    continue;
                }
                if (go is T self)
                {
                    yield return self;
                }
                foreach (Component c in go.m_components.ToList())
                {
                    if (c is T t && !c.m_destroyed && (includeInactive || !(c is Behaviour b) || b.enabled))
                    {
                        yield return t;
                    }
                }
            }
        }

        internal static bool TypeNamed(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                if (t.Name == name || t.FullName == name)
                {
                    return true;
                }
            }
            return false;
        }

        internal static void Collect<T>(GameObject go, bool includeInactive, Type type, List<T> result)
        {
            if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy && !go.m_asset))
            {
                return;
            }
            foreach (Component c in go.m_components)
            {
                if (!c.m_destroyed && type.IsInstanceOfType(c))
                {
                    result.Add((T)(object)c);
                }
            }
            foreach (Transform child in go.transform.m_children.ToList())
            {
                Collect(child.gameObject, includeInactive, type, result);
            }
        }

        private static bool Live(GameObject go) => !go.m_asset && go.activeInHierarchy;

        internal static void ComponentAdded(Component component)
        {
            if (component is MonoBehaviour mb)
            {
                s_behaviours.Add(mb);
                if (Live(component.gameObject))
                {
                    Awake(mb);
                }
            }
        }

        private static void Awake(MonoBehaviour mb)
        {
            if (s_awoken.Add(mb))
            {
                Send(mb, "Awake");
            }
            if (mb.enabled && !mb.m_destroyed && Live(mb.gameObject))
            {
                Send(mb, "OnEnable");
            }
        }

        internal static void EnabledChanged(Behaviour behaviour)
        {
            if (behaviour is MonoBehaviour mb && behaviour.gameObject != null && Live(behaviour.gameObject) && s_awoken.Contains(mb))
            {
                Send(mb, mb.enabled ? "OnEnable" : "OnDisable");
            }
        }

        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            if (go.m_asset || wasActive == go.activeInHierarchy)
            {
                return;
            }
            List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
            Collect(go, true, typeof(MonoBehaviour), behaviours);
            foreach (MonoBehaviour mb in behaviours)
            {
                // Only what sits on an active branch below the changed object changes with it.
                if (!ActiveBelow(mb.gameObject, go))
                {
                    continue;
                }
                if (go.activeInHierarchy)
                {
                    Awake(mb);
                }
                else if (mb.enabled && s_awoken.Contains(mb))
                {
                    Send(mb, "OnDisable");
                    StopCoroutines(mb);
                }
            }
        }

        private static bool ActiveBelow(GameObject child, GameObject top)
        {
            for (Transform t = child.transform; t != top.transform; t = t.parent)
            {
                if (!t.gameObject.activeSelf)
                {
                    return false;
                }
            }
            return true;
        }

        internal static MethodInfo Message(Type type, string name)
        {
            if (!s_messages.TryGetValue((type, name), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length <= 1);
                }
                s_messages[(type, name)] = method;
            }
            return method;
        }

        internal static void Send(MonoBehaviour mb, string name, object argument = null)
        {
            MethodInfo method = Message(mb.GetType(), name);
            if (method == null)
            {
                return;
            }
            object[] args = method.GetParameters().Length == 0 ? Array.Empty<object>() : new[] { argument };
            object result;
            try
            {
                result = method.Invoke(mb, args);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
                return;
            }
            if (result is IEnumerator routine)
            {
                StartCoroutine(mb, routine);
            }
        }

        /// <summary>Sends a message to every enabled behaviour on the object, as the physics does for collisions.</summary>
        public static void SendToObject(GameObject go, string name, object argument)
        {
            if (go == null)
            {
                return;
            }
            foreach (MonoBehaviour mb in go.m_components.OfType<MonoBehaviour>().ToList())
            {
                if (mb.isActiveAndEnabled)
                {
                    Send(mb, name, argument);
                }
            }
        }

        private static int Order(MonoBehaviour mb)
        {
            Type type = mb.GetType();
            if (!s_orders.TryGetValue(type, out int order))
            {
                order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
                s_orders[type] = order;
            }
            return order;
        }

        private static List<MonoBehaviour> Active()
        {
            return s_behaviours.Where(mb => !mb.m_destroyed && mb.isActiveAndEnabled && !mb.gameObject.m_asset).OrderBy(Order).ToList();
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in Active())
            {
                if (!mb.m_destroyed && mb.isActiveAndEnabled && s_started.Add(mb))
                {
                    Send(mb, "Start");
                }
            }
        }

        private static void Broadcast(string name)
        {
            foreach (MonoBehaviour mb in Active())
            {
                if (!mb.m_destroyed && mb.isActiveAndEnabled && s_started.Contains(mb))
                {
                    Send(mb, name);
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { m_owner = owner };
            coroutine.m_stack.Push(routine);
            s_coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine != null)
            {
                coroutine.m_done = true;
            }
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_coroutines)
            {
                if (c.m_owner == (object)owner)
                {
                    c.m_done = true;
                }
            }
        }

        private static void RunCoroutines(bool fixedStep)
        {
            foreach (Coroutine c in s_coroutines.ToList())
            {
                if (c.m_done || (c.m_waitFor is WaitForFixedUpdate) != fixedStep)
                {
                    continue;
                }
                if (c.m_owner.m_destroyed || !c.m_owner.gameObject.activeInHierarchy)
                {
                    c.m_done = true;
                    continue;
                }
                if (c.m_waitFor is AsyncOperation op && !op.isDone)
                {
                    continue;
                }
                if (c.m_waitFor is Coroutine inner && !inner.m_done)
                {
                    continue;
                }
                if (Time.time + 1e-5f < c.m_waitUntil)
                {
                    continue;
                }
                Advance(c);
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        private static void Advance(Coroutine c)
        {
            c.m_waitFor = null;
            c.m_waitUntil = 0f;
            while (c.m_stack.Count > 0 && !c.m_done)
            {
                IEnumerator top = c.m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    c.m_done = true;
                    return;
                }
                if (!more)
                {
                    c.m_stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    c.m_stack.Push(nested);
                    continue;
                }
                if (current is WaitForSeconds wait)
                {
                    c.m_waitUntil = Time.time + wait.Seconds;
                }
                c.m_waitFor = current;
                return;
            }
            c.m_done = true;
        }

        internal static IEnumerator InvokeLater(MonoBehaviour owner, string methodName, float delay)
        {
            yield return new WaitForSeconds(delay);
            Send(owner, methodName);
        }

        internal static void QueueDestroy(Object obj, float when) => s_destroyQueue.Add((obj, when));

        private static void FlushDestroys()
        {
            foreach ((Object obj, float when) in s_destroyQueue.ToList())
            {
                if (when <= Time.time + 1e-5f)
                {
                    s_destroyQueue.Remove((obj, when));
                    DestroyNow(obj);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            // Objects marked as assets are destroyed like any other here, whereas Unity refuses to
            // destroy assets unless allowDestroyingAssets is passed.
            if (obj is null || obj.m_destroyed)
            {
                return;
            }
            // Destroying a Transform destroys its whole GameObject in this stub, whereas Unity
            // refuses to destroy a Transform component and logs an error telling the caller to
            // destroy the GameObject instead.
            if (obj is Transform transform)
            {
                obj = transform.gameObject;
            }
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToList())
                {
                    DestroyNow(child.gameObject);
                }
                foreach (Component c in go.m_components.ToList())
                {
                    if (!(c is Transform))
                    {
                        DestroyComponent(c, Live(go));
                    }
                }
                go.m_destroyed = true;
                go.transform.m_destroyed = true;
                go.transform.SetParent(null, true);
                s_objects.Remove(go);
                return;
            }
            if (obj is Component component)
            {
                DestroyComponent(component, component.gameObject != null && Live(component.gameObject));
                component.gameObject?.m_components.Remove(component);
                return;
            }
            obj.m_destroyed = true;
        }

        private static void DestroyComponent(Component c, bool live)
        {
            if (c.m_destroyed)
            {
                return;
            }
            if (c is MonoBehaviour mb)
            {
                if (live && s_awoken.Contains(mb))
                {
                    if (mb.enabled)
                    {
                        Send(mb, "OnDisable");
                    }
                    Send(mb, "OnDestroy");
                }
                StopCoroutines(mb);
                s_behaviours.Remove(mb);
                s_awoken.Remove(mb);
                s_started.Remove(mb);
            }
            if (c is Collider collider)
            {
                Physics.Forget(collider);
            }
            c.m_destroyed = true;
        }

        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation, Transform parent, bool worldSpace = false)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Only GameObjects and Components can be cloned, so any other Object reaches the throw
            // below, whereas Unity's Instantiate also clones other objects such as a
            // ScriptableObject.
            if (source == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            bool assets = CreatingAssets;
            CreatingAssets = true;
            GameObject copy;
            try
            {
                copy = CloneTree(source, map);
                foreach (KeyValuePair<Object, Object> pair in map)
                {
                    if (pair.Key is Component from && !(from is Transform))
                    {
                        CopyFields(from, (Component)pair.Value, map);
                    }
                }
            }
            finally
            {
                CreatingAssets = assets;
            }
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, worldSpace);
            if (position.HasValue)
            {
                copy.transform.position = position.Value;
            }
            if (rotation.HasValue)
            {
                copy.transform.rotation = rotation.Value;
            }
            Wake(copy, assets);
            return original is Component ? map[original] : copy;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            if (!source.activeSelf)
            {
                copy.SetActive(false);
            }
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.m_components)
            {
                if (c is Transform || c.m_destroyed)
                {
                    continue;
                }
                Component clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.m_gameObject = copy;
                copy.m_components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform.m_children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static void Wake(GameObject copy, bool asAsset)
        {
            List<Transform> transforms = new List<Transform>();
            Collect(copy, true, typeof(Transform), transforms);
            foreach (Transform t in transforms)
            {
                t.gameObject.m_asset = asAsset;
            }
            foreach (Transform t in transforms)
            {
                foreach (Component c in t.gameObject.m_components.ToList())
                {
                    if (c is MonoBehaviour mb)
                    {
                        s_behaviours.Add(mb);
                    }
                }
            }
            foreach (Transform t in transforms)
            {
                foreach (MonoBehaviour mb in t.gameObject.m_components.OfType<MonoBehaviour>().ToList())
                {
                    if (!mb.m_destroyed && Live(t.gameObject))
                    {
                        Awake(mb);
                    }
                }
            }
        }

        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        private static FieldInfo[] Fields(Type type)
        {
            if (!s_fields.TryGetValue(type, out FieldInfo[] fields))
            {
                List<FieldInfo> list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                {
                    // Every instance field is copied unless it is NonSerialized, readonly or of a
                    // delegate type, and this includes private fields. Unity's Instantiate copies
                    // only public and SerializeField fields, so other private fields in a Unity
                    // clone keep their initial values.
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsNotSerialized && !f.IsInitOnly && !typeof(Delegate).IsAssignableFrom(f.FieldType)));
                }
                fields = list.ToArray();
                s_fields[type] = fields;
            }
            return fields;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo field in Fields(from.GetType()))
            {
                field.SetValue(to, CopyValue(field.GetValue(from), map, 0));
            }
            if (from is Behaviour b)
            {
                ((Behaviour)to).enabled = b.enabled;
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object obj:
                    return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
                case string _:
                    return value;
                case Array array when depth < 4:
                    Array arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < arrayCopy.Length; i++)
                    {
                        arrayCopy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                    }
                    return arrayCopy;
                case IList list when depth < 4 && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    IList listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                    {
                        listCopy.Add(CopyValue(item, map, depth + 1));
                    }
                    return listCopy;
            }
            Type type = value.GetType();
            // Objects of System types such as Dictionary or HashSet, and any value past depth 4,
            // are shared by reference with the original. Unity does not serialize dictionaries, so
            // its clone keeps its own initial value, and its nesting limit is 10 levels.
            if (depth < 4 && type.IsClass && type.IsSerializable && type.Namespace?.StartsWith("System") != true)
            {
                object copy = Activator.CreateInstance(type, true);
                foreach (FieldInfo field in Fields(type))
                {
                    field.SetValue(copy, CopyValue(field.GetValue(value), map, depth + 1));
                }
                return copy;
            }
            return value;
        }
    }

    public static class Debug
    {
        /// <summary>
        /// The exception goes to standard error, not to the Unity console or player log.
        /// </summary>
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}
