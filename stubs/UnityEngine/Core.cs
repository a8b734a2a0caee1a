// Plain stand-in for the Unity engine's object model as an Il2Cpp mod sees it: Object (a destroyed
// object compares equal to null), GameObject, Component, Transform, Behaviour, MonoBehaviour, Time and
// level loading. Written from the mod's calls; the host program drives frames through the internal members.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        internal static readonly List<Object> live = new List<Object>();
        static readonly List<KeyValuePair<Object, float>> pending = new List<KeyValuePair<Object, float>>();
        internal bool destroyed;
        string _name = "";
        public Object() { }
        public Object(IntPtr ptr) : base(ptr) { }
        public virtual string name { get => _name; set => _name = value ?? ""; }
        public override string ToString() => name + " (" + GetType().Name + ")";
        public static bool operator ==(Object a, Object b)
        {
            if (a is null && b is null) return true;
            if (b is null) return a.destroyed;
            if (a is null) return b.destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object ob ? this == ob : o == null && destroyed;
        public override int GetHashCode() => Pointer.GetHashCode();

        // Destroy takes effect at the end of the frame, or after t seconds of game time.
        public static void Destroy(Object o, float t = 0f) { if (!(o is null)) pending.Add(new KeyValuePair<Object, float>(o, Time.time + Mathf.Max(0f, t))); }
        public static void DestroyImmediate(Object o) => DestroyNow(o);
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keep = true;
        }
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject g) return (T)(Object)GameObject.Clone(g, null, true);
            if (original is Component c)
            {
                var copy = GameObject.Clone(c.gameObject, null, true);
                int i = c.gameObject.components.IndexOf(c);
                return (T)(Object)copy.components[i];
            }
            // Only GameObjects and components can be copied here, while Unity's Instantiate also
            // copies other objects such as materials.
            throw new NotSupportedException("Instantiate " + typeof(T).Name);
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
            => live.OfType<T>().Where(o => !o.destroyed && (!(o is Component c) || c.gameObject.activeInHierarchy)).ToArray();

        internal static void Register(Object o) => live.Add(o);
        // Runs the destroys that are due; the host calls it at the end of every frame.
        internal static void EndOfFrame()
        {
            var due = pending.Where(p => p.Value <= Time.time + 1e-5f).Select(p => p.Key).ToList();
            pending.RemoveAll(p => p.Value <= Time.time + 1e-5f);
            foreach (var o in due) DestroyNow(o);
            live.RemoveAll(o => o.destroyed);
        }
        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            // Passing a Transform here destroys its whole GameObject, while Unity will not destroy
            // a Transform on its own and only logs an error.
            if (o is GameObject go) go.Kill();
            else if (o is Transform t) t.gameObject.Kill();
            else if (o is Component c) { c.gameObject.components.Remove(c); c.OnDestroyed(); c.destroyed = true; }
            else o.destroyed = true;
        }
        // Forgets every object: a fresh world for the host and for each test.
        internal static void ResetWorld()
        {
            foreach (var o in live.ToList()) o.destroyed = true;
            live.Clear(); pending.Clear();
        }
    }

    public enum PrimitiveType { Sphere, Cube, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keep;
        bool active = true;
        public GameObject(string name)
        {
            this.name = name; Register(this);
            var t = new Transform { gameObject = this };
            components.Add(t); Register(t);
        }
        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// SetActive only flips the flag here, while Unity also runs the OnEnable or OnDisable
        /// messages of the affected scripts.
        /// </summary>
        public void SetActive(bool on) => active = on;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            Component c;
            if (t.Assembly != typeof(Object).Assembly)
            {
                // A managed type of a mod exists in the engine only once it has been injected.
                if (!ClassInjector.IsRegistered(t)) throw new InvalidOperationException("AddComponent: " + t.FullName + " is not registered in Il2Cpp");
                c = (Component)Activator.CreateInstance(t, new object[] { IntPtr.Zero });
            }
            else c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this; components.Add(c); Register(c); c.OnAdded();
            return c;
        }
        public T GetComponent<T>() { foreach (var c in components) if (c is T x && !c.destroyed) return x; return default; }
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = Mesh.Primitive(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        internal void Kill()
        {
            if (destroyed) return;
            foreach (Transform ch in transform.children.ToList()) ch.gameObject.Kill();
            foreach (var c in components.ToList()) { c.OnDestroyed(); c.destroyed = true; }
            transform.parent?.children.Remove(transform);
            destroyed = true;
        }
        // Deep copy with children and components; the copy of the root is named "Name(Clone)".
        internal static GameObject Clone(GameObject src, Transform parent, bool isRoot)
        {
            var go = new GameObject(isRoot ? src.name + "(Clone)" : src.name) { layer = src.layer, tag = src.tag, active = src.active };
            var s = src.transform; var t = go.transform;
            if (isRoot) { t.localPosition = s.position; t.localRotation = s.rotation; t.localScale = s.lossyScale; }
            else { t.SetParent(parent, false); t.localPosition = s.localPosition; t.localRotation = s.localRotation; t.localScale = s.localScale; }
            foreach (var c in src.components) if (!(c is Transform) && !c.destroyed) c.CloneTo(go);
            foreach (var ch in s.children) Clone(ch.gameObject, t, false);
            return go;
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr ptr) : base(ptr) { }
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too here, while Unity's GetComponentInParent skips
            // inactive GameObjects unless includeInactive is passed.
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                foreach (var c in t.gameObject.components) if (c is T x && !c.destroyed) list.Add(x);
                foreach (var ch in t.children) Walk(ch);
            }
            Walk(transform);
            return list.ToArray();
        }
        internal virtual void OnAdded() { }
        internal virtual void OnDestroyed() { }
        internal virtual void OnCloned() { }
        internal Component CloneTo(GameObject go)
        {
            var c = (Component)MemberwiseClone();
            c.Repoint(); c.gameObject = go; c.destroyed = false;
            go.components.Add(c); Register(c); c.OnCloned();
            return c;
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr ptr) : base(ptr) { }
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr ptr) : base(ptr) { }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform par;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>
        /// parent only has a getter here, so reparenting must go through SetParent, while Unity's
        /// Transform.parent can also be assigned.
        /// </summary>
        public Transform parent { get => par; }
        public Transform root { get { var t = this; while (t.par != null) t = t.par; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (p == this) return;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            par?.children.Remove(this);
            par = p; p?.children.Add(this);
            if (!worldPositionStays) return;
            position = wp; rotation = wr;
            Vector3 ps = p != null ? p.lossyScale : Vector3.one;
            localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
        }
        public Vector3 position
        {
            get => par == null ? localPosition : par.TransformPoint(localPosition);
            set => localPosition = par == null ? value : par.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => par == null ? localRotation : par.rotation * localRotation;
            set => localRotation = par == null ? value : Quaternion.Inverse(par.rotation) * value;
        }
        public Vector3 lossyScale => par == null ? localScale : Vector3.Scale(par.lossyScale, localScale);
        /// <summary>
        /// forward only has a getter here, while Unity's Transform.forward can also be set to turn
        /// the object.
        /// </summary>
        public Vector3 forward { get => rotation * Vector3.forward; }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Matrix4x4 localToWorldMatrix => par == null ? Matrix4x4.TRS(localPosition, localRotation, localScale) : par.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        static float Div(float a, float b) => Mathf.Abs(b) < 1e-12f ? 0f : a / b;
        Vector3 InvScale(Vector3 v) => new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 l = localPosition + localRotation * Vector3.Scale(localScale, p);
            return par == null ? l : par.TransformPoint(l);
        }
        public Vector3 InverseTransformPoint(Vector3 w)
        {
            Vector3 q = par == null ? w : par.InverseTransformPoint(w);
            return InvScale(Quaternion.Inverse(localRotation) * (q - localPosition));
        }
        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 l = localRotation * Vector3.Scale(localScale, v);
            return par == null ? l : par.TransformVector(l);
        }
        public Vector3 InverseTransformVector(Vector3 w)
        {
            Vector3 q = par == null ? w : par.InverseTransformVector(w);
            return InvScale(Quaternion.Inverse(localRotation) * q);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                Transform hit = null;
                foreach (var ch in t.children) if (ch.gameObject.name == part && !ch.destroyed) { hit = ch; break; }
                if (hit == null) return null;
                t = hit;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.par) if (t == p) return true; return false; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        /// <summary>
        /// This starts at 1/60 second, and Reset puts it back there, while Unity's default fixed
        /// timestep is 0.02 seconds.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
        internal static void Reset() { time = 0f; unscaledTime = 0f; frameCount = 0; deltaTime = unscaledDeltaTime = fixedDeltaTime = 1f / 60f; }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // A level load: every root object not kept by DontDestroyOnLoad goes at once.
        internal static void LoadLevel(string name)
        {
            foreach (var go in Object.live.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parent == null && !g.keep).ToList()) Object.DestroyNow(go);
            Object.live.RemoveAll(o => o.destroyed);
        }
    }
}
