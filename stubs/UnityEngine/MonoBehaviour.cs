// Stand-in for UnityEngine.MonoBehaviour: its messages (Awake, OnEnable, Start, Update, ...) are
// found by reflection and sent by GameObject activation and StubEngine.Step; coroutines included.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> all = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        [NonSerialized] internal bool awoken, live, started;

        // calls a parameterless message of any access, printing what it throws as Unity logs it
        internal static object Send(Object target, string message)
        {
            Type type = target.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
            return null;
        }

        // brings Awake/OnEnable/OnDisable in line with the enabled and active state
        internal void Refresh()
        {
            if (GameObject.suspend > 0 || destroyed) return;
            bool active = gameObject.activeInHierarchy && !gameObject.IsAsset;
            if (active && !awoken)
            {
                awoken = true;
                Send(this, "Awake");
                if (destroyed) return;
                active = gameObject.activeInHierarchy && !gameObject.IsAsset;
            }
            if (active && enabled && !live)
            {
                live = true;
                Send(this, "OnEnable");
            }
            else if (!(active && enabled) && live)
            {
                live = false;
                Send(this, "OnDisable");
            }
            // Unity stops a behaviour's coroutines when its GameObject goes inactive, not when it is disabled
            if (!active) StopAllCoroutines();
        }

        internal override void Kill()
        {
            if (live)
            {
                live = false;
                Send(this, "OnDisable");
            }
            if (awoken) Send(this, "OnDestroy");
            StopAllCoroutines();
            all.Remove(this);
            base.Kill();
        }

        // one phase of a frame for every running behaviour; "Start" runs for those not started yet
        internal static void RunPhase(string message)
        {
            foreach (MonoBehaviour mb in all.ToArray())
            {
                if (!mb.live || mb.destroyed || mb.started != (message != "Start")) continue;
                if (message == "Start")
                {
                    mb.started = true;
                    if (Send(mb, "Start") is IEnumerator routine) mb.StartCoroutine(routine);
                }
                else Send(mb, message);
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Console.WriteLine("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            Coroutine.all.Add(co);
            co.Advance();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.done = true;
            Coroutine.all.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in Coroutine.all.ToArray())
                if (co.owner == this) StopCoroutine(co);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    // A running coroutine: a stack of enumerators, the innermost on top.
    public sealed class Coroutine
    {
        internal static readonly List<Coroutine> all = new List<Coroutine>();
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal bool done;
        float resumeAt;
        int yieldedFrame = -1;
        Coroutine waitFor;

        internal Coroutine()
        {
        }

        // resumes every coroutine whose wait is over, once a frame after Update
        internal static void RunAll()
        {
            foreach (Coroutine co in all.ToArray())
            {
                if (co.done || co.yieldedFrame == Time.frameCount || Time.time < co.resumeAt || co.waitFor != null && !co.waitFor.done) continue;
                co.waitFor = null;
                co.Advance();
            }
        }

        internal void Advance()
        {
            while (stack.Count > 0)
            {
                bool more;
                try { more = stack.Peek().MoveNext(); }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    more = false;
                    stack.Clear();
                }
                if (done) return;
                if (!more)
                {
                    if (stack.Count > 0) stack.Pop();
                    continue;
                }
                object current = stack.Peek().Current;
                if (current is IEnumerator inner)
                {
                    stack.Push(inner);
                    continue;
                }
                yieldedFrame = Time.frameCount;
                // Only WaitForSeconds and a Coroutine get a wait of their own here, so any other
                // yielded object, such as WaitUntil or WaitForEndOfFrame, just resumes on the next
                // frame, unlike Unity, which waits on each yield instruction's own condition.
                if (current is WaitForSeconds w) resumeAt = Time.time + w.seconds;
                else if (current is Coroutine c) waitFor = c;
                return;
            }
            done = true;
            all.Remove(this);
        }
    }
}
