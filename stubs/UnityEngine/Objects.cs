// Stand-in for the Unity engine's object model (UnityEngine): objects, GameObjects, components,
// transforms and time, written from the plug-in's calls; not the engine. Destroy acts at once here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // as in Unity, == treats a destroyed object as null
    public class Object
    {
        bool destroyed;
        public virtual string name { get; set; }
        public static void Destroy(Object target) { if (target) target.Release(); }
        /// <summary>
        /// Only a shallow copy, with no Awake: a copied GameObject here shares the original's
        /// component list and transform, whereas Unity clones the object with its children and
        /// components.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy();
        internal virtual Object Copy() => (Object)MemberwiseClone();
        internal virtual void Release() => destroyed = true;
        public static bool operator ==(Object a, Object b) =>
            a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object target) => target != null;
    }
#pragma warning restore CS0660, CS0661

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public GameObject(string name) { this.name = name; transform = Attach(new Transform()); }
        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        /// <summary>
        /// Only the flag changes here; Unity also runs OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        T Attach<T>(T component) where T : Component { component.gameObject = this; components.Add(component); return component; }
        // Creates the component and calls its Awake, public or private, as Unity does.
        public T AddComponent<T>() where T : Component
        {
            // Awake runs here, but OnEnable and Start never do; Unity runs Start before a
            // behaviour's first Update, which here takes a Start message.
            T component = Attach((T)Activator.CreateInstance(typeof(T), true));
            component.Call("Awake");
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        // The object's own components first, then those of its descendants.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            void Collect(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeSelf) return;
                found.AddRange(t.gameObject.components.OfType<T>());
                foreach (Transform child in t.children) Collect(child);
            }
            Collect(transform);
            return found.ToArray();
        }
        // Calls the named method on each MonoBehaviour of this object, as the engine's messages do.
        public void SendMessage(string methodName)
        {
            // A method that no behaviour defines is silently skipped here, while Unity's
            // SendMessage by default logs an error when nothing receives it.
            foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToArray()) behaviour.Call(methodName);
        }
        internal override void Release()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Release();
            foreach (Component component in components.ToArray()) component.Release();
            transform.SetParent(null, false);
            base.Release();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal void Call(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); }
        }
        internal override void Release()
        {
            if (this is MonoBehaviour) Call("OnDestroy");
            gameObject.components.Remove(this);
            base.Release();
        }
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; private set; }
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position, worldScale = lossyScale; Quaternion worldRotation = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition; rotation = worldRotation;
            Vector3 scale = newParent ? newParent.lossyScale : Vector3.one;
            localScale = new Vector3(worldScale.x / scale.x, worldScale.y / scale.y, worldScale.z / scale.z);
        }
        // Each '/'-separated name is looked up among the children of the one before.
        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string part in path.Split('/')) if ((found = found.children.Find(c => c.name == part)) == null) return null;
            return found;
        }
        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t; t = t.parent) if (t == ancestor) return true;
            return false;
        }
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent ? parent.localToWorldMatrix * local : local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }
        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;
        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    }

    public static class Time
    {
        /// <summary>
        /// Read afresh on every call, so the value moves within a frame, while Unity's unscaledTime
        /// keeps one value for the whole frame.
        /// </summary>
        static readonly Stopwatch clock = Stopwatch.StartNew();
        // Real seconds since start-up.
        public static float unscaledTime => (float)clock.Elapsed.TotalSeconds;
    }
}
