// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, Resources.
// A destroyed object compares equal to null and converts to false, as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly HashSet<Object> All = new HashSet<Object>();
        internal bool destroyed;
        private string objectName = "";

        public Object()
        {
            All.Add(this);
        }

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        internal static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other) || other is null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static void Destroy(Object o)
        {
            if (Alive(o)) Engine.Doomed.Add(o);
        }

        // Assets copy their own data here; components reset their per-instance state.
        internal virtual void Cloned()
        {
        }

        /// <summary>
        /// MemberwiseClone copies every field, private and non-serialized ones included, while
        /// Unity's Instantiate copies only serialized fields.
        /// </summary>
        internal Object Copy()
        {
            var copy = (Object)MemberwiseClone();
            copy.destroyed = false;
            All.Add(copy);
            copy.Cloned();
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)GameObject.CloneTree(go, null, true, go.transform.position, go.transform.rotation);
            if (original is Component c) return (T)(Object)GameObject.CloneTree(c.gameObject, null, true, c.transform.position, c.transform.rotation).GetComponent(c.GetType());
            var copy = (T)original.Copy();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>
        /// Only a GameObject or Component works in this and the parent overload; any other Object
        /// fails the cast and throws, whereas Unity copies it and ignores position and rotation.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var go = original as GameObject ?? ((Component)(Object)original).gameObject;
            var copy = GameObject.CloneTree(go, null, true, position, rotation);
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var go = original as GameObject ?? ((Component)(Object)original).gameObject;
            var copy = GameObject.CloneTree(go, parent, worldPositionStays, go.transform.position, go.transform.rotation);
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }

        /// <summary>
        /// Unlike Unity, whose FindObjectsOfType leaves out assets, this returns every live Object
        /// of the type, meshes and other non-scene objects included.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            All.OfType<T>().Where(o => o.destroyed == false && (o is not Component c || c.gameObject.activeInHierarchy)).ToArray();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().Where(o => !o.destroyed).ToArray();
    }

    public enum PrimitiveType
    {
        Sphere = 0,
        Cube = 3
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform t;
        private bool active = true;
        public int layer;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            t = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(t);
            foreach (var type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        private GameObject(Transform transform)
        {
            t = transform;
        }

        public Transform transform => t;
        public GameObject gameObject => this;
        public bool activeInHierarchy => active && (t.parent is null || t.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == active) return;
            var was = activeInHierarchy;
            active = value;
            if (!was && activeInHierarchy) Engine.Awaken(this);
            if (was && !activeInHierarchy) Engine.Disable(this);
        }

        private void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour b)
            {
                Engine.Behaviours.Add(b);
                if (activeInHierarchy) Engine.Awake(b);
            }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();

        public T GetComponentInParent<T>()
        {
            for (var g = this; g is not null; g = g.t.parent?.gameObject)
            {
                var found = g.activeInHierarchy ? g.GetComponent<T>() : default;
                if (found is not null) return found;
            }
            return default;
        }

        internal IEnumerable<GameObject> Tree(bool includeInactive = true)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in t.children.ToArray())
                foreach (var g in child.gameObject.Tree(includeInactive))
                    yield return g;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer));
            go.GetComponent<MeshFilter>().sharedMesh = type == PrimitiveType.Cube ? Mesh.Cube() : Mesh.Sphere();
            go.GetComponent<MeshRenderer>().sharedMaterial = Material.Default;
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<SphereCollider>();
            return go;
        }

        // Copies a hierarchy with its components, points references inside it at the copies, then wakes it.
        internal static GameObject CloneTree(GameObject original, Transform parent, bool worldPositionStays, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            var copy = Copy(original, map);
            copy.name = original.name + "(Clone)";
            foreach (var c in map.Values.OfType<Component>()) Remap(c, map);
            if (parent is null) copy.t.SetPositionAndRotation(position, rotation);
            else
            {
                if (worldPositionStays) copy.t.SetPositionAndRotation(position, rotation);
                copy.t.SetParent(parent, worldPositionStays);
            }
            if (copy.activeInHierarchy) Engine.Awaken(copy);
            return copy;
        }

        private static GameObject Copy(GameObject original, Dictionary<Object, Object> map)
        {
            var transform = (Transform)original.t.Copy();
            var go = new GameObject(transform) { layer = original.layer, active = original.active };
            go.name = original.name;
            map[original] = go;
            foreach (var c in original.components)
            {
                var copy = c == original.t ? transform : (Component)c.Copy();
                go.Attach(copy);
                map[c] = copy;
                if (copy is MonoBehaviour b) Engine.Behaviours.Add(b);
            }
            transform.p = null;
            transform.children = new List<Transform>();
            foreach (var child in original.t.children)
            {
                var childCopy = Copy(child.gameObject, map);
                childCopy.t.p = transform;
                transform.children.Add(childCopy.t);
            }
            return go;
        }

        private static readonly Dictionary<Type, FieldInfo[]> fieldsByType = new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// Only fields typed as an Object or an array of Objects are remapped, so a List of
        /// references still points at the originals, unlike Unity, which also remaps serialized
        /// lists.
        /// </summary>
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            if (!fieldsByType.TryGetValue(c.GetType(), out var fields))
            {
                var list = new List<FieldInfo>();
                for (var type = c.GetType(); type != typeof(Object); type = type.BaseType)
                    list.AddRange(type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => typeof(Object).IsAssignableFrom(f.FieldType) || f.FieldType.IsArray && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType())));
                fieldsByType[c.GetType()] = fields = list.ToArray();
            }
            foreach (var field in fields)
            {
                var value = field.GetValue(c);
                if (value is Object o && map.TryGetValue(o, out var mapped)) field.SetValue(c, mapped);
                else if (value is Array array)
                {
                    var copy = (Array)array.Clone();
                    for (var i = 0; i < copy.Length; i++)
                        if (copy.GetValue(i) is Object item && map.TryGetValue(item, out var to)) copy.SetValue(to, i);
                    field.SetValue(c, copy);
                }
            }
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.t;

        public override string name
        {
            get => go.name;
            set => go.name = value;
        }

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour b && b.awoken && go.activeInHierarchy) Engine.Send(b, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => on && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        internal override void Cloned()
        {
            awoken = started = false;
        }
    }
}
