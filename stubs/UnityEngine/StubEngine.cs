// Stand-in for Unity's player loop (StubEngine, the stand-in's own), Time, Resources and the
// scene handle: one Step is one frame of FixedUpdate, Update, coroutines, LateUpdate, destroys.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class StubEngine
    {
        public static void Step(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.time += dt;
            MonoBehaviour.RunPhase("Start");
            // FixedUpdate runs exactly once per Step whatever dt is, whereas Unity runs it zero or
            // more times per frame according to its fixed timestep.
            MonoBehaviour.RunPhase("FixedUpdate");
            MonoBehaviour.RunPhase("Update");
            Coroutine.RunAll();
            MonoBehaviour.RunPhase("LateUpdate");
            Object.RunPendingDestroys();
        }

        // as a scene load: every root not kept by DontDestroyOnLoad or a DontSave flag goes at once
        public static void ClearScene()
        {
            foreach (GameObject go in GameObject.all.ToArray())
                if (go && !go.asset && go.transform.parent == null && !go.dontDestroy && (go.hideFlags & HideFlags.DontSave) == 0)
                    Object.DestroyImmediate(go);
        }

        public static GameObject MakeAsset(GameObject go)
        {
            go.transform.SetParent(null, false);
            go.asset = true;
            go.Refresh();
            return go;
        }
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> registered = new Dictionary<string, Object>();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllObjects().OfType<T>().Where(o => o).Distinct().ToArray();

        public static T Load<T>(string path) where T : Object
        {
            registered.TryGetValue(path, out Object o);
            return o is GameObject go && typeof(Component).IsAssignableFrom(typeof(T)) ? go.GetComponent<T>() : o as T;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly int handle;

        internal Scene(int handle)
        {
            this.handle = handle;
        }

        public bool IsValid() => handle != 0;
    }
}
