// Stand-in for the UnityEngine engine (not the real engine): objects, game objects, components,
// transforms, coroutines and the engine's frame loop (Player), which the host program drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Only a null reference converts to false in this stub. In Unity, an object that has been
        /// destroyed also tests false.
        /// </summary>
        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null); }

        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
        public static Object FindObjectOfType(Type type)
        {
            Object[] found = FindObjectsOfType(type);
            return found.Length > 0 ? found[0] : null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object { return Array.ConvertAll(FindObjectsOfType(typeof(T)), o => (T)o); }
        /// <summary>
        /// This stub searches only components on active game objects, so a search for
        /// typeof(GameObject) finds nothing. In Unity, FindObjectsOfType can also return
        /// GameObjects.
        /// </summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject go in GameObject.scene.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (type.IsInstanceOfType(c)) found.Add(c);
            return found.ToArray();
        }

        /// <summary>Copies a game object with its components and children; a component copies its owner.</summary>
        public static Object Instantiate(Object original)
        {
            GameObject go = original is Component ? ((Component)original).gameObject : original as GameObject;
            // An object that is neither a component nor a game object is copied shallowly here,
            // and its name gets no "(Clone)" suffix. Unity appends "(Clone)" to the name of any
            // object it instantiates.
            if (go == null) return (Object)original.MemberwiseClone();
            GameObject copy = GameObject.CloneTree(go, null);
            copy.name = go.name + "(Clone)";
            copy.transform.localPosition = go.transform.position;
            copy.transform.localRotation = go.transform.rotation;
            Player.Activate(copy);
            // The copy's first component of the original's type is returned here. If the owner has
            // two or more components of that type, this may not be the one that corresponds to the
            // original, which is the one Unity returns.
            return original is Component ? (Object)copy.GetComponent(original.GetType()) : copy;
        }

        internal Object Clone() { return (Object)MemberwiseClone(); }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            scene.Add(this);
            Transform t = new Transform();
            t.gameObject = this;
            components.Add(t);
            transform = t;
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value)
        {
            if (value == active) return;
            bool was = activeInHierarchy;
            active = value;
            if (activeInHierarchy && !was) Player.Activate(this);
            else if (was && !activeInHierarchy) Player.Deactivate(this, true);
        }

        /// <summary>
        /// Only an exact name is matched here. Unity's GameObject.Find also accepts a '/'-separated
        /// hierarchy path.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in scene)
                if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            SerializationDefaults(c);
            components.Add(c);
            // Awake and OnEnable run here only after Player.Load has been called, because Wake
            // ignores calls made before then. Unity calls them during AddComponent.
            if (activeInHierarchy) Player.Wake(c);
            return c;
        }

        /// <summary>Unity's serializer gives a new component "" for a null public string and an empty list for a null public List.</summary>
        static void SerializationDefaults(Component c)
        {
            foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (f.GetValue(c) != null) continue;
                if (f.FieldType == typeof(string)) f.SetValue(c, "");
                else if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>)) f.SetValue(c, Activator.CreateInstance(f.FieldType));
            }
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (Component c in components)
                if (c.GetType().Name == type) return c;
            return null;
        }
        public T GetComponentInChildren<T>()
        {
            T[] all = GetComponentsInChildren<T>();
            return all.Length > 0 ? all[0] : default(T);
        }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components)
                if (c is T) found.Add((T)(object)c);
            foreach (Transform child in transform.children)
                child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>
        /// A message that no component handles is silently dropped here. With Unity's default
        /// RequireReceiver option, that case logs an error.
        /// </summary>
        public void SendMessage(string methodName) { SendMessage(methodName, null); }
        public void SendMessage(string methodName, object value)
        {
            foreach (Component c in components.ToArray())
            {
                if (!(c is MonoBehaviour)) continue;
                MethodInfo m = c.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (m == null) continue;
                Player.Invoke(c, m, m.GetParameters().Length == 0 ? null : new[] { value });
            }
        }

        internal static GameObject CloneTree(GameObject source, Transform parent)
        {
            GameObject copy = new GameObject(source.name);
            copy.layer = source.layer;
            copy.active = source.active;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                // MemberwiseClone leaves reference fields, such as lists or references to objects
                // in the source tree, pointing at the original's objects. Unity's Instantiate
                // gives the copy its own serialized values and remaps references within the cloned
                // hierarchy to the copies.
                Component cc = (Component)c.Clone();
                cc.gameObject = copy;
                MonoBehaviour mb = cc as MonoBehaviour;
                if (mb != null) mb.ResetLifecycle();
                copy.components.Add(cc);
            }
            foreach (Transform child in source.transform.children.ToArray())
                CloneTree(child.gameObject, copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(string type) { return gameObject.GetComponent(type); }
        public T[] GetComponentsInChildren<T>() { return gameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (value == isEnabled) return;
                isEnabled = value;
                MonoBehaviour mb = this as MonoBehaviour;
                if (mb != null && mb.awake && gameObject.activeInHierarchy)
                    Player.Send(mb, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake, started;
        internal List<Coroutine> coroutines = new List<Coroutine>();

        internal void ResetLifecycle()
        {
            awake = started = false;
            coroutines = new List<Coroutine>();
        }

        /// <summary>
        /// The routine starts here even when its game object is inactive. Unity refuses to start a
        /// coroutine on an inactive game object and logs an error instead.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(routine);
            coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines) c.done = true;
            coroutines.Clear();
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>A running coroutine: resumed by the frame loop after Update, as the engine does.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        int waitFrame;
        float waitUntil;
        Coroutine waitFor;

        internal Coroutine(IEnumerator routine)
        {
            stack.Push(routine);
        }

        internal bool Ready
        {
            get { return !done && Time.frameCount > waitFrame && Time.time >= waitUntil && (waitFor == null || waitFor.done); }
        }

        internal void Step()
        {
            waitFor = null;
            while (stack.Count > 0)
            {
                bool more;
                try { more = stack.Peek().MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                    return;
                }
                if (!more) { stack.Pop(); continue; }
                object current = stack.Peek().Current;
                waitFrame = Time.frameCount;
                waitUntil = 0f;
                if (current is WaitForSeconds) waitUntil = Time.time + ((WaitForSeconds)current).seconds;
                else if (current is Coroutine) waitFor = (Coroutine)current;
                else if (current is IEnumerator) { stack.Push((IEnumerator)current); continue; }
                if (waitFor != null && waitFor.done) { waitFor = null; continue; }
                return;
            }
            done = true;
        }
    }

    public class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 p = position;
            Quaternion r = rotation;
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
            // Only world position and rotation are preserved here, and localScale stays as it was.
            // Unity also adjusts localScale to keep the world scale.
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
            }
            if (wasActive && !gameObject.activeInHierarchy) Player.Deactivate(gameObject, true);
            else if (!wasActive && gameObject.activeInHierarchy) Player.Activate(gameObject);
        }

        public Vector3 position
        {
            get { return parentTransform != null ? parentTransform.TransformPoint(localPosition) : localPosition; }
            set { localPosition = parentTransform != null ? parentTransform.InverseTransformPoint(value) : value; }
        }
        public Quaternion rotation
        {
            get { return parentTransform != null ? parentTransform.rotation * localRotation : localRotation; }
            set { localRotation = parentTransform != null ? Quaternion.Inverse(parentTransform.rotation) * value : value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } }
        public Vector3 localEulerAngles { get { return localRotation.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentTransform != null ? parentTransform.TransformPoint(local) : local;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parentTransform != null ? parentTransform.InverseTransformPoint(p) : p;
            Vector3 v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        /// <summary>Finds a child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string name)
        {
            Transform current = this;
            foreach (string part in name.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                    if (child.name == part) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }
        public Transform FindChild(string name) { return Find(name); }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public readonly float min, max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// The required type is ignored here. Unity adds the required component when a component
        /// carrying this attribute is added.
        /// </summary>
        public RequireComponent(Type type) { }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    /// <summary>
    /// The engine's frame loop, which the host drives: Load wakes the scene (Awake, OnEnable), Frame
    /// runs one frame (Start, FixedUpdate at the fixed step, Update, coroutines, LateUpdate), Quit
    /// sends OnApplicationQuit. Script exceptions are logged and the loop goes on, as in the engine.
    /// </summary>
    public static class Player
    {
        static bool loaded;
        static float fixedAccumulator;

        /// <summary>Empties the scene and resets time and input, for a new scene in the same process.</summary>
        public static void Reset()
        {
            GameObject.scene.Clear();
            loaded = false;
            fixedAccumulator = 0f;
            Time.Reset();
            Input.Reset();
        }

        public static void Load()
        {
            loaded = true;
            foreach (GameObject go in GameObject.scene.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.components.ToArray()) Wake(c);
        }

        public static void Frame(float deltaTime)
        {
            Time.BeginFrame(deltaTime);
            foreach (AudioSource source in Object.FindObjectsOfType<AudioSource>()) source.Advance(deltaTime);
            foreach (MonoBehaviour mb in Running())
                if (!mb.started) { mb.started = true; Send(mb, "Start"); }
            fixedAccumulator += deltaTime;
            // The number of fixed steps per frame has no cap here, so one long frame (for example
            // a deltaTime of 2) runs 100 FixedUpdate calls. Unity limits this with
            // Time.maximumDeltaTime.
            while (fixedAccumulator >= Time.fixedDeltaTime)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.inFixedStep = true;
                foreach (MonoBehaviour mb in Running()) if (mb.started) Send(mb, "FixedUpdate");
                Time.inFixedStep = false;
            }
            foreach (MonoBehaviour mb in Running()) if (mb.started) Send(mb, "Update");
            foreach (GameObject go in GameObject.scene.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.components.ToArray())
                    {
                        MonoBehaviour mb = c as MonoBehaviour;
                        if (mb == null) continue;
                        foreach (Coroutine co in mb.coroutines.ToArray())
                            if (co.Ready) co.Step();
                        mb.coroutines.RemoveAll(co => co.done);
                    }
            foreach (MonoBehaviour mb in Running()) if (mb.started) Send(mb, "LateUpdate");
            Input.EndFrame();
        }

        public static void Quit()
        {
            foreach (GameObject go in GameObject.scene.ToArray())
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour) Send((MonoBehaviour)c, "OnApplicationQuit");
        }

        static List<MonoBehaviour> Running()
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.scene.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (c is MonoBehaviour && ((MonoBehaviour)c).enabled && ((MonoBehaviour)c).awake) list.Add((MonoBehaviour)c);
            return list;
        }

        internal static void Wake(Component c)
        {
            MonoBehaviour mb = c as MonoBehaviour;
            if (!loaded || mb == null) return;
            if (!mb.awake)
            {
                mb.awake = true;
                Send(mb, "Awake");
            }
            if (mb.enabled && mb.gameObject.activeInHierarchy) Send(mb, "OnEnable");
        }

        internal static void Activate(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray()) Wake(c);
            foreach (Transform child in go.transform.children.ToArray()) Activate(child.gameObject);
        }

        internal static void Deactivate(GameObject go, bool root)
        {
            if (!root && !go.activeSelf) return;
            foreach (Component c in go.components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb == null || !mb.awake) continue;
                mb.StopAllCoroutines();
                if (loaded && mb.enabled) Send(mb, "OnDisable");
            }
            foreach (Transform child in go.transform.children.ToArray()) Deactivate(child.gameObject, false);
        }

        internal static void Send(MonoBehaviour mb, string message)
        {
            MethodInfo m = mb.GetType().GetMethod(message, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (m != null) Invoke(mb, m, null);
        }

        internal static void Invoke(object target, MethodInfo m, object[] args)
        {
            try { m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }
}
