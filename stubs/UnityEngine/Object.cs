// Stand-in for the Unity engine's object model: objects, game objects, components, transforms and
// scripts. Destroy acts at once, where the engine waits for the end of the frame.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b) => IsGone(a) ? IsGone(b) : !IsGone(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        static bool IsGone(Object obj) => ReferenceEquals(obj, null) || obj.destroyed;

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.destroyed = true;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        /// <summary>
        /// Copied scripts get no Awake here, while Unity runs Awake on the scripts of an active
        /// copy.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            GameObject copy = original.Copy();
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, worldPositionStays);
            return copy;
        }
    }

    public enum PrimitiveType { Quad }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            all.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here: scripts get no OnEnable or OnDisable, as they do in Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshFilter>();
            primitive.AddComponent<MeshRenderer>();
            primitive.AddComponent<Collider>();
            return primitive;
        }

        /// <summary>
        /// Awake is sent at once even on an inactive object, and no OnEnable follows. Unity waits
        /// until the object is active and then calls both.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = Attach(new T());
            // The engine gives every particle system its renderer.
            if (component is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent<ParticleSystemRenderer>();
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() where T : Component => components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform) child.gameObject.Collect(found, includeInactive);
        }

        T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        // The copy's components are its own, settings included, and so are its children.
        internal GameObject Copy()
        {
            GameObject copy = new GameObject(name) { layer = layer, active = active };
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (Component component in components)
                if (component != transform) copy.Attach(component.Clone());
            foreach (Transform child in transform) child.gameObject.Copy().transform.SetParent(copy.transform, false);
            return copy;
        }

        internal override void OnDestroyed()
        {
            // Scripts hear OnDestroy first; the transform then takes the children with it.
            foreach (Component component in components.ToArray())
                if (component != transform) Destroy(component);
            Destroy(transform);
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// The copy is shallow: reference fields, including a script's pending InvokeRepeating
        /// list, stay shared with the original. References into the copied hierarchy are not
        /// redirected to the copy, as Unity does.
        /// </summary>
        internal virtual Component Clone() => (Component)MemberwiseClone();

        internal override void OnDestroyed()
        {
            gameObject.components.Remove(this);
        }
    }

    public sealed class Transform : Component, IEnumerable
    {
        readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        // Local values are kept either way: the plug-in and the game's stand-in pass false.
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parent)
                if (t == ancestor) return true;
            return false;
        }

        // Walks a copy, so a caller may destroy children on the way.
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (Transform child in this) Destroy(child.gameObject);
            SetParent(null, false);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Turning this on or off sends no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        sealed class Repeat
        {
            public string methodName;
            public float next;
            public float rate;
        }

        readonly List<Repeat> repeats = new List<Repeat>();

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            repeats.Add(new Repeat { methodName = methodName, next = Time.time + time, rate = repeatRate });
        }

        // Messages reach private methods by name, as the engine's do.
        internal void Send(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }

        internal void RunFrame()
        {
            foreach (Repeat repeat in repeats)
                for (; repeat.next <= Time.time && this != null; repeat.next += repeat.rate) Send(repeat.methodName);
            if (this != null) Send("Update");
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            Send("OnDestroy");
        }
    }
}
