// Stand-in for the engine's object model: UnityEngine.Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour, ScriptableObject, Resources and scenes. Objects live in a registry
// (FindObjectsOfType, Find); Destroy takes effect at the end of the frame (when the host calls
// Time.AdvanceFrame), DestroyImmediate at once. A destroyed object compares equal to null and
// converts to false, as in the engine. Transforms keep a real parent/child hierarchy.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object : Il2CppSystem.Object
    {
        static int _nextId;
        static readonly List<Object> Registry = new();
        static readonly List<Object> Pending = new();
        static int _dead;

        int _id = Interlocked.Decrement(ref _nextId);
        string _name = "";
        internal bool Destroyed;

        public Object() { lock (Registry) Registry.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => _id;

        internal static bool Alive(Object o) => o is not null && !o.Destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return la == lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj)
        {
            if (Alive(obj)) lock (Pending) Pending.Add(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (Alive(go)) go.transform.root.gameObject.SceneHandle = SceneManager.DontDestroyOnLoadHandle;
        }

        // Runs the frame's Destroy calls; called by Time.AdvanceFrame at the end of a frame.
        internal static void ProcessPendingDestroys()
        {
            Object[] due;
            lock (Pending) { due = Pending.ToArray(); Pending.Clear(); }
            foreach (var o in due) DestroyNow(o);
        }

        static void DestroyNow(Object obj)
        {
            if (!Alive(obj)) return;
            obj.OnDestroyNow();
            obj.Destroyed = true;
            lock (Registry)
            {
                if (++_dead > 1024 && _dead > Registry.Count / 2) { Registry.RemoveAll(o => o.Destroyed); _dead = 0; }
            }
        }
        internal virtual void OnDestroyNow() { }

        internal static IEnumerable<Object> LiveObjects()
        {
            Object[] snapshot;
            lock (Registry) snapshot = Registry.ToArray();
            return snapshot.Where(o => !o.Destroyed);
        }

        static bool InActiveScene(Object o) => o switch
        {
            GameObject g => g.activeInHierarchy,
            Component c => c.gameObject.activeInHierarchy,
            _ => true,
        };

        public static T[] FindObjectsOfType<T>() where T : Object => LiveObjects().OfType<T>().Where(InActiveScene).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            LiveObjects().OfType<T>().Where(o => includeInactive || InActiveScene(o)).ToArray();
        public static T FindObjectOfType<T>() where T : Object => LiveObjects().OfType<T>().FirstOrDefault(InActiveScene);
        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type) =>
            new(LiveObjects().Where(o => type.Managed.IsInstanceOfType(o) && InActiveScene(o)).ToArray());

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, true);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneObject(original, parent, worldPositionStays);
        static Object CloneObject(Object original, Transform parent, bool worldPositionStays)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var root = (original as GameObject) ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            if (root == null)
            {
                var single = original.ShallowCopy();
                map[original] = single;
                Cloning.Fix(map);
                single.name = original.name + "(Clone)";
                return single;
            }
            var go = CloneHierarchy(root, map);
            Cloning.Fix(map);
            go.name = root.name + "(Clone)";
            go.SceneHandle = SceneManager.ActiveHandle;
            if (parent != null) go.transform.SetParent(parent, worldPositionStays);
            return map[original];
        }

        static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var go = (GameObject)source.ShallowCopy();
            map[source] = go;
            go.components = new List<Component>();
            foreach (var c in source.components)
            {
                var cc = (Component)c.ShallowCopy();
                map[c] = cc;
                cc.BindTo(go);
                if (cc is Transform t) t.ResetHierarchy();
            }
            foreach (var child in source.transform.Children.ToArray())
                CloneHierarchy(child.gameObject, map).transform.SetParentRaw(go.transform);
            return go;
        }

        internal Object ShallowCopy()
        {
            var copy = (Object)MemberwiseClone();
            copy.InitCopy();
            return copy;
        }
        void InitCopy()
        {
            _id = Interlocked.Decrement(ref _nextId);
            NewPointer();
            Destroyed = false;
            lock (Registry) Registry.Add(this);
        }
    }

    // Instantiate's copy rules for the fields of copied objects: objects of the copied hierarchy
    // become their copies, other engine objects (assets) stay shared, containers and helper objects
    // are copied, events start without runtime listeners.
    internal static class Cloning
    {
        const BindingFlags Own = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly MethodInfo Copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static void Fix(Dictionary<Object, Object> map)
        {
            foreach (var clone in map.Values.ToList())
                for (var t = clone.GetType(); t != typeof(Object); t = t.BaseType)
                    if (t != typeof(Component) && t != typeof(Transform) && t != typeof(GameObject))
                        foreach (var f in t.GetFields(Own)) f.SetValue(clone, Fresh(f.GetValue(clone), map, 0));
        }

        static object Fresh(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null or string or Delegate or Il2CppSystem.Type: return v;
                case Object o: return map.TryGetValue(o, out var c) ? c : o;
                case Events.UnityEventBase: return Activator.CreateInstance(v.GetType());
            }
            var type = v.GetType();
            if (type.IsValueType || depth > 3) return v;
            if (v is Array a)
            {
                var copy = (Array)a.Clone();
                if (!type.GetElementType().IsValueType)
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Fresh(copy.GetValue(i), map, depth + 1), i);
                return copy;
            }
            var result = Copy.Invoke(v, null);
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(Own)) f.SetValue(result, Fresh(f.GetValue(result), map, depth + 1));
            return result;
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new();
        internal int SceneHandle = SceneManager.ActiveHandle;
        bool _active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            new Transform().BindTo(this);
        }
        public GameObject(string name, params System.Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => components.Count > 0 ? (Transform)components[0] : null;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool isStatic { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => !Destroyed && _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only sets the flag in this stub, while Unity also sends OnEnable or OnDisable to the
        /// scripts whose active state changes.
        /// </summary>
        public void SetActive(bool value) => _active = value;
        public Scene scene => new(transform.root.gameObject.SceneHandle);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Il2CppSystem.Type type) => AddComponent(type.Managed);
        public Component AddComponent(System.Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(transform)) return transform;
                return ReplaceTransform((Transform)Activator.CreateInstance(type));
            }
            var c = (Component)Activator.CreateInstance(type);
            if (c.NeedsRectTransform && transform is not RectTransform) ReplaceTransform(new RectTransform());
            c.BindTo(this);
            c.OnAdded();
            return c;
        }

        Transform ReplaceTransform(Transform t)
        {
            var old = transform;
            t.BindTo(this, 0);
            t.TakeOver(old);
            components.Remove(old);
            old.Destroyed = true;
            return t;
        }

        public T GetComponent<T>() => Components<T>(this).FirstOrDefault();
        public Component GetComponent(Il2CppSystem.Type type) => GetComponent(type.Managed);
        public Component GetComponent(System.Type type) => components.FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => Components<T>(this).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => InChildren<T>(this, includeInactive).FirstOrDefault();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => InChildren<T>(this, includeInactive).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => InParents<T>(this, includeInactive).FirstOrDefault();
        public Il2CppArrayBase<T> GetComponentsInParent<T>(bool includeInactive) => InParents<T>(this, includeInactive).ToArray();

        internal static IEnumerable<T> Components<T>(GameObject go) =>
            go.components.ToArray().Where(c => !c.Destroyed).OfType<T>();
        internal static IEnumerable<T> InChildren<T>(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) yield break;
            foreach (var c in Components<T>(go)) yield return c;
            foreach (var child in go.transform.Children.ToArray())
                foreach (var c in InChildren<T>(child.gameObject, includeInactive)) yield return c;
        }
        internal static IEnumerable<T> InParents<T>(GameObject go, bool includeInactive)
        {
            for (var t = go.transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in Components<T>(t.gameObject)) yield return c;
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains('/'))
            {
                var parts = name.TrimStart('/').Split('/', 2);
                foreach (var root in LiveObjects().OfType<GameObject>().Where(g => g.transform.parent == null && g.activeInHierarchy && g.name == parts[0]))
                {
                    var t = parts.Length > 1 ? root.transform.Find(parts[1]) : root.transform;
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return LiveObjects().OfType<GameObject>().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = Mesh.Primitive(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }

        internal override void OnDestroyNow()
        {
            foreach (var child in transform.Children.ToArray()) DestroyImmediate(child.gameObject);
            transform.SetParentRaw(null);
            foreach (var c in components) c.Destroyed = true;
        }
    }

    public class Component : Object
    {
        GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject?.name ?? base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public bool CompareTag(string t) => _gameObject.CompareTag(t);
        internal virtual bool NeedsRectTransform => false;
        internal virtual void OnAdded() { }

        internal void BindTo(GameObject go, int index = -1)
        {
            _gameObject = go;
            if (index < 0) go.components.Add(this); else go.components.Insert(index, this);
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>(false);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);

        internal override void OnDestroyNow()
        {
            if (this is Transform) { DestroyImmediate(_gameObject); return; }
            _gameObject?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag here, while in Unity changing enabled on a MonoBehaviour calls its OnEnable
        /// or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        /// <summary>
        /// Ignores the pointer in this stub, while Il2CppInterop's pointer constructor wraps the
        /// existing native object at that address.
        /// </summary>
        public MonoBehaviour(IntPtr pointer) { }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object here, while Unity's CreateInstance also calls the instance's
        /// Awake and OnEnable.
        /// </summary>
        public static ScriptableObject CreateInstance(Il2CppSystem.Type type) => (ScriptableObject)Activator.CreateInstance(type.Managed);
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Transform : Component, IEnumerable<Transform>
    {
        Transform _parent;
        internal List<Transform> Children = new();
        Vector3 _localPosition, _localScale = Vector3.one;
        Quaternion _localRotation = Quaternion.identity;

        internal void ResetHierarchy()
        {
            _parent = null;
            Children = new List<Transform>();
        }

        internal void TakeOver(Transform old)
        {
            _localPosition = old._localPosition; _localRotation = old._localRotation; _localScale = old._localScale;
            _parent = old._parent;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(old)] = this;
            localPosition = old._localPosition;
            foreach (var c in old.Children) { c._parent = this; Children.Add(c); }
            old.Children.Clear();
            old._parent = null;
        }

        internal void SetParentRaw(Transform parent)
        {
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
        }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || (p != null && p.IsChildOf(this))) return;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = p != null ? p.lossyScale : Vector3.one;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
        }
        static float Div(float a, float b) => MathF.Abs(b) < 1e-12f ? 0f : a / b;

        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public int GetSiblingIndex() => _parent != null ? _parent.Children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Clamp(index, 0, _parent.Children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public IEnumerator<Transform> GetEnumerator() => Children.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value.normalized; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => _parent != null ? _parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = _parent != null ? _parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => _parent != null ? _parent.rotation * _localRotation : _localRotation;
            set => _localRotation = (_parent != null ? Quaternion.Inverse(_parent.rotation) * value : value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent != null ? Vector3.Scale(_parent.lossyScale, _localScale) : _localScale;

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return _parent != null ? _parent.TransformPoint(v) : v;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var q = _parent != null ? _parent.InverseTransformPoint(p) : p;
            var v = Quaternion.Inverse(_localRotation) * (q - localPosition);
            return new Vector3(Div(v.x, _localScale.x), Div(v.y, _localScale.y), Div(v.z, _localScale.z));
        }
        public Vector3 TransformVector(Vector3 p)
        {
            var v = _localRotation * Vector3.Scale(_localScale, p);
            return _parent != null ? _parent.TransformVector(v) : v;
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 worldUp)
        {
            var d = target - position;
            if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d, worldUp);
        }
    }

    public static class Resources
    {
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
            new(Object.LiveObjects().Where(type.Managed.IsInstanceOfType).ToArray());
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveObjects().OfType<T>().ToArray();
        /// <summary>
        /// Does nothing in this stub and returns a finished operation, while Unity frees the assets
        /// nothing references.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new();
    }

    public class AsyncOperation
    {
        /// <summary>
        /// Always true here, so every operation these stubs return is already finished, while in
        /// Unity async work completes over later frames.
        /// </summary>
        public bool isDone => true;
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        internal readonly int Handle;
        internal Scene(int handle) => Handle = handle;
        public string name => SceneManager.NameOf(Handle);
        /// <summary>
        /// Built from the scene name in this stub, while Unity gives the scene's real asset path.
        /// </summary>
        public string path => Handle > 0 ? "Assets/Scenes/" + name + ".unity" : "";
        public bool isLoaded => IsValid();
        public bool IsValid() => Handle != 0 && SceneManager.NameOf(Handle) != null;
        public GameObject[] GetRootGameObjects()
        {
            int handle = Handle;
            return Object.LiveObjects().OfType<GameObject>().Where(g => g.transform.parent == null && g.SceneHandle == handle).ToArray();
        }
    }

    public static class SceneManager
    {
        internal const int DontDestroyOnLoadHandle = -1;
        static readonly Dictionary<int, string> Names = new() { [1] = "Main", [DontDestroyOnLoadHandle] = "DontDestroyOnLoad" };
        internal static int ActiveHandle = 1;
        internal static string NameOf(int handle) => Names.TryGetValue(handle, out var n) ? n : null;

        /// <summary>
        /// Fixed at one here, while Unity counts all loaded scenes.
        /// </summary>
        public static int sceneCount => 1;
        public static Scene GetSceneAt(int index) => index == 0 ? GetActiveScene() : throw new ArgumentException("Invalid scene index");
        public static Scene GetActiveScene() => new(ActiveHandle);

        // Host hook: replaces the loaded scene with a new one of this name; root objects of the old
        // scene are destroyed, those kept with DontDestroyOnLoad stay.
        public static void LoadScene(string sceneName)
        {
            // Runs at once in this stub, while Unity's LoadScene takes effect in the next frame,
            // so here the old roots are destroyed before the call returns.
            int old = ActiveHandle;
            foreach (var go in new Scene(old).GetRootGameObjects()) Object.DestroyImmediate(go);
            Names.Remove(old);
            ActiveHandle = old + 1;
            Names[ActiveHandle] = sceneName;
            Time.MarkLevelLoad();
        }
    }
}
