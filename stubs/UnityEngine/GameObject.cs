// Stand-in for UnityEngine.GameObject: a named node with components, an active flag and a layer;
// activation drives the MonoBehaviour lifecycle (Awake, OnEnable, OnDisable).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public partial class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        // while above zero (inside Instantiate) no lifecycle message is sent
        internal static int suspend;
        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroy, asset;

        public Transform transform { get; private set; }
        public bool activeSelf { get; internal set; } = true;
        /// <summary>
        /// Any int is stored here, while Unity refuses a layer outside 0 to 31 and logs an error.
        /// </summary>
        public int layer { get; set; }

        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            all.Add(this);
            foreach (Type t in components)
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        internal bool IsAsset => transform.root.gameObject.asset;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public Scene scene
        {
            get
            {
                GameObject root = transform.root.gameObject;
                if (destroyed || root.asset) return default;
                return root.dontDestroy ? new Scene(2) : new Scene(1);
            }
        }

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            Refresh();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform))
            {
                // Unity swaps the plain Transform for a RectTransform
                if (!(transform is RectTransform)) SwapTransform(new RectTransform());
                return transform;
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb) mb.Refresh();
            return c;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) MonoBehaviour.all.Add(mb);
        }

        void SwapTransform(Transform t)
        {
            Transform old = transform;
            t.gameObject = this;
            t.localPosition = old.localPosition;
            t.localRotation = old.localRotation;
            t.localScale = old.localScale;
            foreach (Transform child in old.children.ToArray()) child.SetParent(t, false);
            Transform parent = old.parent;
            old.SetParent(null, false);
            t.SetParent(parent, false);
            components[components.IndexOf(old)] = t;
            transform = t;
            old.destroyed = true;
        }

        // sends Awake/OnEnable/OnDisable to this tree's behaviours after an activation change
        internal void Refresh()
        {
            if (suspend > 0 || destroyed) return;
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb) mb.Refresh();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Refresh();
        }

        internal void Kill()
        {
            if (destroyed) return;
            foreach (Component c in components.ToArray())
                if (!(c is Transform)) c.Kill();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Kill();
            transform.destroyed = destroyed = true;
            transform.SetParent(null, false);
            all.Remove(this);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type);

        public T GetComponentInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject.components)
                        if (c is T found) return found;
            return default;
        }

        // this object and its descendants, depth first
        IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.children.ToArray())
                foreach (GameObject g in child.gameObject.Tree(includeInactive)) yield return g;
        }
    }
}
