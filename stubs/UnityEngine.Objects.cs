// Stand-in for the Unity engine's objects (UnityEngine): the engine's null rules, copies, game
// objects with their components, and the transform hierarchy, written from what the plug-in and the
// example call. Unlike the engine, Destroy takes effect at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private string m_name = "";
        private bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value; }
        public HideFlags hideFlags { get; set; }

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;

        // A destroyed object is false and equal to null, as in the engine.
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!Alive(a) && !Alive(b));
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// For a component this clones only the component, which still points at the original game
        /// object; Unity instead copies the component's whole game object and returns the matching
        /// component on the copy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy();

        /// <summary>A copy of the object with its children, put under the parent with its local place kept.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // Unlike Unity, the copy keeps the original's name without a "(Clone)" suffix, and no
            // Awake or OnEnable is sent to its components.
            var copy = (GameObject)original.Copy();
            copy.transform.SetParent(parent);
            return copy;
        }

        public static void Destroy(Object obj)
        {
            if (obj) obj.OnDestroyed();
        }

        protected virtual Object Copy() => Shallow();

        internal Object Shallow() => (Object)MemberwiseClone();

        private protected virtual void OnDestroyed() => m_destroyed = true;

        /// <summary>Calls a message method such as Awake or OnEnable, whatever its access, as the engine does.</summary>
        internal static void Send(Component target, string message)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(target, null);
                    return;
                }
            }
        }
    }

    public class GameObject : Object
    {
        private List<Component> m_components = new List<Component>();

        /// <summary>With RectTransform among the types, the object gets a RectTransform in place of its Transform.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components.Where(type => type != typeof(RectTransform))) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // Only Awake is sent here; Unity also calls OnEnable at once when the component is a
            // behaviour on an active object.
            Send(component, "Awake");
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            m_components.Add(component);
            if (component is Transform t) transform = t;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        internal IEnumerable<T> GetComponentsOn<T>() => m_components.OfType<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        /// <summary>Turning an object on calls OnEnable on every behaviour that becomes active with it.</summary>
        public void SetActive(bool value)
        {
            var was = activeInHierarchy;
            // Turning an object off sends no OnDisable here, unlike Unity.
            activeSelf = value;
            if (!was && activeInHierarchy) Enable(this);
        }

        private static void Enable(GameObject target)
        {
            foreach (var behaviour in target.m_components.OfType<Behaviour>().ToList()) Send(behaviour, "OnEnable");
            foreach (Transform child in target.transform.m_children.ToList())
                if (child.gameObject.activeSelf) Enable(child.gameObject);
        }

        /// <summary>
        /// No OnDestroy message reaches the components, which Unity sends.
        /// </summary>
        private protected override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (var component in m_components) Destroy(component);
            foreach (var child in transform.m_children.ToList()) Destroy(child.gameObject);
            transform.SetParent(null);
        }

        /// <summary>
        /// Copies the hierarchy and every component; references between the copied parts point into
        /// the copy, and events keep their persistent calls but not their runtime listeners.
        /// </summary>
        protected override Object Copy()
        {
            var copies = new Dictionary<Object, Object>();
            var copy = CopyTree(this, copies);
            foreach (var component in copies.Values.OfType<Component>().Where(c => !(c is Transform)))
            {
                for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var value = field.GetValue(component);
                        if (value is Object o && copies.TryGetValue(o, out var mapped)) field.SetValue(component, mapped);
                        else if (value is Events.UnityEventBase e) field.SetValue(component, e.Copy());
                    }
            }
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> copies)
        {
            var copy = (GameObject)source.Shallow();
            copies[source] = copy;
            copy.m_components = new List<Component>();
            foreach (var component in source.m_components)
            {
                // Every field is copied as it stands, so a list or array field ends up shared by
                // original and copy, whereas Unity gives the copy its own through serialization.
                var clone = (Component)component.Shallow();
                copies[component] = clone;
                copy.Attach(clone);
            }
            copy.transform.m_parent = null;
            copy.transform.m_children = new List<Transform>();
            foreach (var child in source.transform.m_children) CopyTree(child.gameObject, copies).transform.SetParent(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var at = transform; at != null; at = at.parent)
            {
                var found = at.gameObject.GetComponent<T>();
                if (found != null && (includeInactive || at.gameObject.activeInHierarchy)) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform at, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !at.gameObject.activeInHierarchy) return;
            found.AddRange(at.gameObject.GetComponentsOn<T>());
            foreach (var child in at.m_children) Collect(child, includeInactive, found);
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();

        public virtual Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => m_parent;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Math.Min(Math.Max(index, 0), m_parent.m_children.Count), this);
        }

        /// <summary>Moves the transform under a parent, keeping its local values, as SetParent(parent, false) does in the engine.</summary>
        public void SetParent(Transform parent)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }

        public IEnumerator GetEnumerator() => m_children.GetEnumerator();

        public Quaternion rotation => m_parent ? m_parent.rotation * localRotation : localRotation;
        public Vector3 up => rotation * Vector3.up;
        // Lossy as in the engine: the scales are multiplied as though nothing were rotated.
        public Vector3 lossyScale => m_parent ? Vector3.Scale(m_parent.lossyScale, localScale) : localScale;

        public Vector3 position
        {
            get => m_parent ? m_parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = m_parent ? m_parent.InverseTransformPoint(value) : value;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var inParent = localRotation * Vector3.Scale(localScale, point) + localPosition;
            return m_parent ? m_parent.TransformPoint(inParent) : inParent;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var inParent = m_parent ? m_parent.InverseTransformPoint(point) : point;
            var turned = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(turned.x / localScale.x, turned.y / localScale.y, turned.z / localScale.z);
        }
    }
}
