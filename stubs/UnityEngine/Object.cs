// Stand-in for UnityEngine.Object: identity, names, destroyed-equals-null, deferred Destroy,
// Instantiate (a reflection copy of a GameObject tree) and the scene-wide Find functions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsInactive { Exclude, Include }

    public enum FindObjectsSortMode { None, InstanceID }

    public partial class Object
    {
        static int nextId;
        static readonly List<(Object obj, float due)> pending = new List<(Object, float)>();
        int instanceId = ++nextId;
        internal bool destroyed;
        string objName = "";

        public virtual string name { get => objName; set => objName = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool IsNull(Object o) => o is null || o.destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj) pending.Add((obj, Time.time + t));
        }

        // called by StubEngine.Step at the end of a frame
        internal static void RunPendingDestroys()
        {
            for (int i = 0; i < pending.Count; i++)
            {
                if (pending[i].due > Time.time) continue;
                Object o = pending[i].obj;
                pending.RemoveAt(i--);
                DestroyImmediate(o);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            // An object whose root is marked as an asset is destroyed here like any other, where
            // Unity refuses to destroy assets unless allowDestroyingAssets is passed.
            if (obj is GameObject go) go.Kill();
            else if (obj is Transform) Console.WriteLine("Can't destroy Transform component of '" + obj.name + "'.");
            else if (obj is Component c) c.Kill();
            else
            {
                obj.destroyed = true;
                ScriptableObject.live.Remove(obj as ScriptableObject);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!go) return;
            if (go.transform.parent) Console.WriteLine("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
            else go.dontDestroy = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, true, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, null, null);

        static T Clone<T>(T original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo is null)
            {
                // Unlike Unity, which copies such an object through its serializer, this is a
                // shallow copy of every field, non-serialized ones included.
                Object copy = (Object)original.MemberwiseClone();
                copy.instanceId = ++nextId;
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject so) ScriptableObject.live.Add(so);
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject.suspend++;
            GameObject root;
            try
            {
                root = CopyTree(srcGo, map);
                foreach (var pair in map)
                    if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
                root.name = srcGo.name + "(Clone)";
                Transform st = srcGo.transform, rt = root.transform;
                if (parent == null || worldStays)
                {
                    Vector3 p = st.position, s = st.lossyScale;
                    Quaternion r = st.rotation;
                    rt.SetParent(parent, false);
                    rt.position = pos ?? p;
                    rt.rotation = rot ?? r;
                    // with a position given, Unity keeps the local scale
                    if (pos == null) rt.localScale = parent ? Vector3.Scale(s, Transform.Inv(parent.lossyScale)) : s;
                }
                else rt.SetParent(parent, false);
            }
            finally { GameObject.suspend--; }
            root.Refresh();
            return original is GameObject ? (T)(Object)root : (T)map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            GameObject dst = src.transform is RectTransform ? new GameObject(src.name, typeof(RectTransform)) : new GameObject(src.name);
            dst.activeSelf = src.activeSelf;
            dst.layer = src.layer;
            map[src] = dst;
            foreach (Component c in src.components)
            {
                Component copy = c is Transform ? dst.transform : (Component)Activator.CreateInstance(c.GetType(), true);
                if (!(c is Transform)) dst.Attach(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.transform.children)
                CopyTree(child.gameObject, map).transform.SetParent(dst.transform, false);
            return dst;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        static void CopyFields(Object src, Object dst, Dictionary<Object, Object> map)
        {
            Type type = src.GetType();
            if (!fieldCache.TryGetValue(type, out FieldInfo[] fields))
            {
                var list = new List<FieldInfo>();
                for (Type t = type; t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((f.Attributes & FieldAttributes.NotSerialized) == 0) list.Add(f);
                fieldCache[type] = fields = list.ToArray();
            }
            foreach (FieldInfo f in fields) f.SetValue(dst, Remap(f.GetValue(src), map));
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (v is Array a)
            {
                Array copy = (Array)a.Clone();
                if (!a.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < a.Length; i++) copy.SetValue(Remap(a.GetValue(i), map), i);
                return copy;
            }
            if (v != null && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(v.GetType());
                foreach (object e in (IList)v) list.Add(Remap(e, map));
                return list;
            }
            // Any other reference, such as an instance of a plain [Serializable] class, ends up
            // shared between original and copy, where Unity's serializer gives the copy its own
            // instance.
            return v;
        }

        // live scene objects (not assets), in creation order
        static IEnumerable<Object> SceneObjects(bool includeInactive)
        {
            foreach (GameObject go in GameObject.all.ToArray())
            {
                if (go.destroyed || go.IsAsset || !includeInactive && !go.activeInHierarchy) continue;
                yield return go;
                foreach (Component c in go.components.ToArray()) yield return c;
            }
            foreach (ScriptableObject so in ScriptableObject.live.ToArray()) yield return so;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            // like Unity, objects flagged DontSave are left out
            var found = SceneObjects(findObjectsInactive == FindObjectsInactive.Include).OfType<T>()
                .Where(o => (o.hideFlags & HideFlags.DontSave) == 0);
            if (sortMode == FindObjectsSortMode.InstanceID) found = found.OrderBy(o => o.GetInstanceID());
            return found.ToArray();
        }

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindFirstObjectByType<T>(findObjectsInactive);

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None).FirstOrDefault();

        // every object, as Resources.FindObjectsOfTypeAll sees them
        internal static IEnumerable<Object> AllObjects()
        {
            foreach (GameObject go in GameObject.all.ToArray())
            {
                yield return go;
                foreach (Component c in go.components.ToArray()) yield return c;
            }
            foreach (ScriptableObject so in ScriptableObject.live.ToArray()) yield return so;
            foreach (Object o in Resources.registered.Values) yield return o;
        }
    }
}
