// Stand-in for Unity's object model: Object lifetime (a destroyed object compares equal to null),
// GameObject, Component, the Transform hierarchy, Time on a simulated clock, Application, Screen.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }

    public class Object : Il2CppSystem.Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool Destroyed;
        float _destroyAt = -1f;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object() { Live.Add(this); }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.Destroyed, bn = b is null || b.Destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.Destroyed;
        public override bool Equals(object o) => o is Object u && u == this;
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Uses the short type name, where Unity's ToString gives the full name, such as "Cube
        /// (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t)
        {
            if (o is null || o.Destroyed) return;
            // A zero or negative delay destroys the object at once, so it compares equal to null
            // straight after the call. Unity holds the destruction until the end of the current
            // frame.
            if (t <= 0f) o.DestroyNow();
            else o._destroyAt = Time.time + t;
        }
        /// <summary>
        /// Does nothing here; Unity moves the object into a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        internal virtual void DestroyNow() { Destroyed = true; Live.Remove(this); }

        /// <summary>Removes the objects whose delayed Destroy is due (the frame loop calls it).</summary>
        internal static void DestroyDue()
        {
            foreach (var o in Live.Where(o => o._destroyAt >= 0f && Time.time >= o._destroyAt).ToList()) o.DestroyNow();
        }

        /// <summary>
        /// Only components are filtered by activeInHierarchy, so inactive GameObjects are still
        /// returned. Unity's FindObjectsOfType leaves out inactive objects of every kind.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public class GameObject : Object
    {
        readonly List<Component> _components = new List<Component>();
        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            _components.Add(transform);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        /// <summary>
        /// Only flips the flag; no OnEnable or OnDisable runs on the object's behaviours, as it
        /// would in Unity.
        /// </summary>
        public void SetActive(bool on) => activeSelf = on;

        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t);
            c.Attach(this);
            _components.Add(c);
            c.OnAdded();
            return c;
        }
        public Component AddComponent(Il2CppSystem.Type t) => AddComponent(t.Managed);
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal IEnumerable<Component> Components => _components.Where(c => !c.Destroyed);
        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => Components.FirstOrDefault(t.IsInstanceOfType);
        public T[] GetComponents<T>() where T : class => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() where T : class => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) where T : class => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() where T : class => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var list = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                list.AddRange(t.gameObject.Components.OfType<T>());
                foreach (var c in t.Children) Walk(c);
            }
            Walk(transform);
            return list.ToArray();
        }
        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        /// <summary>
        /// A name containing '/' is compared whole against object names. Unity reads it as a path
        /// through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                // Quad and Plane get a flat BoxCollider here, where Unity gives both a
                // MeshCollider.
                case PrimitiveType.Quad: go.AddComponent<BoxCollider>().size = new Vector3(1, 1, 0); break;
                case PrimitiveType.Plane: go.AddComponent<BoxCollider>().size = new Vector3(10, 0, 10); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            foreach (var c in transform.Children.ToList()) c.gameObject.DestroyNow();
            transform.SetParent(null, true);
            base.DestroyNow(); // marked first, so its Transform goes with it
            foreach (var c in _components.ToList()) c.DestroyNow();
        }

        internal void RemoveComponent(Component c) => _components.Remove(c);
    }

    public class Component : Object
    {
        GameObject _go;
        public Component() { Live.Remove(this); }
        internal void Attach(GameObject go) { _go = go; Live.Add(this); }
        internal virtual void OnAdded() { }
        public GameObject gameObject => _go;
        public Transform transform => _go?.transform;
        public new string name { get => _go?.name; set { if (_go != null) _go.name = value; } }
        public string tag => _go?.tag;
        public T GetComponent<T>() where T : class => _go.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => _go.GetComponents<T>();
        public T GetComponentInChildren<T>() where T : class => _go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) where T : class => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() where T : class => _go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : class => _go.GetComponentInParent<T>();
        internal override void DestroyNow()
        {
            if (this is Transform && _go != null && !_go.Destroyed) return; // a transform goes with its object
            base.DestroyNow();
            _go?.RemoveComponent(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Il2CppSystem.Type t) => (ScriptableObject)Activator.CreateInstance(t.Managed);
    }

    public class Transform : Component, IEnumerable<Transform>
    {
        Transform _parent;
        readonly List<Transform> _children = new List<Transform>();
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;

        internal List<Transform> Children => _children;
        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public Transform Find(string n)
        {
            var parts = n.Split('/');
            Transform t = this;
            foreach (var p in parts) { t = t._children.FirstOrDefault(c => c.gameObject.name == p); if (t == null) return null; }
            return t;
        }
        public IEnumerator<Transform> GetEnumerator() => _children.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is null || p.Destroyed) p = null;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
        }
        static float Div(float a, float b) => Math.Abs(b) < 1e-9f ? a : a / b;

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value.normalized; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = (_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }


        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z));
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void Rotate(Vector3 euler, Space s)
        {
            Quaternion q = Quaternion.Euler(euler);
            if (s == Space.Self) localRotation = _localRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);
        public void Rotate(float x, float y, float z, Space s) => Rotate(new Vector3(x, y, z), s);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static event Action<string> UrlOpened;
        /// <summary>
        /// Opens nothing: it only raises UrlOpened, an event Unity's Application lacks. Unity
        /// passes the URL to the system's browser or URL handler.
        /// </summary>
        public static void OpenURL(string url) { UrlOpened?.Invoke(url); }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed, settable sizes here, whereas Unity's Screen.width and height are read-only and
        /// report the current window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public static class Resources
    {
        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type t) =>
            new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Object>(Object.Live.Where(t.Managed.IsInstanceOfType).ToArray());
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    // The mod names this namespace in a using and calls nothing in it.
    public static class SceneManager
    {
    }
}
