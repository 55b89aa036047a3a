// Stand-in for the Unity engine: scene objects, components and their lifecycle. The host drives frames through Engine.Step.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => (a is null || a.destroyed) ? (b is null || b.destroyed) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go) return (T)(Object)go.Clone(parent);
            // A component is copied alone, with no GameObject copied around it, unlike Unity,
            // which clones the component's whole GameObject and returns the copied component.
            var copy = (T)original.MemberwiseClone();
            copy.destroyed = false;
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            // As in the engine, the copy is in place before its scripts wake.
            if (original is GameObject go) return (T)(Object)go.Clone(parent, position, rotation);
            return Instantiate(original, parent);
        }

        /// <summary>Destroys now, or after t seconds of engine time.</summary>
        public static void Destroy(Object obj, float t = 0)
        {
            if (t > 0) { Engine.At(Time.time + t, () => Destroy(obj)); return; }
            if (!obj) return;
            // With no delay the object goes at once, running OnDisable and OnDestroy and testing
            // as null straight away, unlike Unity, which destroys it after the frame's Update
            // loop.
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.DestroyNow();
            else obj.destroyed = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>Components of active objects, in the order their objects were made.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.Objects().Where(g => g.activeInHierarchy).SelectMany(g => g.components.ToList()).Where(c => !c.destroyed).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            if (Engine.Running && activeInHierarchy) c.Wake();
            return c;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (!Engine.Running) return;
            foreach (var c in Tree().ToList()) { if (value) c.Wake(); else c.Sleep(); }
        }

        public static GameObject Find(string name) => Engine.Objects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal IEnumerable<Component> Tree() =>
            components.Concat(transform.children.SelectMany(t => t.gameObject.Tree()));

        internal GameObject Clone(Transform parent, Vector3? position = null, Quaternion? rotation = null)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(parent, map);
            if (position != null) copy.transform.SetPositionAndRotation(position.Value, rotation.Value);
            // Fields of the copies that point inside the original now point at the matching copies.
            foreach (var c in map.Values.OfType<Component>().ToList())
                for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
            if (Engine.Running && copy.activeInHierarchy) foreach (var c in copy.Tree().ToList()) c.Wake();
            return copy;
        }

        private GameObject CloneTree(Transform parent, Dictionary<Object, Object> map)
        {
            // Every object in the copied tree gets (Clone) added, unlike Unity, which adds it only
            // to the root's name.
            var copy = new GameObject(name + "(Clone)") { active = active };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            copy.transform.SetParent(parent);
            foreach (var c in components.Where(c => !(c is Transform)))
            {
                var cc = c.CloneFor(copy);
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in transform.children.ToList()) child.gameObject.CloneTree(copy.transform, map);
            return copy;
        }

        internal void DestroyNow()
        {
            foreach (var c in Tree().ToList()) c.DestroyNow();
            foreach (var child in transform.children.ToList()) child.gameObject.destroyed = true;
            transform.SetParent(null);
            destroyed = true;
            Engine.Remove(this);
        }
    }

    public class Component : Object
    {
        internal bool awoken, started, enabledNow;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal Component CloneFor(GameObject owner)
        {
            // MemberwiseClone copies every field, unserialised ones too, and leaves lists and
            // arrays shared with the original, unlike Unity, which copies only serialised data.
            var c = (Component)MemberwiseClone();
            c.gameObject = owner;
            c.awoken = c.started = c.enabledNow = false;
            c.destroyed = false;
            return c;
        }

        /// <summary>Awake once, then OnEnable whenever the component becomes active.</summary>
        internal void Wake()
        {
            if (destroyed || !gameObject.activeInHierarchy) return;
            if (!awoken) { awoken = true; Call("Awake"); }
            if (!enabledNow && (!(this is Behaviour b) || b.enabled)) { enabledNow = true; Call("OnEnable"); }
        }

        internal void Sleep()
        {
            if (!enabledNow) return;
            enabledNow = false;
            (this as MonoBehaviour)?.StopAllCoroutines();
            Call("OnDisable");
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            Sleep();
            if (awoken) Call("OnDestroy");
            destroyed = true;
            gameObject.components.Remove(this);
        }

        /// <summary>Runs a lifecycle method by name; an exception is logged and the frame goes on.</summary>
        internal void Call(string method)
        {
            for (var t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                // The return value is dropped, so a Start returning IEnumerator never runs its
                // body, unlike Unity, which runs such a Start as a coroutine.
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                return;
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            // Parent scale plays no part here, unlike Unity, where a scaled parent scales its
            // children's offsets.
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Inverse(parent.rotation) * value;
        }

        private static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            // Local values are kept, so world position and rotation change with the parent, unlike
            // Unity's SetParent, which by default keeps the world ones.
            parent = newParent;
            newParent?.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                isEnabled = value;
                if (!Engine.Running) return;
                // Disabling stops all coroutines, unlike Unity, where only deactivating the
                // GameObject or destroying stops them.
                if (value) Wake(); else Sleep();
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>Runs the routine up to its first yield now; the rest runs in later frames.</summary>
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            var c = new Coroutine(routine);
            coroutines.Add(c);
            c.Step();
            if (c.Done) coroutines.Remove(c);
            return c;
        }

        public void StopAllCoroutines() => coroutines.Clear();

        internal void StepCoroutines(bool endOfFrame)
        {
            foreach (var c in coroutines.ToList())
            {
                if (!coroutines.Contains(c) || c.AtEndOfFrame != endOfFrame) continue;
                c.Step();
                if (c.Done) coroutines.Remove(c);
            }
        }
    }

    public class ScriptableObject : Object
    {
    }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public class RequireComponent : Attribute { public RequireComponent(Type type) { } }
    [AttributeUsage(AttributeTargets.Class)]
    public class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
        public int order { get; set; }
    }
}
